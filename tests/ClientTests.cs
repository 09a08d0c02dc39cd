using System.Security.Cryptography;
using System.Text;
using Syrivan.Windows;
using Xunit;

namespace Syrivan.Tests;

public class ClientTests
{
    private readonly List<Message> sent = [];
    private MainForm client = null!;

    public ClientTests()
    {
        // The password file goes to a folder of this test's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pump.Folder());
        Pump.OnUi(() => client = new MainForm("CLIENT", false) { Confirm = _ => true, Send = m => { sent.Add(m); return Task.CompletedTask; } });
    }

    private Message Start()
    {
        client.Receive(new Message("session_request", SessionId: "s1"));
        Assert.Contains(sent, m => m.Type == "session_start" && m.SessionId == "s1");
        return sent.Single(m => m.Type == "desktop");
    }

    [Fact]
    public void ClipboardIsSetAndReportedWithItsHash() => Pump.OnUi(() =>
    {
        Start();
        client.Receive(new Message("clipboard", SessionId: "s1", Text: "olá, técnico"));
        Assert.Equal("olá, técnico", Clipboard.GetText());
        Assert.Contains(sent, m => m.Type == "report" && m.Text == "CLIPBOARD_READY:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("olá, técnico"))));
    });

    [Fact]
    public void PointerMapsToTheScreenAndStaleLayoutIsIgnored() => Pump.OnUi(() =>
    {
        var desktop = Start();
        var screen = SystemInformation.VirtualScreen;
        client.Receive(new Message("pointer", SessionId: "s1", X: 0.5, Y: 0.25, Action: "move", Monitor: "all", DesktopVersion: desktop.DesktopVersion));
        Pump.Until(() => Cursor.Position == new Point(screen.X + screen.Width / 2, screen.Y + screen.Height / 4), 2000);
        Assert.Equal(new Point(screen.X + screen.Width / 2, screen.Y + screen.Height / 4), Cursor.Position);
        client.Receive(new Message("pointer", SessionId: "s1", X: 0.1, Y: 0.1, Action: "move", Monitor: "all", DesktopVersion: "antiga"));
        Pump.Until(() => false, 300);
        Assert.Equal(new Point(screen.X + screen.Width / 2, screen.Y + screen.Height / 4), Cursor.Position);
    });

    [Fact]
    public void SupportAnswersTheChallengeWithAProofTheClientAccepts() => Pump.OnUi(() =>
    {
        client.SavePassword("senha-correta-123456");
        var support = new MainForm("SUPPORT", false);
        support.Send = m => { client.Receive(m); return Task.CompletedTask; };
        foreach (var (password, accepted) in new[] { ("senha-errada-1234567", false), ("senha-correta-123456", true) })
        {
            sent.Clear();
            support.AskPassword = () => password;
            client.Receive(new Message("session_request", SessionId: "s2"));
            support.Receive(sent.Single(m => m.Type == "password_challenge"));
            Assert.Equal(accepted, sent.Any(m => m.Type == "session_start"));
            Assert.Equal(!accepted, sent.Any(m => m.Type == "end" && m.Result == "Senha incorreta"));
        }
    });
}
