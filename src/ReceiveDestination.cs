/*
 * Resolves a receiving folder to an absolute local path and picks a free file path inside it for
 * an incoming name. ValidateFolder rejects UNC paths and any folder whose own directory or any
 * ancestor is missing or is a reparse point. UniquePath validates the folder first, then the name,
 * then probes numbered variants.
 */
using System.Security.Principal;

namespace Syrivan.Windows;

internal static class ReceiveDestination
{
    internal static string ValidateFolder(string folder)
    {
        var full = Path.GetFullPath(folder);
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new IOException("Pasta de rede não permitida.");
        }

        var current = new DirectoryInfo(full);
        // Walks up to the root, so a link anywhere above the target also rejects it, and every
        // ancestor must exist.
        while (current != null)
        {
            if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Pasta redirecionada.");
            }

            current = current.Parent;
        }

        return full;
    }

    internal static string UniquePath(string folder, string name)
    {
        var safeFolder = ValidateFolder(folder);
        // Comparing against GetFileName rejects names with directory parts, such as "a\b".
        if (string.IsNullOrWhiteSpace(name)
            || name != Path.GetFileName(name)
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.TrimEnd(' ', '.') != name)
        {
            throw new IOException("Nome inválido.");
        }
        var suffix = Path.GetExtension(name);
        var prefix = Path.GetFileNameWithoutExtension(name);
        // If "report.txt" exists, the next try is "report (1).txt"; it gives up after index 999.
        for (var index = 0; index < 1000; index++)
        {
            var candidateName = index == 0 ? name : $"{prefix} ({index}){suffix}";
            var candidate = Path.Combine(safeFolder, candidateName);
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("Muitos arquivos com o mesmo nome.");
    }
}
