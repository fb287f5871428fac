using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CybeRix;
using Xunit;

namespace PriviRen.RC.Tests;

// The tray program (CybeRix): DorriDor's info frames through the program's own dispatcher into
// TrayUi, the control commands the customer's requests send, the broker banner's rule, single
// instance, and the windows. Opens windows: run under xvfb-run.
public sealed class TrayTests : IDisposable
{
    internal static readonly Type Prog = typeof(TrayUi).Assembly.GetType("CybeRix.Program")!;
    private readonly TrayUi _tray = new(_ => { });

    public void Dispose()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        _tray.Dispose();
    }

    private static void Dispatch(string frame) =>
        Prog.GetMethod("DispatchDdcCommand", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { frame });

    [Fact]
    public void InfoFramesReachTheTrayState()
    {
        Dispatch("DDC-DDRID/1\nID: 123456789012\n\n");
        Dispatch("DDC-PW-STATE/1\nSTATE: set\nTEMP-ENABLED: 1\nTEMP-LEN: 9\nTEMP-CHARSET: digits\nDIRECT-LANE: 0\nXFER-MINFREE-GB: 0\nXFER-ALLOWED: 0\n\n");
        Dispatch("DDC-TEMPPW/1\nPW: 4711\nENABLED: 1\n\n");
        Dispatch("DDC-TRUSTLIST/1\nTRUSTED: c1\tAcme\t2026-11-02T10:00:00.0000000Z\nTRUSTED: \nBLOCKED: c9\tShady\t\n\n");
        Assert.Equal("123456789012", _tray.SnapshotForStats().ddrId);
        Assert.True(_tray.UnattendedPwSet);
        Assert.Equal((9, "digits", false, false, 10), (_tray.TempPwLength, _tray.TempPwCharset, _tray.DirectLaneEnabled, _tray.XferAllowed, _tray.XferMinFreeGb));
        Assert.Equal("4711", _tray.TempPw);
        Assert.Equal(("c1", "Acme", "2026-11-02T10:00:00.0000000Z"), (_tray.TrustedCompanies.Single().Id, _tray.TrustedCompanies[0].Name, _tray.TrustedCompanies[0].AddedUtc));
        Assert.Equal("Shady", _tray.BlockedCompanies.Single().Name);

        Dispatch("DDC-RC-STATE/1\nSTATE: active\nCOMPANY: Acme\n\n");
        Assert.Equal(TrayState.Active, _tray.SnapshotForStats().state);
        Dispatch("DDC-XFER-STATE/1\nPHASE: progress\nDIR: up\nCUR-FILE: a.txt\nFILES-DONE: 1\nFILES-TOTAL: 2\nBYTES-DONE: 10\nBYTES-TOTAL: 20\nFREE: 500\nRESERVE: 100\n\n");
        var s = _tray.SnapshotForStats();
        Assert.Equal((TrayState.TransferUp, "a.txt", 2L, 10L, 500L, 100L), (s.state, s.xferCurrentPath, s.xferTotalFiles, s.xferBytesDone, s.loggerFreeBytes, s.loggerReserveBytes));
        Dispatch("DDC-XFER-STATE/1\nPHASE: verify\nBYTES-DONE: 5\nBYTES-TOTAL: 20\n\n");
        Assert.True(_tray.SnapshotForStats().xferVerifying);
        Dispatch("DDC-XFER-STATE/1\nPHASE: done\nDIR: up\nFILES-DONE: 2\nBYTES-DONE: 20\n\n");
        Assert.Equal((TrayState.Active, false), (_tray.SnapshotForStats().state, _tray.SnapshotForStats().xferVerifying));

        Dispatch("DDC-TEMPPW/1\nPW: 4711\nENABLED: 0\n\n");
        Assert.Equal("", _tray.TempPw);
        Dispatch("DDC-BROKER/1\nUP: 0\nLASTSEEN: 1700000000000\n\n");
        Assert.Equal((true, DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).UtcDateTime), (_tray.SnapshotForStats().brokerOfflineHint, _tray.SnapshotForStats().brokerLastLiveAt));
        Dispatch("DDC-RC-ACCEPT/1\nSTATE: off\n\n");
        Assert.Equal((false, TrayState.Disabled), (_tray.AcceptConnections, _tray.SnapshotForStats().state));
    }

    [Theory]
    [InlineData("trust", "GET-TRUSTLIST", null)]
    [InlineData("ticket", "UPLOAD-LOGS", "aGVsbG8=")]
    [InlineData("ticket-empty", "UPLOAD-LOGS", null)]
    [InlineData("toggle-on", "RC-DISABLE", null)]
    [InlineData("toggle-off", "RC-ENABLE", null)]
    [InlineData("xfer-allow", "SET-XFER-ALLOWED", "1")]
    [InlineData("xfer-deny", "SET-XFER-ALLOWED", "0")]
    [InlineData("minfree-low", "SET-XFER-MINFREEGB", "2")]
    [InlineData("minfree-high", "SET-XFER-MINFREEGB", "1000")]
    [InlineData("revoke", "REVOKE-COMPANY", "c1")]
    [InlineData("unblock", "UNBLOCK-COMPANY", "c9")]
    [InlineData("disconnect", "RC-DISCONNECT", null)]
    [InlineData("block", "RC-EMERGENCY-BLOCK", null)]
    [InlineData("consent", "RC-CONSENT", "accept;1")]
    [InlineData("consent-close", "RC-CONSENT", "decline;0")]
    [InlineData("logreq", "LOGREQ-ANSWER", "accept;lr_abc")]
    [InlineData("chat", "RC-CHAT", "aGk=")]
    public void EachRequestSendsTheControlCommandDdcReads(string action, string cmd, string? arg)
    {
        string pipeName = "PriviRenTrayTest_" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1);
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
        client.Connect(5000);
        server.WaitForConnection();
        var field = Prog.GetField("s_currentControlPipe", BindingFlags.NonPublic | BindingFlags.Static)!;
        field.SetValue(null, server);
        try
        {
            switch (action)
            {
                case "trust": _tray.RequestRefreshTrustList(); break;
                case "ticket": _tray.RequestCreateTicket("hello"); break;
                case "ticket-empty": _tray.RequestCreateTicket(""); break;
                case "toggle-on": _tray.RequestToggleRemoteControl(); break;
                case "toggle-off": _tray.SetAcceptState(false); _tray.RequestToggleRemoteControl(); break;
                case "xfer-allow": _tray.RequestSetXferAllowed(true); break;
                case "xfer-deny": _tray.RequestSetXferAllowed(false); break;
                case "minfree-low": _tray.RequestSetXferMinFreeGb(1); break;
                case "minfree-high": _tray.RequestSetXferMinFreeGb(5000); break;
                case "revoke": _tray.RequestRevokeCompany("c1"); break;
                case "unblock": _tray.RequestUnblockCompany("c9"); break;
                case "disconnect": _tray.RequestNormalDisconnect(); break;
                case "block": _tray.RequestEmergencyBlock(); break;
                case "consent":
                    _tray.ShowConsentRequest("Acme", 4, "", "", "c1", 0, false);
                    Find<CheckBox>(Open<ConsentPopup>(), "Trust Acme").Checked = true;
                    Find<Button>(Open<ConsentPopup>(), "Accept").PerformClick();
                    break;
                case "consent-close":
                    _tray.ShowConsentRequest("Acme", 0, "", "", "", 0, false);
                    Open<ConsentPopup>().Close();
                    break;
                case "logreq":
                    _tray.ShowLogRequest("lr_abc", "please");
                    Find<Button>(Open<LogRequestPopup>(), "Send logs").PerformClick();
                    break;
                case "chat":
                    _tray.ShowChatMessage("hello");
                    var chat = Open<ChatPopup>();
                    Find<TextBox>(chat, "").Text = "hi";
                    Find<Button>(chat, "Send").PerformClick();
                    break;
            }
            Assert.Equal($"DDUC-CONTROL/1\nCMD: {cmd}\n" + (arg != null ? $"ARG: {arg}\n" : "") + "\n", ReadFrame(client));
        }
        finally { field.SetValue(null, null); }
    }

    [Theory]
    [InlineData(true, false, -1, false, "Ok")]
    [InlineData(false, false, -1, false, "Unreachable")]
    [InlineData(false, false, 2, false, "Ok")]
    [InlineData(false, true, 2, false, "Difficulty")]
    [InlineData(true, true, 2, false, "Difficulty")]
    [InlineData(false, false, 9, false, "Difficulty")]
    [InlineData(false, false, 11, false, "Unreachable")]
    [InlineData(false, false, 5, true, "Difficulty")]
    [InlineData(false, false, 9, true, "Unreachable")]
    public void BrokerClassificationFollowsTheLinkUiThresholds(bool linked, bool offlineHint, int secondsAgo, bool inSession, string expected)
    {
        _tray.SetRcActive(inSession, "", "Acme", "");
        DateTime lastLive = secondsAgo < 0 ? default : DateTime.UtcNow.AddSeconds(-secondsAgo);
        Assert.Equal(expected, TrayUi.ClassifyBroker(offlineHint, lastLive, linked).ToString());
    }

    [Theory]
    [InlineData("123456789012", "1234 5678 9012")]
    [InlineData(" 1234 567 8 ", "1234 5678")]
    [InlineData("12345", "1234 5")]
    public void IdsAreReadOutInGroupsOfFour(string id, string shown) => Assert.Equal(shown, TrayUi.FormatDdrId(id));

    [Fact]
    public void ASecondLaunchFindsTheFirstAndAsksItToShow()
    {
        Assert.True(TrayInstance.Claim(_ => { }));
        Assert.False(TrayInstance.Claim(_ => { }));
        using var shown = new ManualResetEventSlim();
        TrayInstance.ListenForShow(shown.Set, _ => { });
        TrayInstance.AskRunningCopyToShow(_ => { });
        Assert.True(shown.Wait(5000));
    }

    [Fact]
    public void TheStatusAndSettingsWindowsShowTheState()
    {
        Dispatch("DDC-DDRID/1\nID: 123456789012\n\n");
        Dispatch("DDC-RC-STATE/1\nSTATE: active\nCOMPANY: Acme\n\n");
        Dispatch("DDC-PW-STATE/1\nSTATE: set\n\n");
        _tray.SetDdcStatus("connected to the PriviRen network");
        Dispatch("DDC-BROKER/1\nUP: 1\n\n");
        Dispatch("DDC-TRUSTLIST/1\nTRUSTED: c1\tAcme IT\t2026-11-02T10:00:00.0000000Z\n\n");
        _tray.ShowStatusFromLaunch();
        Application.DoEvents();
        var stats = Open<StatsWindow>();
        Assert.True(stats.Visible);
        Find<Label>(stats, "Your ID: 1234 5678 9012");
        Find<Label>(stats, "● Remote session active");

        _tray.ShowSettingsWindow();
        var settings = Open<SettingsWindow>();
        var tabs = Find<PriviRen.RC.Ui.VerticalTabHost>(settings, null);
        for (int i = 0; i < 7; i++)
        {
            tabs.SelectedIndex = i;
            Application.DoEvents();
        }
        Find<Label>(settings, "A password is set.");
        Find<Label>(settings, "🔒 LOCKED — settings can't change during a remote-control session.");
        Assert.StartsWith("Acme IT\nTrusted since ", Find<Label>(settings, "Acme IT\n", prefix: true).Text);
    }

    [Fact]
    public void TextFromTheOperatorGoesOnTheClipboardWithoutEchoingBack()
    {
        _tray.SetClipboardText("hello");
        Assert.Equal("hello", Clipboard.GetText());
        string cached = (string)Prog.GetField("s_lastClipboardFrame", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.Contains("HAS-TEXT: 1\nTEXT-LEN: 5\nTEXT: aGVsbG8=\n", cached);
    }

    private static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().Last();

    // The first T under root whose text is (or, with prefix, starts with) text; any T for null.
    private static T Find<T>(Control root, string? text, bool prefix = false) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && (text == null || (prefix ? c.Text.StartsWith(text, StringComparison.Ordinal) : c.Text == text))) return t;
            try { return Find<T>(c, text, prefix); } catch (InvalidOperationException) { }
        }
        throw new InvalidOperationException($"No {typeof(T).Name} '{text}' under {root.Name}.");
    }

    internal static string ReadFrame(Stream s)
    {
        var read = Task.Run(() =>
        {
            var len = new byte[4];
            for (int got = 0; got < 4;) got += s.Read(len, got, 4 - got);
            var body = new byte[BitConverter.ToInt32(len, 0)];
            for (int got = 0; got < body.Length;) got += s.Read(body, got, body.Length - got);
            return Encoding.UTF8.GetString(body);
        });
        Assert.True(read.Wait(5000), "No control frame arrived.");
        return read.Result;
    }
}

// The tray's own side of the info pipe, under its real name: run after the parallel collections,
// so the agent tests' stand-in no longer holds DDUserInfo.
[CollectionDefinition("tray-pipes", DisableParallelization = true)]
public class TrayPipeCollection { }

[Collection("tray-pipes")]
public sealed class TrayPipeTests
{
    // One of the tray's pipe server loops, on a background thread as the tray's Main starts it.
    private static void Serve(string loop) => new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart),
        TrayTests.Prog.GetMethod(loop, BindingFlags.NonPublic | BindingFlags.Static)!)) { IsBackground = true }.Start();

    [Fact]
    public void TheInfoPipeGreetsDdcAndTakesItsFrames()
    {
        using var tray = new TrayUi(_ => { });
        Serve("RunInfoPipeServer");
        using var ddc = new NamedPipeClientStream(".", "DDUserInfo", PipeDirection.InOut);
        ddc.Connect(10000);
        Assert.StartsWith("DDUC-HELLO/1\nUSERNAME: ", TrayTests.ReadFrame(ddc));

        TrayStandIn.WriteFrame(ddc, "DDC-DDRID/1\nID: 123456789012\n\n");
        SpinWait.SpinUntil(() => tray.SnapshotForStats().ddrId == "123456789012", 5000);
        Assert.Equal("123456789012", tray.SnapshotForStats().ddrId);
    }

    [Fact]
    public void TheControlPipeServesDdcAgainAfterAFailedWrite()
    {
        Serve("RunControlPipeServer");
        var send = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>),
            TrayTests.Prog.GetMethod("SendControlCommand", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null)!);

        using (var first = new NamedPipeClientStream(".", "DDUserControl", PipeDirection.In))
        {
            first.Connect(10000);
            Assert.True(SpinWait.SpinUntil(() => send("RC-ENABLE"), 10000));
            TrayTests.ReadFrame(first);
        }
        Assert.True(SpinWait.SpinUntil(() => !send("RC-DISABLE"), 10000));
        Thread.Sleep(1500); // the loop looks at the pipe every half second, then makes the next one

        using var second = new NamedPipeClientStream(".", "DDUserControl", PipeDirection.In);
        second.Connect(10000);
        Assert.True(SpinWait.SpinUntil(() => send("RC-ENABLE"), 10000), "The tray never served the second DDC.");
        Assert.Equal("DDUC-CONTROL/1\nCMD: RC-ENABLE\n\n", TrayTests.ReadFrame(second));
    }
}
