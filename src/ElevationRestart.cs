/*
 * Restarts the application with administrator rights through the "runas" verb and confirms the
 * handoff over loopback. LaunchCurrent listens on a free loopback port and starts the elevated
 * copy with its own process id, that port and a random nonce. The copy's WaitForPreviousInstance
 * checks these, writes the nonce back and waits for the old process to exit. Request closes the
 * old instance only after a launch succeeds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;

namespace Syrivan.Windows;

internal static class ElevationRestart
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
    /// <summary>
    /// Applies the same checks WaitForPreviousInstance applies on the other side, so arguments the
    /// restarted process would reject throw ArgumentException here instead.
    /// </summary>
    public static ProcessStartInfo StartInfo(string executable, int processId, int port, string nonce)
    {
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable) || processId <= 0 || port is < 1024 or > 65535 || nonce.Length != 64 || !nonce.All(Uri.IsHexDigit)) throw new ArgumentException("Executável de reinício inválido.");
        return new ProcessStartInfo(executable) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(executable)!, ArgumentList = { "--restart-elevated", processId.ToString(System.Globalization.CultureInfo.InvariantCulture), port.ToString(System.Globalization.CultureInfo.InvariantCulture), nonce } };
    }
    public static async Task<bool> LaunchCurrent()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint; a
        // backlog of one is enough for the single confirmation.
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(1);
        // 32 random bytes give 64 hex characters, the exact count WaitForReady reads back.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var info = StartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("Executável não encontrado."), Environment.ProcessId, ((IPEndPoint)listener.LocalEndpoint).Port, nonce);
        using var process = await Task.Run(() => Process.Start(info));
        if (process is null) return false;
        // A missing or wrong confirmation within 15 seconds throws from WaitForReady rather than
        // returning false.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await WaitForReady(listener, nonce, timeout.Token); return true;
    }
    public static async Task WaitForReady(TcpListener listener, string nonce, CancellationToken token)
    {
        using var ready = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
        var received = new byte[64]; await ready.GetStream().ReadExactlyAsync(received, token).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(nonce), received)) throw new InvalidDataException("Confirmação de reinício inválida.");
    }
    public static async Task<ElevationResult> Request(bool elevated, bool activeSession, Func<bool> confirm, Func<Task<bool>> launch, Action close)
    {
        if (elevated) return ElevationResult.AlreadyElevated;
        if (activeSession && !confirm()) return ElevationResult.Declined;
        // Native error 1223 is the Win32 cancelled code that Windows raises when the elevation
        // prompt is dismissed.
        try { if (!await launch()) return ElevationResult.Cancelled; }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return ElevationResult.Cancelled; }
        close(); return ElevationResult.Restarting;
    }
    public static bool WaitForPreviousInstance(string[] args)
    {
        if (args.Length == 0) return true;
        // With no arguments this is a normal start and returns true; a malformed argument list,
        // this process's own pid, or no administrator rights returns false.
        if (args.Length != 4 || args[0] != "--restart-elevated" || !int.TryParse(args[1], out var pid) || pid <= 0 || pid == Environment.ProcessId || !int.TryParse(args[2], out var port) || port is < 1024 or > 65535 || args[3].Length != 64 || !args[3].All(Uri.IsHexDigit) || !IsElevated()) return false;
        try
        {
            using var previous = Process.GetProcessById(pid); var current = Path.GetFullPath(Environment.ProcessPath!);
            if (previous.SessionId != Process.GetCurrentProcess().SessionId || !string.Equals(Path.GetFullPath(previous.MainModule?.FileName ?? ""), current, StringComparison.OrdinalIgnoreCase)) return false;
            // Writing the nonce lets the old instance finish LaunchCurrent and close; the connect
            // is limited to ten seconds.
            using var tcp = new TcpClient(); tcp.ConnectAsync(IPAddress.Loopback, port).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult(); tcp.SendTimeout = 5000; tcp.GetStream().Write(Encoding.ASCII.GetBytes(args[3]));
            return previous.WaitForExit(30000);
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return false; }
        catch (IOException) { return false; }
        catch (TimeoutException) { return false; }
    }
}
