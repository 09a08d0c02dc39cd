/*
 * Fetches the release catalog and decides whether a newer version exists for the product mapped
 * from a role. Check calls GetCatalog, then NewVersion with Product(role). Only when a newer
 * version is found does it build an UpdateContext, pick a channel and pass the same JSON to
 * UpdateSecurity.ReadOffer. Any exception from that call escapes Check before the version is
 * returned.
 */
using System.Text.Json;

namespace Syrivan.Windows;

internal static class UpdateCatalog
{
    public const string CatalogUrl = "https://updates.example/downloads/assets/releases.json";
    public static string Product(string role) => role switch
    {
        "CLIENT" => "brivinia-client",
        "SUPPORT" => "brivinia-support",
        _ => throw new ArgumentException("Papel inválido")
    };

    public static string Download(string role) => role switch
    {
        "CLIENT" => "https://download.example/remote.exe",
        "SUPPORT" => "https://download.example/suporte-instalar.exe",
        _ => throw new ArgumentException("Papel inválido")
    };

    static Version Normalize(Version x) =>
        new(x.Major, x.Minor, Math.Max(0, x.Build), Math.Max(0, x.Revision));

    public static Version? NewVersion(string json, string product, Version current)
    {
        if (json.Length > 65536) throw new InvalidDataException("Catálogo excede limite");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        // A missing key means no update; a non-string "version" makes GetString throw.
        if (!document.RootElement.TryGetProperty("products", out var products)
            || !products.TryGetProperty(product, out var record)
            || !record.TryGetProperty("version", out var version))
        {
            return null;
        }

        var raw = version.GetString();
        // The unnormalized parsed version is returned, so "1.3" stays 1.3.
        return raw is { Length: <= 32 } && Version.TryParse(raw, out var parsed)
            && Normalize(parsed) > Normalize(current) ? parsed : null;
    }

    public static async Task<string> GetCatalog()
    {
        // With redirects off, a 3xx reply fails EnsureSuccessStatusCode.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(8),
            MaxResponseContentBufferSize = 65536
        };
        using var response = await client.GetAsync(UpdateContext.Address(CatalogUrl)).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    public static async Task<Version?> Check(string role, Version current)
    {
        var json = await GetCatalog().ConfigureAwait(false);
        var next = NewVersion(json, Product(role), current);
        if (next is not null)
        {
            var context = new UpdateContext(role);
            // SUPPORT always uses "installer"; CLIENT uses it only when IsInstalled returns true
            // for OwnFile.
            var channel = role == "SUPPORT" || context.IsInstalled(NativeUpdateEngine.OwnFile) ? "installer" : "portable";
            UpdateSecurity.ReadOffer(json, context, channel, current);
        }
        return next;
    }
}
