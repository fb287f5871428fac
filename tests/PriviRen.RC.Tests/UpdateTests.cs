using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorriDor;
using PriviRen.RC.Config;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>
/// Self-update from the broker, behind the pin: the test plays the broker's update lane on a
/// plain in-memory stream. The install is deployed around the test's own folder (its parent holds
/// DDService\DDService.exe), as the agent finds it. It shares the agent's static state, so it runs
/// in the agent's collection, with the broker at a closed loopback port.
/// </summary>
[Collection(TrayStandIn.Collection)]
public sealed class UpdateTests : IDisposable
{
    const string C = "c0ffee1234";
    static readonly string Root = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\'))!;
    static readonly string Staging = Path.Combine(Root, C);
    static readonly string LogsSent = TrayStandIn.StateFile("UpdateFailureLogs.json");

    static readonly (string Path, byte[] Body)[] Release =
    {
        ("DDService/DDService.exe", Encoding.UTF8.GetBytes("the new service")),
        ("IXRORIORemoteAgent/RcRelease.dll", Encoding.UTF8.GetBytes("the new common module")),
    };

    readonly List<Lane> _lanes = new();
    int _dials;

    public UpdateTests(TrayStandIn agent)
    {
        Clean();
        Directory.CreateDirectory(Path.Combine(Root, "DDService"));
        File.WriteAllText(Path.Combine(Root, "DDService", "DDService.exe"), "the running service");
    }

    public void Dispose() => Clean();

    static void Clean()
    {
        foreach (string d in new[] { "DDService", C }) try { Directory.Delete(Path.Combine(Root, d), true); } catch { }
        foreach (string f in new[] { "history.jsonl", "PendingUpdate.txt" }) File.Delete(Path.Combine(Root, f));
        foreach (string f in new[] { "UpdateState.json", "UpdateFailureLogs.json" })
            HardenedConfig.Delete(TrayStandIn.StateFile(f));
    }

    /// <summary>The broker's side of one lane: its answers, in order, and what the agent asked.</summary>
    sealed class Lane : Stream
    {
        readonly MemoryStream _answers;
        public readonly MemoryStream Asked = new();
        public Lane(byte[] answers) => _answers = new MemoryStream(answers);
        public override int Read(byte[] b, int o, int n) => _answers.Read(b, o, n);
        public override void Write(byte[] b, int o, int n) => Asked.Write(b, o, n);
        public override void Flush() { }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    /// <summary>The broker serves the manifest of <see cref="Release"/> and then the given bodies,
    /// one <c>DDMMS-UPDATE-DATA/1</c> each, the last without MORE.</summary>
    void Serve(params byte[][] bodies)
    {
        string manifest = JsonSerializer.Serialize(new
        {
            version = "1.5.0", commit = C, sequence = 5,
            files = Release.Select(f => new { path = f.Path, size = f.Body.Length, sha256 = Hex(f.Body) }),
        });
        var all = new[] { Encoding.UTF8.GetBytes(manifest) }.Concat(bodies).ToArray();
        var script = new MemoryStream();
        for (int i = 0; i < all.Length; i++)
        {
            byte[] head = Encoding.UTF8.GetBytes($"DDMMS-UPDATE-DATA/1\nSIZE: {all[i].Length}\n{(i < all.Length - 1 ? "MORE: 1\n" : "")}\n");
            script.Write(head, 0, head.Length);
            script.Write(all[i], 0, all[i].Length);
        }
        _lanes.Add(new Lane(script.ToArray()));
    }

    static string Hex(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

    /// <summary>Take an offer; each dial gets the next lane served, or nothing when none is left.</summary>
    bool Offer(long seq)
    {
        var offer = new BrokerMessage { Header = "DDMMS-UPDATE-OFFER/1" };
        offer.Fields["COMMIT"] = C; offer.Fields["RELEASE"] = "1.5.0+" + C; offer.Fields["VER"] = "1.5.0"; offer.Fields["SEQ"] = seq.ToString();
        var taken = HeadlessContext.TakeUpdateOfferAsync(offer, _ =>
        {
            int n = _dials++;
            return Task.FromResult<Stream?>(n < _lanes.Count ? _lanes[n] : null);
        }, CancellationToken.None);
        Assert.True(taken.Wait(30000), "the offer was not taken within 30 s");
        return taken.Result;
    }

    static List<HistoryEntry> History() =>
        new InstallHistory(Path.Combine(Root, "history.jsonl"), _ => { }).Read(out _).Where(e => e.Commit == C).ToList();

    static List<BrokerMessage> Asked(Lane lane)
    {
        var s = new MemoryStream(lane.Asked.ToArray());
        var all = new List<BrokerMessage>();
        while (BrokerWire.ReadMessageAsync(s, CancellationToken.None).Result is { } m) all.Add(m);
        return all;
    }

    [Fact]
    public void ATwoFileReleaseIsStagedAndWithNoSigningKeyStopsAtVerificationSayingSo()
    {
        Serve(Release[0].Body, Release[1].Body);
        Assert.False(Offer(5));

        foreach (var (path, body) in Release)
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(Staging, path)));
        Assert.Equal(new[] { ("DDMMS-HELLO/1", "manifest.json"), ("DDMMS-UPDATE-NEXT/1", Release[0].Path), ("DDMMS-UPDATE-NEXT/1", Release[1].Path) },
                     Asked(_lanes[0]).Select(m => (m.Header, m.Get("PATH"))));
        var hello = Asked(_lanes[0])[0];
        Assert.Equal(("UPDATE", "1.5.0+" + C, "TEST-SERIAL"), (hello.Get("ROLE"), hello.Get("RELEASE"), hello.Get("SERIAL")));

        var h = History();
        Assert.Equal(new[] { "staging", "staged", "failed" }, h.Select(e => e.Ev));
        Assert.All(h, e => Assert.Equal((5L, "1.5.0", "ZalbeLix", h[0].Gen), (e.CSeq, e.Ver, e.By, e.Gen)));
        Assert.Equal((2, (long)Release.Sum(f => f.Body.Length)), (h[1].Files, h[1].Bytes));
        Assert.Equal("verify", h[2].Phase);
        Assert.Contains("no signing key is pinned", h[2].Why);

        Assert.False(File.Exists(Path.Combine(Root, "PendingUpdate.txt")));
        Assert.False(VersionStore.IsSealed(Staging));
        Assert.False(File.Exists(TrayStandIn.StateFile("UpdateState.json")));
    }

    [Fact]
    public void AVerifyFailureQuarantinesTheCommitUntilANewerPublishAndItsLogsGoUpOnce()
    {
        Serve(Release[0].Body, Release[1].Body);
        Offer(5);
        string sent = File.ReadAllText(LogsSent);
        Assert.Contains(C, sent);
        Assert.Contains("verify", sent);

        Offer(5);                                  // the same publish again
        Assert.Equal(1, _dials);
        var refused = History().Last();
        Assert.Equal("refused", refused.Ev);
        Assert.Contains("not retried until it is published again", refused.Why);

        Serve();                                   // a newer publish: only the manifest is fetched
        Offer(6);
        Assert.Equal(new[] { "manifest.json" }, Asked(_lanes[1]).Select(m => m.Get("PATH")));
        var last = History().Last();
        Assert.Equal(("failed", "verify", 6L), (last.Ev, last.Phase, last.CSeq));
        Assert.Equal(sent, File.ReadAllText(LogsSent)); // not sent twice for one commit
    }

    [Fact]
    public void AHashMismatchFailsTheDownloadAndIsNoted()
    {
        Serve(Release[0].Body, Encoding.UTF8.GetBytes("the new common modulX"));
        Offer(5);

        Assert.True(File.Exists(Path.Combine(Staging, Release[0].Path)));
        Assert.Empty(Directory.GetFiles(Path.Combine(Staging, "IXRORIORemoteAgent")));
        var h = History();
        Assert.Equal(new[] { "staging", "failed" }, h.Select(e => e.Ev));
        Assert.Equal("download", h[1].Phase);
        Assert.Contains(Release[1].Path, h[1].Why);
        Assert.False(File.Exists(LogsSent));       // one download failure sends no logs
    }

    [Theory]
    [InlineData(3, 1, 0)]    // three download failures an hour ago: resting, no connection
    [InlineData(3, 7, 1)]    // the window has passed: tried again
    [InlineData(2, 1, 1)]    // two are not enough to rest
    public void RepeatedDownloadFailuresRestForTheWindowAndThenSendTheLogs(int failures, int hoursAgo, int dials)
    {
        var hist = new InstallHistory(Path.Combine(Root, "history.jsonl"), _ => { });
        for (int g = 1; g <= failures; g++)
            hist.Append(new HistoryEntry { Ev = "failed", Gen = g, Commit = C, Phase = "download", Utc = DateTime.UtcNow.AddHours(-hoursAgo) });

        Offer(5);                                  // no lane is served: the broker does not answer

        Assert.Equal(dials, _dials);
        Assert.Equal(failures + dials, History().Count(e => e.Ev == "failed"));
        Assert.Equal(failures + dials >= 3 && dials > 0, File.Exists(LogsSent));
    }

    [Fact]
    public async Task AnOfferOnTheBrokerLinkIsTakenAndItsFailureReportedThere()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var agentSide = new TcpClient();
        await agentSide.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var brokerSide = await listener.AcceptTcpClientAsync();
        listener.Stop();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Task link = DDMMSConnection.RunAsync(agentSide.GetStream(), cts.Token);
        var s = brokerSide.GetStream();
        Assert.Equal("DDMMS-HELLO/1", (await BrokerWire.ReadMessageAsync(s, cts.Token))!.Header);

        // The lane dials the configured broker (a closed loopback port) and gets no answer.
        await BrokerWire.SendMultiAsync(s, "DDMMS-UPDATE-OFFER/1", new List<(string, string)> { ("COMMIT", C), ("VER", "1.5.0"), ("SEQ", "5") }, cts.Token, true);
        BrokerMessage? m;
        do m = await BrokerWire.ReadMessageAsync(s, cts.Token); while (m is { Header: not "DDMMS-UPDATE-FAILED/1" });
        Assert.Equal((C, "download"), (m!.Get("COMMIT"), m.Get("PHASE")));
        Assert.Equal(new[] { "staging", "failed" }, History().Select(e => e.Ev));

        brokerSide.Close();
        await link;
        await Task.Delay(300);                     // the flow's own thread ends just after its report
    }
}
