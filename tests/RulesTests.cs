using System.Drawing.Imaging;
using System.Net;
using System.Text;
using Syrivan.Windows;
using Xunit;

namespace Syrivan.Tests;

public class RulesTests
{
    [Fact]
    public void ParsesShortcutsAndRefusesUnknownEmptyAndCtrlAltDel()
    {
        Assert.Equal([0x11, 0x12, 0x10, 0x7B], RemoteInteraction.ParseShortcut("Ctrl+Alt+Shift+F12"));
        Assert.Equal([0x5B, 0x52], RemoteInteraction.ParseShortcut("win+r"));
        Assert.Throws<ArgumentException>(() => RemoteInteraction.ParseShortcut("Ctrl+Banana"));
        Assert.Throws<ArgumentException>(() => RemoteInteraction.ParseShortcut(""));
        Assert.Throws<ArgumentException>(() => RemoteInteraction.ParseShortcut("Ctrl++V"));
        var refused = Assert.Throws<ArgumentException>(() => RemoteInteraction.ParseShortcut("Ctrl+Alt+Del"));
        Assert.Contains("Ctrl+Alt+Del", refused.Message);
    }

    [Fact]
    public void MapsPointerInZoomWithBarsInStretchAndOutside()
    {
        // A 200 × 100 image in a 400 × 400 box: scale 2, bars of 100 above and below.
        Assert.True(RemoteInteraction.Normalize(200, 150, 200, 100, 400, 400, false, out var x, out var y));
        Assert.Equal(0.5, x, 3); Assert.Equal(0.25, y, 3);
        Assert.False(RemoteInteraction.Normalize(200, 50, 200, 100, 400, 400, false, out _, out _));
        Assert.True(RemoteInteraction.Normalize(100, 300, 200, 100, 400, 400, true, out x, out y));
        Assert.Equal(0.25, x, 3); Assert.Equal(0.75, y, 3);
        Assert.False(RemoteInteraction.Normalize(-1, 10, 200, 100, 400, 400, true, out _, out _));
    }

    internal static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }

    [Fact]
    public void ChecksJpegDimensionsAgainstClaimAndLimits()
    {
        var jpeg = Jpeg(64, 48);
        Assert.True(FrameLimits.HasAllowedJpegDimensions(jpeg, 64, 48));
        Assert.False(FrameLimits.HasAllowedJpegDimensions(jpeg, 48, 64));
        Assert.False(FrameLimits.HasAllowedJpegDimensions(Jpeg(3841, 8), 3841, 8));
        Assert.False(FrameLimits.HasAllowedJpegDimensions([1, 2, 3, 4, 5, 6, 7, 8, 9, 10], 64, 48));
    }

    [Fact]
    public async Task ElevationBranchesAndReadyNonce()
    {
        var closed = false;
        Assert.Equal(ElevationResult.AlreadyElevated, await ElevationRestart.Request(true, true, () => true, () => Task.FromResult(true), () => closed = true));
        Assert.Equal(ElevationResult.Declined, await ElevationRestart.Request(false, true, () => false, () => Task.FromResult(true), () => closed = true));
        Assert.Equal(ElevationResult.Cancelled, await ElevationRestart.Request(false, false, () => true, () => throw new System.ComponentModel.Win32Exception(1223), () => closed = true));
        Assert.False(closed);
        Assert.Equal(ElevationResult.Restarting, await ElevationRestart.Request(false, true, () => true, () => Task.FromResult(true), () => closed = true));
        Assert.True(closed);

        var nonce = new string('b', 64);
        foreach (var (answer, valid) in new[] { (nonce, true), (new string('c', 64), false) })
        {
            using var listener = new Syrivan.Windows.TcpListener(IPAddress.Loopback, 0);
            listener.Start(1);
            using var child = new System.Net.Sockets.TcpClient();
            await child.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            await child.GetStream().WriteAsync(Encoding.ASCII.GetBytes(answer), 0, 64);
            var ready = ElevationRestart.WaitForReady(listener, nonce, new CancellationTokenSource(5000).Token);
            if (valid) await ready; else await Assert.ThrowsAsync<InvalidDataException>(() => ready);
        }
    }

    [Fact]
    public void UniquePathNumbersTakenNames()
    {
        var folder = Pump.Folder();
        Assert.Equal(Path.Combine(folder, "a.txt"), ReceiveDestination.UniquePath(folder, "a.txt"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "");
        Directory.CreateDirectory(Path.Combine(folder, "a (1).txt"));
        Assert.Equal(Path.Combine(folder, "a (2).txt"), ReceiveDestination.UniquePath(folder, "a.txt"));
        Assert.Throws<IOException>(() => ReceiveDestination.UniquePath(folder, "../a.txt"));
    }
}
