using System.Net;
using System.Security.Cryptography;
using Syrivan.Windows;
using Xunit;

namespace Syrivan.Tests;

public class UpdateTests
{
    private static string Catalog(string version, string hash, long size) =>
        "{\"products\":{\"brivinia-client\":{\"version\":\"" + version + "\",\"portable\":{\"sha256\":\"" + hash + "\",\"size\":" + size + "}}}}";

    private static readonly string Hash = new('a', 64);

    [Fact]
    public void NewVersionAndOfferRules()
    {
        var current = new Version(1, 0, 0);
        Assert.Equal(new Version(1, 2), UpdateCatalog.NewVersion(Catalog("1.2", Hash, 10), "brivinia-client", current));
        Assert.Null(UpdateCatalog.NewVersion(Catalog("1.0.0.0", Hash, 10), "brivinia-client", current));
        Assert.Null(UpdateCatalog.NewVersion(Catalog("um.dois", Hash, 10), "brivinia-client", current));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => UpdateCatalog.NewVersion("{\"products\":", "brivinia-client", current));
        var context = new UpdateContext("CLIENT");
        Assert.Equal(10, UpdateSecurity.ReadOffer(Catalog("1.2", Hash, 10), context, "portable", current).Size);
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.ReadOffer(Catalog("1.0", Hash, 10), context, "portable", current));
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.ReadOffer(Catalog("1.2", Hash, UpdateSecurity.MaxSize + 1), context, "portable", current));
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.ReadOffer(Catalog("1.2", "xyz", 10), context, "portable", current));
        Assert.Throws<InvalidDataException>(() => UpdateSecurity.ReadOffer(Catalog("1.2", Hash, 10), context, "installer", current));
    }

    /// <summary>Serves the catalog and /remote.exe on a loopback port, as the update server does.</summary>
    private static HttpListener Serve(byte[] announced, byte[] served)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var catalog = System.Text.Encoding.UTF8.GetBytes(Catalog("9.0", Convert.ToHexString(SHA256.HashData(announced)), announced.Length));
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath == "/remote.exe" ? served : catalog;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("BRIVINIA_UPDATES", $"http://127.0.0.1:{port}");
        return listener;
    }

    [Fact]
    public async Task PrepareKeepsAMatchingDownloadAndRemovesACorruptedOne()
    {
        var bytes = new byte[200_000];
        new Random(3).NextBytes(bytes);
        var progress = new Progress<(long done, long total)>(_ => { });
        using (Serve(bytes, bytes))
        {
            var staged = await NativeUpdateEngine.Prepare("CLIENT", "portable", progress, CancellationToken.None);
            Assert.Equal(bytes, File.ReadAllBytes(staged));
            NativeUpdateEngine.Cleanup(new UpdateContext("CLIENT"), staged);
            Assert.False(File.Exists(staged));
        }
        var corrupted = (byte[])bytes.Clone();
        corrupted[100] ^= 1;
        using (Serve(bytes, corrupted))
        {
            var before = Directory.GetFiles(new UpdateContext("CLIENT").Staging, "*", SearchOption.AllDirectories).Length;
            await Assert.ThrowsAsync<InvalidDataException>(() => NativeUpdateEngine.Prepare("CLIENT", "portable", progress, CancellationToken.None));
            Assert.Equal(before, Directory.GetFiles(new UpdateContext("CLIENT").Staging, "*", SearchOption.AllDirectories).Length);
        }
        Environment.SetEnvironmentVariable("BRIVINIA_UPDATES", null);
    }

    [Fact]
    public void HelperReplacesTargetAndOnlyHandoverGetsPostShowAction()
    {
        var target = Path.Combine(Pump.Folder(), "remote.exe");
        File.WriteAllText(target, "versão anterior");
        Assert.False(NativeUpdateEngine.HandleHelper("CLIENT", []));
        // OwnFile is the test runner here: the copy that the helper starts exits at once.
        Assert.True(NativeUpdateEngine.HandleHelper("CLIENT", ["--update-helper", int.MaxValue.ToString(), target]));
        Assert.Equal(File.ReadAllBytes(NativeUpdateEngine.OwnFile), File.ReadAllBytes(target));
        Assert.Equal("versão anterior", File.ReadAllText(target + ".old"));
        Assert.NotNull(NativeUpdateEngine.Startup("CLIENT", ["--updated", target + ".old"]));
        Assert.Null(NativeUpdateEngine.Startup("CLIENT", []));
        Assert.Null(NativeUpdateEngine.Startup("CLIENT", ["--restart-elevated", "1", "2000", Hash]));
    }
}
