using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorriDor;
using DorriDor.Input;
using PriviRen.RC.Config;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>
/// The test plays the tray: it serves DDUserInfo, DDUserControl and DDUserClipboard (no ACLs
/// here) and starts one agent against them, with the broker pointed at a closed loopback port.
/// </summary>
public sealed class TrayStandIn : IDisposable
{
    private static readonly string[] StateFiles =
    {
        "DDMMSConfig.json", "UnattendedPw.json", "TempPwConfig.json", "DirectLaneConfig.json",
        "XferConfig.json", "TrustedCompanies.json", "BlockedCompanies.json", "RcDisabled.flag",
    };

    internal const string Collection = "agent";
    private readonly NamedPipeServerStream _info, _control, _clip;
    private readonly BlockingCollection<string> _frames = new();
    internal readonly HeadlessContext Agent;

    internal static string StateFile(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriviRen", "RC", name);

    public TrayStandIn()
    {
        foreach (string f in StateFiles) HardenedConfig.Delete(StateFile(f));
        HardenedConfig.Save(StateFile("DDMMSConfig.json"), new DDMMSConfig.Settings
        {
            DDMMSHost = "127.0.0.1", DDMMSPort = ClosedPort(), Serial = "TEST-SERIAL",
            LanBroadcast = "127.0.0.1", ControllerHost = "127.0.0.1",
        }, _ => { });
        HardenedConfig.Save(StateFile("TrustedCompanies.json"), new List<CompanyRecord> { new() { Id = "co-1", Name = "One" } }, _ => { });
        HardenedConfig.Save(StateFile("BlockedCompanies.json"), new List<CompanyRecord> { new() { Id = "co-2", Name = "Two" } }, _ => { });

        _info = new NamedPipeServerStream("DDUserInfo", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _control = new NamedPipeServerStream("DDUserControl", PipeDirection.Out);
        _clip = new NamedPipeServerStream("DDUserClipboard", PipeDirection.Out);
        var connected = Task.WhenAll(Task.Run(_info.WaitForConnection), Task.Run(_control.WaitForConnection), Task.Run(_clip.WaitForConnection));
        Agent = new HeadlessContext();
        Assert.True(connected.Wait(20000), "the agent did not connect to the tray's pipes");
        WriteFrame(_info, "DDUC-HELLO/1\nUSERNAME: tester\nUSER-PROFILE: /tmp/tester\nDOWNLOADS: /tmp/tester/Downloads\n" +
                          "DOCUMENTS: /tmp/tester/Documents\nPUBLIC-DOWNLOADS: /tmp/Public/Downloads\n\n");
        LongRunning.Start(() =>
        {
            while (DorriDor.Pipes.PipeClientLoop.ReadFrame(_info, 1 << 20, "[TEST]", _ => { }) is { } f)
                _frames.Add(Encoding.UTF8.GetString(f));
        });
    }

    /// <summary>Send a control command; the frames the agent sent before it are dropped.</summary>
    internal void Control(string cmd, string arg = "")
    {
        while (_frames.TryTake(out _)) { }
        WriteFrame(_control, $"DDUC-CONTROL/1\nCMD: {cmd}\nARG: {arg}\n\n");
    }

    internal void Clipboard(string body) => WriteFrame(_clip, body);

    /// <summary>The next DDC-* frame with this header holding <paramref name="text"/> ("!text": not
    /// holding it), skipping others; fails after 10 s.</summary>
    internal string Expect(string header, string text)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (_frames.TryTake(out string? f, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (f.StartsWith(header + "\n", StringComparison.Ordinal)
                && (text.StartsWith("!") ? !f.Contains(text.Substring(1)) : f.Contains(text))) return f;
        throw new Xunit.Sdk.XunitException($"no {header} frame with '{text}' from the agent");
    }

    internal static void WriteFrame(Stream s, string body)
    {
        byte[] b = Encoding.UTF8.GetBytes(body);
        lock (s)
        {
            s.Write(BitConverter.GetBytes(b.Length), 0, 4);
            s.Write(b, 0, b.Length);
            s.Flush();
        }
    }

    internal static int ClosedPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        Agent.ExitThread();
        foreach (var p in new[] { _info, _control, _clip }) p.Dispose();
        foreach (string f in StateFiles) HardenedConfig.Delete(StateFile(f));
    }
}

/// <summary>One agent per test run: every class that talks to it shares the tray stand-in.</summary>
[CollectionDefinition(TrayStandIn.Collection)]
public class AgentCollection : ICollectionFixture<TrayStandIn> { }

[Collection(TrayStandIn.Collection)]
public class AgentTests
{
    private readonly TrayStandIn _tray;

    public AgentTests(TrayStandIn tray) => _tray = tray;

    [Theory]
    [InlineData("RC-DISABLE", "", "DDC-RC-ACCEPT/1", "STATE: off", "RcDisabled.flag", "20")]
    [InlineData("RC-ENABLE", "", "DDC-RC-ACCEPT/1", "STATE: on", "RcDisabled.flag", null)]
    [InlineData("SET-UNATTENDED-PW", "s3cret", "DDC-PW-STATE/1", "STATE: set", "UnattendedPw.json", "\"Iterations\": 100000")]
    [InlineData("CLEAR-UNATTENDED-PW", "", "DDC-PW-STATE/1", "STATE: unset", "UnattendedPw.json", null)]
    [InlineData("SET-TEMPPW-CFG", "1;12;digits", "DDC-PW-STATE/1", "TEMP-LEN: 10\nTEMP-CHARSET: digits", "TempPwConfig.json", "\"Length\": 10")]
    [InlineData("SET-DIRECT-LANE", "0", "DDC-PW-STATE/1", "DIRECT-LANE: 0", "DirectLaneConfig.json", "\"Enabled\": false")]
    [InlineData("SET-XFER-MINFREEGB", "1", "DDC-PW-STATE/1", "XFER-MINFREE-GB: 2", "XferConfig.json", "\"MinFreeGb\": 2")]
    [InlineData("SET-XFER-ALLOWED", "0", "DDC-PW-STATE/1", "XFER-ALLOWED: 0", "XferConfig.json", "\"TransfersAllowed\": false")]
    [InlineData("REVOKE-COMPANY", "co-1", "DDC-TRUSTLIST/1", "!TRUSTED: co-1", "TrustedCompanies.json", "!co-1")]
    [InlineData("GET-TRUSTLIST", "", "DDC-TRUSTLIST/1", "", null, null)]
    [InlineData("UPLOAD-LOGS", "", "DDC-LOGUP/1", "STAGE: ", null, null)]
    public void EachControlCommandChangesTheSavedStateAndAnswersTheTray(
        string cmd, string arg, string header, string text, string? file, string? fileHas)
    {
        _tray.Control(cmd, arg);
        _tray.Expect(header, text);
        if (file == null) return;
        string path = TrayStandIn.StateFile(file);
        if (fileHas == null) { Assert.False(File.Exists(path)); return; }
        string content = File.ReadAllText(path);
        if (fileHas.StartsWith("!")) Assert.DoesNotContain(fileHas.Substring(1), content);
        else Assert.Contains(fileHas, content);
    }

    [Fact]
    public void AnEmergencyBlockBlocksTheCurrentCompanyAndAnUnblockLiftsIt()
    {
        DDMMSConnection.CurrentCompanyId = "co-9";
        DDMMSConnection.CurrentCompanyName = "Nine";
        _tray.Control("RC-EMERGENCY-BLOCK");
        _tray.Expect("DDC-TRUSTLIST/1", "BLOCKED: co-9\tNine");
        Assert.Contains("co-9", File.ReadAllText(TrayStandIn.StateFile("BlockedCompanies.json")));
        _tray.Control("UNBLOCK-COMPANY", "co-9");
        _tray.Expect("DDC-TRUSTLIST/1", "!co-9");
        Assert.DoesNotContain("co-9", File.ReadAllText(TrayStandIn.StateFile("BlockedCompanies.json")));
    }

    [Fact]
    public void CustomerExitGoesAtOnceOrWaitsOutTheUpdaterFirst()
    {
        string lockFile = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\'))!, ApplyLock.FileName);
        try
        {
            File.WriteAllText(lockFile, $"PID: {System.Diagnostics.Process.GetCurrentProcess().Id}\n");
            _tray.Control("RC-EXIT", "None");
            _tray.Expect("DDC-EXIT/1", "STATE: waiting");
            File.Delete(lockFile);
            _tray.Expect("DDC-EXIT/1", "STATE: accepted");
            _tray.Control("RC-EXIT", "");
            _tray.Expect("DDC-EXIT/1", "STATE: accepted");
        }
        finally { File.Delete(lockFile); }
    }

    [Fact]
    public void TheHelloFillsTheUserFoldersAndTheTrayGetsItsStartingState()
    {
        Assert.Equal("tester", HeadlessContext.s_dducUsername);
        Assert.Equal("/tmp/tester/Downloads", HeadlessContext.s_dducDownloads);
        Assert.Equal("/tmp/tester/Documents", HeadlessContext.s_dducDocuments);
        _tray.Control("GET-TRUSTLIST");
        Assert.Contains("BLOCKED: co-2\tTwo", _tray.Expect("DDC-TRUSTLIST/1", ""));
    }

    [Fact]
    public async Task AClipboardFrameBecomesTheManifestForTheViewer()
    {
        var viewer = new TcpListener(IPAddress.Loopback, 0);
        viewer.Start();
        using var agentSide = new TcpClient();
        await agentSide.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)viewer.LocalEndpoint).Port);
        using var viewerSide = await viewer.AcceptTcpClientAsync();
        HeadlessContext._activeDdrStream = agentSide.GetStream();
        try
        {
            _tray.Clipboard("DDUC-CLIPBOARD/1\nHAS-FILES: 1\nCOUNT: 2\nTOTAL-BYTES: 30\nPATH: /home/t/a.txt\nPATH: /home/t/dir/\n\n");
            var s = viewerSide.GetStream();
            byte[] head = ReadExactly(s, 5);
            Assert.Equal(9, head[0]);
            byte[] body = ReadExactly(s, BitConverter.ToInt32(head, 1));
            string[] cmd = Encoding.ASCII.GetString(body).Split('|');
            Assert.Equal("RC_RCLIP_MANIFEST", cmd[0]);
            Assert.Equal("a.txt\ndir", Encoding.UTF8.GetString(Convert.FromBase64String(cmd[1])));
        }
        finally
        {
            HeadlessContext._activeDdrStream = null;
            viewer.Stop();
        }
    }

    private static byte[] ReadExactly(Stream s, int n)
    {
        var buf = new byte[n];
        var read = Task.Run(() => { for (int got = 0; got < n;) got += Math.Max(1, s.Read(buf, got, n - got)); });
        Assert.True(read.Wait(10000), "nothing from the agent within 10 s");
        return buf;
    }

    [Fact]
    public async Task TheBrokerHelloCarriesTheSavedSettingsAndTheLinkAnswersAPing()
    {
        _tray.Control("SET-TEMPPW-CFG", "1;6;digits");
        _tray.Expect("DDC-PW-STATE/1", "TEMP-LEN: 6");
        _tray.Control("SET-UNATTENDED-PW", "pw");
        _tray.Expect("DDC-PW-STATE/1", "STATE: set");
        _tray.Control("SET-DIRECT-LANE", "1");
        _tray.Expect("DDC-PW-STATE/1", "DIRECT-LANE: 1");

        var broker = new TcpListener(IPAddress.Loopback, 0);
        broker.Start();
        using var agentSide = new TcpClient();
        await agentSide.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)broker.LocalEndpoint).Port);
        using var brokerSide = await broker.AcceptTcpClientAsync();
        broker.Stop();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Task link = DDMMSConnection.RunAsync(agentSide.GetStream(), cts.Token);
        var s = brokerSide.GetStream();

        var hello = await BrokerWire.ReadMessageAsync(s, cts.Token);
        Assert.Equal("DDMMS-HELLO/1", hello!.Header);
        Assert.Equal("DDC", hello.Get("ROLE"));
        Assert.Equal("TEST-SERIAL", hello.Get("SERIAL"));
        Assert.Equal(("1", "6", "digits", "1"), (hello.Get("TEMP-PW"), hello.Get("TEMP-PW-LEN"), hello.Get("TEMP-PW-CHARSET"), hello.Get("DIRECT-LANE")));
        Assert.StartsWith("pbkdf2-sha256:100000:", hello.Get("UNATTENDED-HASH"));
        Assert.StartsWith("IXRORIORemoteAgent=", hello.Get("VER"));
        Assert.True(DDMMSConnection.IsConnected);

        await BrokerWire.SendMultiAsync(s, "DDMMS-PING/1", new List<(string, string)>(), cts.Token, true);
        Assert.Equal("DDMMS-PONG/1", (await BrokerWire.ReadMessageAsync(s, cts.Token))!.Header);

        _tray.Control("SET-DIRECT-LANE", "0");
        var rehello = await BrokerWire.ReadMessageAsync(s, cts.Token);
        Assert.Equal(("DDMMS-REHELLO/1", "0"), (rehello!.Header, rehello.Get("DIRECT-LANE")));

        _tray.Control("REGEN-TEMPPW");
        Assert.Equal("1", (await BrokerWire.ReadMessageAsync(s, cts.Token))!.Get("NEW-TEMP-PW"));

        brokerSide.Close();
        await link;
        Assert.False(DDMMSConnection.IsConnected);
    }

    [Theory]
    [InlineData("KEYDOWN|65|30|3", true)]
    [InlineData("LOCKSYNC|1|0|1", true)]
    [InlineData("MDOWN|L|10|20", true)]
    [InlineData("MUP|X2", true)]
    [InlineData("WHEEL|5|5|-120|1", true)]
    [InlineData("RESET", true)]
    [InlineData("MDOWN|Q|1|1", false)]
    [InlineData("MMOVE|1", false)]
    [InlineData("RC_CHAT|aGk=", false)]
    public void InputVerbsAreTakenHereAndWhyTheyCannotBeInjectedIsSaidOnce(string command, bool taken)
    {
        var lines = new List<string>();
        var engine = new InputEngine(lines.Add);
        Assert.Equal(taken, engine.Handle(command));
        engine.Handle("MMOVE|3|4");
        Assert.Single(lines, l => l.StartsWith("[INPUT] Cannot inject input"));
        engine.RequestShutdownRelease(2000);
        Assert.Contains(lines, l => l.StartsWith("[INPUT] Shutdown release: 0 key(s) and 0 button(s)"));
    }
}
