using System.Drawing.Imaging;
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
}
