using System.Net;
using PriviRen.RC.Shared;
using Xunit;

namespace PriviRen.RC.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(ReconnectCause.SessionEnded, 0, 0.9, 200, 200)]
    [InlineData(ReconnectCause.LostIdleConnection, 0, 0.0, 2000, 2000)]
    [InlineData(ReconnectCause.LostIdleConnection, 0, 1.0, 29000, 30000)]
    [InlineData(ReconnectCause.AttemptFailed, 1000, 0.0, 2500, 2500)]
    [InlineData(ReconnectCause.AttemptFailed, 60000, 0.5, 20000, 20000)]
    [InlineData(ReconnectCause.AttemptFailed, 600000, 0.999, 44900, 45000)]
    public void ReconnectWaitFollowsTheCauseAndOutageAge(ReconnectCause cause, long downMs, double roll, int min, int max)
    {
        int w = ReconnectSpread.Decide(cause, downMs, roll).WaitMs;
        Assert.InRange(w, min, max);
        Assert.InRange(w, 0, ReconnectSpread.MaxWaitMs);
    }

    [Theory]
    [InlineData("abc", "abc", "zzz", BrokerPinMatch.Current)]
    [InlineData("zzz", "abc", "zzz", BrokerPinMatch.Spare)]
    [InlineData("xyz", "abc", "zzz", BrokerPinMatch.None)]
    [InlineData("", "", "", BrokerPinMatch.None)]
    [InlineData("abc", "", "", BrokerPinMatch.None)]   // an empty baked pin never approves
    public void BrokerPinMatchesOnlyABakedPin(string pin, string current, string spare, BrokerPinMatch expected) =>
        Assert.Equal(expected, BrokerPin.MatchAgainst(pin, current, spare));

    [Fact]
    public void UninstallReportCleansItsFieldsAndKeepsWireOrder()
    {
        var f = UninstallReport.BuildFields("", "SER\u202E1\n", "mid", "host", "", "", "");
        Assert.Equal(new[] { "ROLE", "SERIAL", "MACHINE-ID", "PRODUCT-ROLE", "HOST", "TRIGGER", "STAGE" }, f.Select(x => x.Name));
        Assert.Equal("UNINSTALL", f[0].Value);
        Assert.DoesNotContain('\u202E', f[1].Value);
        Assert.DoesNotContain('\n', f[1].Value);
        Assert.Equal("DDC", f[3].Value);
        Assert.Equal(UninstallReport.TriggerUnknown, f[5].Value);
        Assert.Equal(UninstallReport.StageStarted, f[6].Value);
        Assert.Equal("VER", UninstallReport.BuildFields("DDC", "s", "m", "h", "t", "s", "DDC=1.2").Last().Name);
    }

    [Fact]
    public void CapsRoundTripWithMuxAndPunch()
    {
        string text = SessionCaps.Format(3, new[] { "Screen", "chat", "chat" }, mux: true, punch: "203.0.113.7:4000");
        Assert.True(SessionCaps.TryParse(text, out var caps));
        Assert.True(caps.Declared && caps.Mux);
        Assert.Equal(3, caps.Protocol);
        Assert.Equal("203.0.113.7:4000", caps.PunchEndpoint);
        Assert.True(caps.Wants("screen"));
        Assert.False(caps.Wants("file"));
    }

    [Theory]
    [InlineData("RC_CAPS|P=0|MUX=true|PUNCH=10.0.0.1:5", 1, false, "")]
    [InlineData("RC_CAPS|junk|P=2", 2, false, "")]
    public void CapsDegradeToLegacyForWhatTheyDoNotUnderstand(string text, int protocol, bool mux, string punch)
    {
        Assert.True(SessionCaps.TryParse(text, out var caps));
        Assert.Equal(protocol, caps.Protocol);
        Assert.Equal(mux, caps.Mux);
        Assert.Equal(punch, caps.PunchEndpoint);
        Assert.True(caps.Wants("audio"));
        Assert.False(SessionCaps.TryParse("RC_CHAT|x", out _));
    }

    [Theory]
    [InlineData("203.0.113.7:4000", true)]
    [InlineData("192.168.1.4:4000", false)]
    [InlineData("100.64.0.1:4000", false)]
    [InlineData("203.0.113.7:0", false)]
    [InlineData("203.0.113.07:4000", false)]
    [InlineData("[2001:db8::1]:4000", false)]
    public void PunchTakesOnlyACanonicalPublicIpv4Endpoint(string text, bool ok)
    {
        Assert.Equal(ok, PunchEndpoints.IsValid(text));
        Assert.Equal(ok, PunchEndpoints.TryParseAnswer("RC_PUNCH|" + text, out var ep));
        if (ok) Assert.Equal(text, ep.ToString());
    }

    [Fact]
    public void PunchIsGivenUpAfterThreeFailuresInARow()
    {
        int failures = 0;
        for (int i = 0; i < 3; i++) failures = PunchPolicy.NextFailures(failures, succeeded: false);
        Assert.False(PunchPolicy.PunchAfterWalk(true, failures));
        Assert.True(PunchPolicy.PunchAfterWalk(true, PunchPolicy.NextFailures(failures, succeeded: true)));
        Assert.False(PunchPolicy.PunchFirst(true, lastConnectionWasPunched: false, 0));
    }

    [Theory]
    [InlineData("KEYDOWN|65|30|1", true, 65, 30, 1u, true)]
    [InlineData("keyup|13", true, 13, 0, 0u, false)]
    [InlineData("KEYDOWN|256|0|0", false, 0, 0, 0u, false)]
    [InlineData("KEYDOWN|x", false, 0, 0, 0u, false)]
    [InlineData("MDOWN|1", false, 0, 0, 0u, false)]
    public void KeyEventsParseAndRefuseOutOfRangeKeys(string text, bool ok, int vk, int scan, uint flags, bool down)
    {
        Assert.Equal(ok, InputWire.TryParseKey(text, out var e));
        if (!ok) return;
        Assert.Equal((ushort)vk, e.Vk);
        Assert.Equal((ushort)scan, e.Scan);
        Assert.Equal(flags, e.Flags);
        Assert.Equal(down, e.IsDown);
        Assert.Equal(text.ToUpperInvariant().Split('|')[0], InputWire.FormatKey(e).Split('|')[0]);
    }

    [Fact]
    public void LockSyncTakesOnlyExactBits()
    {
        Assert.True(InputWire.TryParseLockSync(InputWire.FormatLockSync(true, false, true), out var c, out var n, out var s));
        Assert.True(c && !n && s);
        Assert.False(InputWire.TryParseLockSync("LOCKSYNC|1|2|0", out _, out _, out _));
    }

    [Fact]
    public void HeldKeysAreReleasedOnceWithTheirScanAndFlags()
    {
        var held = new HeldKeySet();
        held.Mark(0x41, true, 30, 0);
        held.Mark(0x10, true, 42, 1);
        held.Mark(0x41, false, 0, 0);
        var released = new List<(ushort, ushort, uint)>();
        Assert.Equal(1, held.ReleaseAll((vk, scan, flags) => released.Add((vk, scan, flags))));
        Assert.Equal(new[] { ((ushort)0x10, (ushort)42, 1u) }, released);
        Assert.Equal(0, held.ReleaseAll((_, _, _) => { }));
    }

    [Theory]
    [InlineData(10, "AbortOnFailure", "Propagate", "file")]
    [InlineData(12, "FallBack", "Swallow", "audio")]
    [InlineData(13, "FallBack", "Propagate", "data")]
    [InlineData(9, "None", "Swallow", "")]
    [InlineData(4, "None", "Propagate", "")]
    [InlineData(200, "None", "Swallow", "")]
    public void PacketTypesRouteByTheContract(byte type, string lanePolicy, string bridgePolicy, string tag)
    {
        var lane = (LanePolicy)Enum.Parse(typeof(LanePolicy), lanePolicy);
        var bridge = (BridgePolicy)Enum.Parse(typeof(BridgePolicy), bridgePolicy);
        var r = PacketRouting.For(type);
        Assert.Equal(lane, r.Lane);
        Assert.Equal(bridge, r.Bridge);
        Assert.Equal(tag, r.LaneTag);
        Assert.Equal(lane != LanePolicy.None, PacketRouting.MayRideALane(type));
        Assert.Equal(r.MayRideALane, PacketRouting.LaneEligibleTypes.Contains(type));
    }

    [Fact]
    public void TempCodeIsHiddenAndOnlyHardensDuringASession()
    {
        Assert.Equal("4821", TempCodeRules.ForDisplay("4821", sessionLive: false));
        Assert.Equal(TempCodeRules.HiddenText, TempCodeRules.ForDisplay("4821", sessionLive: true));
        Assert.Null(TempCodeRules.RefuseDuringSession(true, 6, "digits", true, 8, "alnum"));
        Assert.NotNull(TempCodeRules.RefuseDuringSession(true, 6, "digits", false, 6, "digits"));
        Assert.NotNull(TempCodeRules.RefuseDuringSession(true, 8, "alnum", true, 6, "alnum"));
        Assert.NotNull(TempCodeRules.RefuseDuringSession(true, 8, "alnumsym", true, 8, "alnum"));
    }
}
