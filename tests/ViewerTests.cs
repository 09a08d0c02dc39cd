using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Syrivan.Windows;
using Xunit;

namespace Syrivan.Tests;

public class ViewerTests
{
    private static (SupportFileSender sender, List<string> reports, List<Message> fromClient, string folder) Pair(Action<Message>? beforeSupport = null)
    {
        var folder = Pump.Folder();
        var reports = new List<string>();
        var fromClient = new List<Message>();
        SupportFileSender? sender = null;
        var receiver = new ClientFileReceiver(new Form(), m => { fromClient.Add(m); beforeSupport?.Invoke(m); sender!.Receive(m); return Task.CompletedTask; },
            reports.Add, m => ReceiveDestination.UniquePath(folder, m.FileName!), () => true);
        sender = new SupportFileSender("s1", m => { receiver.Receive(m); return Task.CompletedTask; }, reports.Add);
        return (sender, reports, fromClient, folder);
    }

    [Fact]
    public void FileSentArrivesWholeInTheAllowedFolder() => Pump.OnUi(() =>
    {
        var (sender, reports, fromClient, folder) = Pair();
        var file = Path.Combine(Pump.Folder(), "relatório.bin");
        var bytes = new byte[150_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(file, bytes);
        _ = sender.Send(file);
        Assert.True(Pump.Until(() => reports.Contains("Arquivo entregue ao cliente.")), string.Join(" | ", reports));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "relatório.bin")));
        Assert.Contains(fromClient, m => m.Type == "file_received" && m.Result == "OK");
        Assert.False(sender.Active);
    });

    [Fact]
    public void DigestMismatchEndsInCancelAndLeavesNoFile() => Pump.OnUi(() =>
    {
        var file = Path.Combine(Pump.Folder(), "a.txt");
        File.WriteAllText(file, "conteúdo original");
        // The file changes on disk between the offer and the chunks.
        var (sender, reports, fromClient, folder) = Pair(m => { if (m.Type == "file_accept") File.WriteAllText(file, "conteúdo trocado!"); });
        _ = sender.Send(file);
        Assert.True(Pump.Until(() => fromClient.Any(m => m.Type == "file_cancel")), string.Join(" | ", reports));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        Assert.False(sender.Active);
    });

    private static string? StateText(Control control, string start = "Quadro") =>
        control.Controls.Cast<Control>().Select(c => c is Label ? c.Text : StateText(c, start)).FirstOrDefault(t => t?.StartsWith(start) == true);

    [Fact]
    public void FrameWhoseJpegDiffersFromClaimIsDiscarded() => Pump.OnUi(() =>
    {
        using var viewer = new RemoteSessionForm("s1", "123456789", _ => Task.CompletedTask);
        viewer.ShowFrame(new Message("frame", Data: Convert.ToBase64String(RulesTests.Jpeg(64, 48)), Width: 640, Height: 480));
        Assert.Equal("Quadro inválido descartado.", StateText(viewer));
    });

    [Fact]
    public void CtrlVSendsClipboardAndPastesOnlyAfterMatchingReady() => Pump.OnUi(() =>
    {
        var sent = new List<Message>();
        using var viewer = new RemoteSessionForm("s1", "123456789", m => { lock (sent) sent.Add(m); return Task.CompletedTask; }, () => true, () => "texto local");
        var forward = typeof(RemoteSessionForm).GetMethod("ForwardKey", BindingFlags.NonPublic | BindingFlags.Instance)!;
        forward.Invoke(viewer, [(int)Keys.ControlKey, false]);
        forward.Invoke(viewer, [(int)Keys.V, false]);
        bool PressedV() { lock (sent) return sent.Any(m => m.Type == "key" && m.KeyCode == (int)Keys.V && m.Action == "down"); }
        Assert.True(Pump.Until(() => { lock (sent) return sent.Any(m => m.Type == "clipboard" && m.Text == "texto local"); }));
        viewer.Report("CLIPBOARD_READY:00");
        Pump.Until(() => false, 300);
        Assert.False(PressedV());
        viewer.Report("CLIPBOARD_READY:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("texto local"))));
        Assert.True(Pump.Until(PressedV));
    });

    [Fact]
    public void ShortcutWhoseSendFailsIsReported() => Pump.OnUi(() =>
    {
        using var viewer = new RemoteSessionForm("s1", "123456789", _ => Task.FromException(new IOException("Sem conexão com o servidor.")));
        viewer.Show();
        Control Find(Control c) => c.Controls.Cast<Control>().Select(x => x.Text == "Win+R" ? x : Find(x)).FirstOrDefault(x => x is not null)!;
        ((Button)Find(viewer)).PerformClick();
        Assert.True(Pump.Until(() => StateText(viewer, "Não foi possível enviar o atalho") is not null));
    });
}
