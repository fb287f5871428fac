using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using DorriDor;
using PriviRen.RC.Wire;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>
/// The broker's messages and what DDC does with them. The test plays the broker over an in-memory
/// stream standing where TLS ends (the pinned TLS itself stays in force and is not passed), and
/// the tray through <see cref="TrayStandIn"/>.
/// </summary>
[Collection(TrayStandIn.Collection)]
public class BrokerTests
{
    private readonly TrayStandIn _tray;

    public BrokerTests(TrayStandIn tray)
    {
        _tray = tray;
        _tray.Control("RC-ENABLE");
        _tray.Expect("DDC-RC-ACCEPT/1", "STATE: on");
    }

    [Fact]
    public async Task TheLinkStateTheIdAndTheTempCodeReachTheTray()
    {
        _tray.Control("GET-TRUSTLIST");
        await using (var broker = await BrokerEnd.OpenAsync())
        {
            _tray.Expect("DDC-BROKER/1", "UP: 1");
            await broker.SendAsync("DDMMS-ID/1", ("ID", "123 456 789"));
            _tray.Expect("DDC-DDRID/1", "ID: 123 456 789");
            await broker.SendAsync("RC_SET_TEMP_PW/1", ("PW", "k3x9p2"));
            _tray.Expect("DDC-TEMPPW/1", "PW: k3x9p2");
        }
        _tray.Expect("DDC-BROKER/1", "UP: 0");
    }

    [Theory]
    [InlineData("g-blocked", "", "blocked")]
    [InlineData("g-trusted", "", "accept")]
    [InlineData("g-someone", "pw-right", "accept")]
    [InlineData("g-someone", "pw-wrong", "ask")]
    [InlineData("g-someone", "", "ask")]
    [InlineData("g-trusted", "", "off")]
    public async Task TheConsentGateRefusesLetsInOrAsks(string companyId, string password, string action)
    {
        HeadlessContext.AddTrustedCompany("g-trusted", "Trusted Co");
        HeadlessContext.AddBlockedCompany("g-blocked", "Blocked Co");
        _tray.Control("SET-UNATTENDED-PW", "pw-right");
        _tray.Expect("DDC-PW-STATE/1", "STATE: set");
        _tray.Control(action == "off" ? "RC-DISABLE" : "RC-ENABLE");
        _tray.Expect("DDC-RC-ACCEPT/1", "");
        await using var broker = await BrokerEnd.OpenAsync();
        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t1"), ("COMPANYID", companyId), ("COMPANY", "Co"), ("PASSWORD", password));
        var answer = await broker.NextAsync("DDMMS-CONSENT/1");
        Assert.Equal((action, "t1"), (answer.Get("ACTION"), answer.Get("TOKEN")));
        if (action == "ask")
        {
            Assert.Equal("present", answer.Get("AUDIENCE"));
            string popup = _tray.Expect("DDC-RC-REQUEST/1", "");
            Assert.Contains("COMPANYID: g-someone", popup);
            Assert.DoesNotContain("PASSWORD", popup);
            await broker.SendAsync("DDMMS-RC-REQUEST-CLOSE/1", ("TOKEN", "t1"));
            _tray.Expect("DDC-RC-REQUEST-CLOSE/1", "");
        }
        else if (action != "off")
        {
            // Nothing was asked: the next request that asks is the first popup the tray sees.
            await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t2"), ("COMPANYID", "g-marker"));
            Assert.Contains("COMPANYID: g-marker", _tray.Expect("DDC-RC-REQUEST/1", ""));
            await broker.NextAsync("DDMMS-CONSENT/1");
        }
    }

    [Fact]
    public async Task TheCustomersAnswerGoesBackTrustIsSavedAndTheViewerIsDialled()
    {
        var viewer = new TcpListener(IPAddress.Loopback, 0);
        viewer.Start();
        var dialled = viewer.AcceptTcpClientAsync();
        await using var broker = await BrokerEnd.OpenAsync();
        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t3"), ("COMPANYID", "a-new"), ("COMPANY", "New Co"),
                               ("DDR-ADDR", "127.0.0.1"), ("DDR-PORT", ((IPEndPoint)viewer.LocalEndpoint).Port.ToString()));
        Assert.Equal("ask", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("ACTION"));
        _tray.Expect("DDC-RC-REQUEST/1", "COMPANYID: a-new");

        _tray.Control("RC-CONSENT", "accept;1");
        var answer = await broker.NextAsync("DDMMS-CONSENT/1");
        Assert.Equal(("accept", "1", "t3"), (answer.Get("ACTION"), answer.Get("TRUST"), answer.Get("TOKEN")));
        _tray.Expect("DDC-TRUSTLIST/1", "TRUSTED: a-new\tNew Co");
        Assert.Contains("a-new", File.ReadAllText(TrayStandIn.StateFile("TrustedCompanies.json")));
        Assert.True(dialled == await Task.WhenAny(dialled, Task.Delay(10000)), "DDC did not dial the viewer");
        _tray.Expect("DDC-RC-STATE/1", "STATE: active");
        (await dialled).Dispose();
        viewer.Stop();
        _tray.Expect("DDC-RC-STATE/1", "STATE: idle");

        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t4"), ("COMPANYID", "a-other"));
        Assert.Equal("t4", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("TOKEN"));
        _tray.Control("RC-CONSENT", "decline;1");
        answer = await broker.NextAsync("DDMMS-CONSENT/1");
        Assert.Equal(("decline", "0", "t4"), (answer.Get("ACTION"), answer.Get("TRUST"), answer.Get("TOKEN")));
        Assert.DoesNotContain("a-other", File.ReadAllText(TrayStandIn.StateFile("TrustedCompanies.json")));
    }

    [Fact]
    public async Task AnEmergencyBlockBlocksTheCompanyInTheSessionNotALaterRefusedOne()
    {
        HeadlessContext.AddTrustedCompany("e-in", "In Co");
        HeadlessContext.AddBlockedCompany("e-out", "Out Co");
        var viewer = new TcpListener(IPAddress.Loopback, 0);
        viewer.Start();
        var dialled = viewer.AcceptTcpClientAsync();
        await using var broker = await BrokerEnd.OpenAsync();
        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t8"), ("COMPANYID", "e-in"), ("COMPANY", "In Co"),
                               ("DDR-ADDR", "127.0.0.1"), ("DDR-PORT", ((IPEndPoint)viewer.LocalEndpoint).Port.ToString()));
        Assert.Equal("accept", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("ACTION"));
        Assert.True(dialled == await Task.WhenAny(dialled, Task.Delay(10000)), "DDC did not dial the viewer");
        _tray.Expect("DDC-RC-STATE/1", "COMPANY: In Co");
        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t9"), ("COMPANYID", "e-out"), ("COMPANY", "Out Co"));
        Assert.Equal("blocked", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("ACTION"));

        _tray.Control("RC-EMERGENCY-BLOCK");
        Assert.Equal("e-in", (await broker.NextAsync("DDMMS-ABUSE-REPORT/1")).Get("COMPANYID"));
        _tray.Expect("DDC-TRUSTLIST/1", "BLOCKED: e-in\tIn Co");
        _tray.Expect("DDC-RC-STATE/1", "STATE: idle");
        (await dialled).Dispose();
        viewer.Stop();
    }

    [Fact]
    public async Task ARenameByTheBrokerCarriesTheTrustToTheNewId()
    {
        HeadlessContext.AddTrustedCompany("r-old", "Renamed Co");
        await using var broker = await BrokerEnd.OpenAsync();
        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t5"), ("COMPANYID", "r-new"), ("OLD-COMPANYID", "r-old"));
        Assert.Equal("accept", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("ACTION"));
        string saved = File.ReadAllText(TrayStandIn.StateFile("TrustedCompanies.json"));
        Assert.Contains("r-new", saved);
        Assert.DoesNotContain("r-old", saved);
    }

    [Fact]
    public async Task AReconnectTokenLetsTheTechnicianBackInOnce()
    {
        HeadlessContext.AddTrustedCompany("k-trusted", "Keeper Co");
        byte[] token = Guid.NewGuid().ToByteArray();
        await using var broker = await BrokerEnd.OpenAsync();
        await broker.SendAsync("DDMMS-RC-REQUEST/1", ("TOKEN", "t6"), ("COMPANYID", "k-trusted"));
        Assert.Equal("accept", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("ACTION"));
        await broker.SendAsync("DDMMS-RECONNECT-OFFER/1", ("HASH", Convert.ToBase64String(SHA256.Create().ComputeHash(token))));

        for (int round = 0; round < 2; round++)
        {
            await broker.SendAsync("RC_RECONNECT_REQUEST/1", ("TOKEN", "t7"), ("COMPANYID", "k-other"), ("COMPANY", "Other Co"),
                                   ("PROOF", Convert.ToBase64String(token)));
            Assert.Equal(round == 0 ? "accept" : "ask", (await broker.NextAsync("DDMMS-CONSENT/1")).Get("ACTION"));
            _tray.Expect(round == 0 ? "DDC-TOAST/1" : "DDC-RC-REQUEST/1", round == 0 ? "Other Co reconnected" : "COMPANYID: k-other");
        }
    }

    [Fact]
    public async Task ALogRequestIsAskedInTheTrayAndTheAnswerUploads()
    {
        const string id = "lr_abcdefghijklmnopqrstuv";
        await using var broker = await BrokerEnd.OpenAsync();
        _tray.Control("GET-TRUSTLIST");
        await broker.SendAsync("DDMMS-LOG-REQUEST/1", ("REQUEST", "lr_short"), ("NOTE", "ignored"));
        await broker.SendAsync("DDMMS-LOG-REQUEST/1", ("REQUEST", id), ("NOTE", "printer trouble"));
        Assert.Contains("NOTE: printer trouble", _tray.Expect("DDC-LOGREQ/1", ""));

        _tray.Control("LOGREQ-ANSWER", "accept;" + id);
        _tray.Expect("DDC-LOGUP/1", "STAGE: ");
    }

    /// <summary>The broker's end of one link: DDC runs <see cref="DDMMSConnection.RunAsync"/> on the other.</summary>
    private sealed class BrokerEnd : IAsyncDisposable
    {
        private readonly MemoryEnd _s;
        private readonly Task _link;
        private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));

        private BrokerEnd()
        {
            var (agent, broker) = MemoryEnd.Pair();
            _s = broker;
            _link = DDMMSConnection.RunAsync(agent, _cts.Token);
        }

        internal static async Task<BrokerEnd> OpenAsync()
        {
            var b = new BrokerEnd();
            await b.NextAsync("DDMMS-HELLO/1");
            return b;
        }

        internal Task SendAsync(string header, params (string, string)[] fields) =>
            BrokerWire.SendMultiAsync(_s, header, fields.ToList(), _cts.Token, true);

        /// <summary>The next frame from DDC with this header; pings are answered, other frames fail.</summary>
        internal async Task<BrokerMessage> NextAsync(string header)
        {
            while (true)
            {
                var m = await BrokerWire.ReadMessageAsync(_s, _cts.Token) ?? throw new Xunit.Sdk.XunitException("the link ended");
                if (m.Header == "DDMMS-PING/1") { await SendAsync("DDMMS-PONG/1"); continue; }
                Assert.Equal(header, m.Header);
                return m;
            }
        }

        public async ValueTask DisposeAsync()
        {
            _s.Dispose();
            await _link;
            _cts.Dispose();
        }
    }

    /// <summary>One end of an in-memory byte channel each way.</summary>
    private sealed class MemoryEnd : Stream
    {
        private readonly BlockingCollection<byte[]> _in, _out;
        private byte[] _cur = Array.Empty<byte>();
        private int _pos;

        private MemoryEnd(BlockingCollection<byte[]> inbound, BlockingCollection<byte[]> outbound) { _in = inbound; _out = outbound; }

        internal static (MemoryEnd, MemoryEnd) Pair()
        {
            var a = new BlockingCollection<byte[]>();
            var b = new BlockingCollection<byte[]>();
            return (new MemoryEnd(a, b), new MemoryEnd(b, a));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_pos == _cur.Length)
            {
                if (!_in.TryTake(out byte[]? next, Timeout.Infinite)) return 0;
                _cur = next;
                _pos = 0;
            }
            int n = Math.Min(count, _cur.Length - _pos);
            Buffer.BlockCopy(_cur, _pos, buffer, offset, n);
            _pos += n;
            return n;
        }

        // The base class lets one asynchronous call run at a time; a link reads and writes at once.
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Task.Run(() => Read(buffer, offset, count), ct);

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try { _out.Add(buffer.Skip(offset).Take(count).ToArray()); }
            catch (InvalidOperationException) { throw new IOException("the other end is closed"); }
        }

        protected override void Dispose(bool disposing)
        {
            _in.CompleteAdding();
            _out.CompleteAdding();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override void Flush() { }
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
