using System.Diagnostics;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;
using Xunit;

namespace PriviRen.RC.Tests;

public sealed class InstallTests : IDisposable
{
    const string A = "aaaaaaa1", B = "bbbbbbb2", C = "ccccccc3", D = "ddddddd4", E = "eeeeeee5", F = "fffffff6";
    static readonly DateTime T0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    readonly string _root = Path.Combine(Path.GetTempPath(), "rc-install-" + Guid.NewGuid().ToString("N"));
    readonly InstallHistory _h;

    public InstallTests()
    {
        Directory.CreateDirectory(_root);
        _h = new InstallHistory(Path.Combine(_root, "history.jsonl"), _ => { });
    }

    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    void Ev(string ev, int gen, string commit, string? phase = null, long cseq = 0, DateTime? utc = null, string? to = null)
        => _h.Append(new HistoryEntry { Ev = ev, Gen = gen, Commit = commit, Phase = phase, CSeq = cseq, Utc = utc ?? T0.AddHours(gen), To = to });

    InstallState Load() => InstallState.Load(_h);

    string BuildDir(string commit, bool seal)
    {
        string d = Path.Combine(_root, commit);
        Directory.CreateDirectory(Path.Combine(d, "DDService"));
        File.WriteAllText(Path.Combine(d, "DDService", "DDService.exe"), "build " + commit);
        if (seal) Assert.True(VersionStore.Seal(d, out string why), why);
        return d;
    }

    static string Why(InstallState st) { st.RollbackTarget(out string why); return why; }

    [Fact]
    public void RollbackTargetIsTheNewestSealedHealthyCopyThatIsNotRunning()
    {
        Assert.Contains("no install history", Why(Load()));

        Ev("applied", 1, A); Ev("failed", 1, A, "watch");
        Assert.Contains("no generation here has ever reached healthy", Why(Load()));

        Ev("applied", 2, A); Ev("healthy", 2, A);
        Assert.Contains("the build now running is the only one", Why(Load()));

        Ev("applied", 3, B); Ev("healthy", 3, B);
        Assert.Contains("1 are no longer on disk and 0 are unsealed", Why(Load()));

        string a = BuildDir(A, seal: false);
        Assert.Contains("0 are no longer on disk and 1 are unsealed", Why(Load()));

        Assert.True(VersionStore.Seal(a, out _));
        var st = Load();
        Assert.Equal(2, st.RollbackTarget()!.Gen);
        Assert.True(st.HasUsableCopy(A));
        Assert.Equal(B, st.RunningCommit);

        Ev("rolled_back", 3, B, to: A);
        Assert.Equal(A, Load().RunningCommit);

        BuildDir(B, seal: true); Ev("applied", 4, B); Ev("healthy", 4, B);
        Assert.Equal(2, Load().RollbackTarget()!.Gen); // not gen 3, an older copy of the running B
    }

    [Theory]
    [InlineData("watch", 5, 5, false)]     // the same publish again: still refused
    [InlineData("verify", 5, 0, false)]    // an offer with no sequence proves nothing
    [InlineData("apply", 5, 6, true)]      // a strictly newer publish lifts the quarantine
    [InlineData("apply", 0, 6, false)]     // a failure recorded without a sequence cannot be outdated
    [InlineData("download", 5, 5, true)]   // a transient phase never quarantines
    public void MayInstallRefusesAGraveFailureUntilANewerPublish(string phase, long genCSeq, long offered, bool may)
    {
        Ev("applying", 1, A, cseq: genCSeq); Ev("failed", 1, A, phase, genCSeq);
        var st = Load();
        Assert.Equal(may, st.MayInstall(A, offered, out string refusal));
        Assert.Equal(may, refusal.Length == 0);
        Assert.Equal(phase != "download", st.QuarantiningGeneration(A) != null);
        Assert.True(st.MayInstall(B, 0));

        Ev("healthy", 2, A);
        Assert.True(Load().MayInstall(A, 0));
        Assert.Null(Load().QuarantiningGeneration(A));
    }

    [Fact]
    public void GenerationsNumberRetriesAndCountFailures()
    {
        Ev("healthy", 1, A); Ev("applying", 2, B);
        var st = Load();
        Assert.Equal(2, st.GenForApply(B));   // the interrupted attempt is completed, not doubled
        Assert.Equal(3, st.NextGen);
        Assert.False(st.NeedsRunningRecord(C, out string why));
        Assert.Contains("still in flight", why);

        Ev("failed", 2, B, "apply"); Ev("applying", 3, B); Ev("failed", 3, B, "interrupted");
        st = Load();
        Assert.Equal(2, st.ConsecutiveFailures(B));
        Assert.Equal(0, st.ConsecutiveFailures(A));
        Assert.Equal(4, st.GenForApply(B));
        Assert.True(st.NeedsRunningRecord(C, out _));
        Assert.False(st.NeedsRunningRecord(A, out _));
    }

    [Fact]
    public void RepeatedDownloadFailuresRestForTheWindowFromTheNewest()
    {
        var window = TimeSpan.FromHours(6);
        Ev("failed", 1, A, "download", utc: T0); Ev("failed", 2, A, "download", utc: T0.AddHours(1)); Ev("failed", 3, A, "download", utc: T0.AddHours(2));
        var st = Load();
        Assert.Equal(3, st.ConsecutiveDownloadFailures(A));
        Assert.True(st.RestingAfterDownloadFailures(A, T0.AddHours(3), 3, window, out string why));
        Assert.Contains("waiting another 5 h", why);
        Assert.False(st.RestingAfterDownloadFailures(A, T0.AddHours(8), 3, window, out _));
        Assert.False(st.RestingAfterDownloadFailures(A, T0.AddHours(3), 4, window, out _));

        Ev("failed", 4, A, "verify", utc: T0.AddHours(3));
        Assert.False(Load().RestingAfterDownloadFailures(A, T0.AddHours(3.5), 3, window, out _));
    }

    [Fact]
    public void PrunePlanKeepsEachClassUpToItsBudget()
    {
        Ev("healthy", 1, A); Ev("healthy", 2, B); Ev("failed", 3, C, "apply"); Ev("failed", 4, D, "verify");
        Ev("applying", 5, E); Ev("healthy", 6, F);
        BuildDir(A, seal: true); BuildDir(B, seal: true);
        var plan = Load().PlanPrune(new[] { F, E, D, C, B, A, "0123456", "0123457" }, "",
                                    new RetentionPolicy { Working = 1, Bad = 1, Orphan = 1 });
        Assert.Equal(new[]
        {
            "running:keep", "partial:keep", "bad:keep", "bad:delete",
            "working:keep" /* B, the rollback target */, "working:delete", "orphan:keep", "orphan:delete",
        }, plan.Select(d => d.Class + (d.Delete ? ":delete" : ":keep")));
        Assert.Contains("rollback target", plan[4].Reason);
    }

    [Fact]
    public void ASealedFolderChangedAfterwardsIsNoLongerSealed()
    {
        string d = BuildDir(A, seal: true);
        string exe = Path.Combine(d, "DDService", "DDService.exe");
        Assert.True(VersionStore.IsSealed(d));

        File.WriteAllText(exe, "build " + B);                      // same length, other bytes
        Assert.False(VersionStore.IsSealed(d));
        Assert.True(VersionStore.Seal(d, out _));
        File.WriteAllText(Path.Combine(d, "extra.dll"), "x");      // a file added
        Assert.False(VersionStore.IsSealed(d));
        File.Delete(Path.Combine(d, "extra.dll"));
        Assert.True(VersionStore.IsSealed(d));
        File.Delete(exe);                                          // a file removed
        Assert.False(VersionStore.IsSealed(d));

        Ev("healthy", 1, A); Ev("healthy", 2, B);
        Assert.Contains("1 are unsealed", Why(Load()));
        Assert.False(VersionStore.Seal(Path.Combine(_root, "missing"), out string why));
        Assert.NotEmpty(why);
    }

    [Fact]
    public void UnreadableAndRepeatedLinesAreCountedNotFatal()
    {
        Ev("healthy", 1, A);
        string path = Path.Combine(_root, "history.jsonl");
        string first = File.ReadAllLines(path)[0];
        File.AppendAllText(path, "not json\n" + first + "\n{\"ev\":\"healthy\",\"gen\":2,\"comm");   // garbage, a repeat, a torn line
        Ev("healthy", 3, B);

        var entries = _h.Read(out HistoryReport report);
        Assert.Equal(new[] { 1, 3 }, entries.Select(e => e.Gen));
        Assert.Equal(2, report.Unreadable);
        Assert.Equal(1, report.Repeated);
        Assert.False(report.Sound);

        var st = Load();
        Assert.Equal(B, st.RunningCommit);
        Assert.Contains("⚠", st.Describe());
        Assert.True(new HistoryReport().Sound);
    }

    [Fact]
    public void SeedingNamesTheRunningBuildOnceAndAnArrivedBuildIsRecorded()
    {
        Assert.True(_h.EnsureSeeded(A, "1.4.0", "ZalbeLix"));
        Assert.False(_h.EnsureSeeded(A, "1.4.0", "ZalbeLix"));
        var st = Load();
        Assert.False(st.IsEmpty);
        Assert.Equal(A, st.RunningCommit);
        Assert.Equal(_root, _h.Root);

        Assert.True(st.NeedsRunningRecord(B, out _));
        Assert.True(_h.RecordExistingInstall(B, "1.5.0", "ZalbeLix", st.NextGen));
        st = Load();
        Assert.Equal(B, st.Running!.Commit);
        Assert.Equal(2, st.Running.Gen);
        Assert.Equal("1.5.0", st.Running.Ver);
        Assert.False(st.NeedsRunningRecord(B, out _));
    }

    [Theory]
    [InlineData(true, false, false, "None", true, "WaitForUpdate")]
    [InlineData(true, true, true, "Transfer", false, "RefuseUpdating")]
    [InlineData(false, false, false, "None", true, "Go")]
    [InlineData(false, true, false, "None", true, "RefuseAskAgain")]
    [InlineData(false, true, false, "Session", true, "Go")]
    [InlineData(false, true, true, "Session", false, "RefuseAskAgain")]
    [InlineData(false, false, true, "None", false, "RefuseAskAgain")]
    [InlineData(false, true, true, "Transfer", true, "Go")]
    [InlineData(false, false, false, "Transfer", false, "Go")]
    public void CustomerExitVerdicts(bool applyAlive, bool session, bool xfer, string warned, bool mayWait, string expected)
    {
        var verdict = (ExitVerdict)Enum.Parse(typeof(ExitVerdict), expected);
        var d = CustomerExit.Decide(applyAlive, session, xfer, (ExitWarning)Enum.Parse(typeof(ExitWarning), warned), mayWait);
        Assert.Equal(verdict, d.Verdict);
        Assert.Equal(verdict == ExitVerdict.Go, d.Go);
        Assert.Equal(verdict is ExitVerdict.RefuseUpdating or ExitVerdict.RefuseAskAgain, d.CustomerText.Length > 0);
        Assert.NotEmpty(d.LogReason);
    }

    [Theory]
    [InlineData("transfer", "Transfer")]
    [InlineData(" SESSION ", "Session")]
    [InlineData("2", "Transfer")]
    [InlineData("7", "None")]
    [InlineData("", "None")]
    public void ExitWarningIsParsedFromTheTraysArgument(string arg, string w) => Assert.Equal(w, CustomerExit.ParseWarning(arg).ToString());

    [Fact]
    public void ApplyLockTellsALiveUpdaterFromAStaleLock()
    {
        string lockPath = Path.Combine(_root, ApplyLock.FileName);
        Assert.Equal(ApplyOwner.None, ApplyLock.Read(_root, out string detail));
        Assert.Equal("", detail);

        File.WriteAllText(lockPath, "garbage\n");
        Assert.Equal(ApplyOwner.Unowned, ApplyLock.Read(_root, out detail));
        Assert.NotEmpty(detail);

        using var me = Process.GetCurrentProcess();
        DateTime started = me.StartTime.ToUniversalTime();
        File.WriteAllText(lockPath, $"PID: {me.Id}\nSTARTED: {started:o}\n");
        Assert.Equal(ApplyOwner.Alive, ApplyLock.Read(_root, out _));

        // The same id, but not the process that took the lock: it is long gone.
        File.WriteAllText(lockPath, $"PID: {me.Id}\nSTARTED: {started.AddDays(-1):o}\n");
        Assert.Equal(ApplyOwner.Dead, ApplyLock.Read(_root, out _));
    }

    [Theory]
    [InlineData("DDService/DDService.exe", true)]
    [InlineData(@"IXRORIORemote\x.dll", true)]
    [InlineData("../DDService.exe", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData(@"C:\Windows\x.dll", false)]
    [InlineData("a//b.dll", false)]
    [InlineData("a/b.dll:stream", false)]
    [InlineData("", false)]
    public void ManifestPathsMustStayInsideTheirFolder(string manifestPath, bool safe)
    {
        string? rel = ReleaseCapsule.SafeRelative(manifestPath);
        Assert.Equal(safe, rel != null);
        if (rel != null) Assert.Equal(manifestPath.Replace('\\', '/'), rel.Replace(Path.DirectorySeparatorChar, '/'));
    }

    [Theory]
    [InlineData("DDService=1.4.2+abc1234;IXRORIORemoteAgent=1.4.2+abc1234;DDUpdate=1.4.1+ABC1234", "ABC1234", "1.4.1")]
    [InlineData("DDService=1.4.2+abc1234;DDUpdate=1.4.2+def5678", "", "1.4.2")]
    [InlineData("DDService=1.10.0+abc1234;DDUpdate=1.9+abc1234", "abc1234", "1.9")]
    [InlineData("DDService=1.4.2+abc1234;DDUpdate=1.4.2", "", "1.4.2")]
    [InlineData("DDService=;garbage", "", "")]
    public void VersionBundleGivesTheCommonCommitAndTheOldestVersion(string bundle, string commit, string oldest)
    {
        var mv = VersionCompare.ParseBundle(bundle);
        Assert.Equal(commit, mv.CommonCommit, ignoreCase: true);
        Assert.Equal(oldest, mv.OldestText);
    }

    [Fact]
    public void WithNoPinnedSigningKeyEveryUpdateIsRefused()
    {
        string d = BuildDir(A, seal: false);
        var files = CodeSignature.SignableFiles(d).ToList();
        Assert.Single(files);
        Assert.False(CodeSignature.VerifyAll(files, out string why, out bool couldNotCheck));
        Assert.False(couldNotCheck);
        Assert.Contains("no signing key is pinned", why);
        Assert.True(ReleaseCapsule.IsCommit(A));
        Assert.False(ReleaseCapsule.IsCommit("abc12"));
        Assert.False(ReleaseCapsule.IsCommit("not-a-commit"));
    }
}
