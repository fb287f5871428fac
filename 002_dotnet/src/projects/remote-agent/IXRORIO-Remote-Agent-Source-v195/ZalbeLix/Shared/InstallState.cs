using System.Text;

namespace PriviRen.RC.Shared;

/// <summary>
/// One generation — the install/update records a machine has made under one generation number.
/// This is the row the history file gathers, so a machine can always be asked "what is the last
/// build that came up healthy, and do you still have its files".
/// </summary>
internal sealed class Generation
{
    public int      Gen;
    public string   Commit = "";
    public string   Ver    = "";
    public DateTime FirstUtc;
    public DateTime LastUtc;

    /// <summary>True once a health confirmation has been recorded for this commit.
    /// This is the ONLY thing that makes a generation rollback material.</summary>
    public bool ReachedHealthy;

    /// <summary>True if a failure record exists and no later health confirmation cleared it.</summary>
    public bool     HasFailed;

    /// <summary>The outcome of the most recent record applied. Kept for display; NEVER the question
    /// being asked — see <see cref="ReachedHealthy"/>.</summary>
    public string   Outcome = "";

    public string   FailPhase = "";
    public string   FailWhy   = "";

    /// <summary>The broker's sequence number carried by the most recent record of this generation.
    /// Re-offer detection keys on this generation's OWN number — never the offered one.</summary>
    public long     CSeq;

    /// <summary>A prune of this generation's commit was recorded after it. History is
    /// append-only and must never be rewritten, so the prune is folded back here.</summary>
    public bool     PruneRecorded;

    // ---- on-disk state, measured at startup rather than guessed ----

    public bool     OnDisk;
    public bool     Sealed;

    /// <summary>Currently serving. There is at most one; it is the newest generation carrying the
    /// commit the history names as running.</summary>
    public bool     IsRunning;

    public bool Failed => HasFailed && !ReachedHealthy;

    /// <summary>
    /// The outcome as it stands now, folding failure back in — a generation that is named
    /// "applied" but has a failure recorded against it did not simply apply.
    /// </summary>
    public string EffectiveOutcome =>
        ReachedHealthy ? "healthy" :
                         (Failed ? "failed" + (FailPhase.Length > 0 ? ":" + FailPhase : "") : Outcome);

    // Which of the four retention categories this generation falls in — the same words the prune
    // log uses, so a person cross-reading the history and the log is not translating.
    public string Budget =>
        !OnDisk     ? "gone" :
        Failed      ? "bad" :
        !ReachedHealthy || !Sealed ? "partial" :      // not proven, or not sealed
        "working";

    public bool IsRollbackMaterial => ReachedHealthy && OnDisk && Sealed;

    public override string ToString() =>
        $"gen {Gen} {Short(Commit)} {EffectiveOutcome}{(IsRunning ? " (running)" : "")}";

    internal static string Short(string c) =>
        string.IsNullOrEmpty(c) ? "-" : c.Length > 7 ? c[..7] : c;
}

/// <summary>
/// The whole install history for a machine, ordered by generation — the single answer to both
/// "what may I be told the running build is" and "what may I roll back to".
///
/// <para>Pure logic over <see cref="HistoryEntry"/> rows and a filesystem path, with no I/O of its own
/// beyond checking the version store. Everything here is testable on Linux.</para>
/// </summary>
internal sealed class InstallState
{
    public HistoryReport Report { get; private set; } = new();

    private readonly List<Generation> _gens = new();

    /// <summary>The commit the machine is running according to the history — empty if unknown.</summary>
    public string RunningCommit { get; private set; } = "";

    private InstallState() { }

    public IReadOnlyList<Generation> Generations => _gens;

    /// <summary>The generation actually being served right now, if one can be identified.
    /// Prefer this over guessing from seal state or from what the broker is offering.</summary>
    public Generation Running { get; private set; }

    /// <summary>The next generation number to mint.</summary>
    public int NextGen => _gens.Count == 0 ? 1 : _gens[^1].Gen + 1;

    /// <summary>
    /// The generation an apply attempt for <paramref name="commit"/> would carry — the most recent
    /// existing generation for that same commit if it is still unsettled, otherwise a new one.
    /// <para>This is what makes a retry visible: attempts at one build that never settled are
    /// records for one generation, not many generations.</para>
    /// The commit is the identity, not the broker's sequence number.
    /// </summary>
    public int GenForApply(string commit)
    {
        if (!string.IsNullOrWhiteSpace(commit))
            for (int i = _gens.Count - 1; i >= 0; i--)
            {
                var g = _gens[i];
                if (SameCommit(g.Commit, commit))
                {
                    if (g.ReachedHealthy || g.Failed) break;
                    return g.Gen;
                }
            }
        return NextGen;
    }

    public bool IsEmpty => _gens.Count == 0;

    // ------------------------------------------------------------------ loading

    /// <summary>
    /// Interpret a history. The entries are folded line by line in order, so "latest wins" is literal.
    ///
    /// <para><paramref name="versionStoreRoot"/> is checked so that <see cref="Generation.OnDisk"/> and
    /// <see cref="Generation.Sealed"/> reflect what is actually there — "healthy" in the log does not mean the
    /// files are still present, and a half-deleted tree must not be offered for rollback.</para>
    /// </summary>
    public static InstallState Build(IReadOnlyList<HistoryEntry> entries, string versionStoreRoot, HistoryReport report = null)
    {
        var state = new InstallState { Report = report ?? new HistoryReport() };
        if (entries is null || entries.Count == 0) return state;

        var byGen = new Dictionary<int, Generation>();
        string runningFromLog = "";

        foreach (var h in entries)
        {
            if (h is null || string.IsNullOrWhiteSpace(h.Ev)) continue;

            // 'pruned' is recorded without a generation — it is commit-scoped and must be folded
            // back onto every generation carrying that commit.
            if (h.Ev == "pruned")
            {
                foreach (var g in byGen.Values)
                    if (SameCommit(g.Commit, h.Commit))
                        g.PruneRecorded = true;
                continue;
            }

            if (h.Ev == "refused" || h.Gen <= 0) continue;

            if (!byGen.TryGetValue(h.Gen, out var g2))
            {
                g2 = new Generation { Gen = h.Gen, FirstUtc = h.Utc };
                byGen[h.Gen] = g2;
            }

            if (!string.IsNullOrEmpty(h.Commit)) g2.Commit = h.Commit;
            if (!string.IsNullOrEmpty(h.Ver))    g2.Ver    = h.Ver;
            if (h.CSeq > 0) g2.CSeq = h.CSeq;
            g2.LastUtc = h.Utc;

            g2.Outcome = h.Ev;

            switch (h.Ev)
            {
                case "healthy":
                    // Fact, not state — rollback correctness depends on this staying set.
                    g2.ReachedHealthy = true;
                    // A later success supersedes an earlier failure on the same generation.
                    g2.HasFailed = false; g2.FailPhase = ""; g2.FailWhy = "";
                    runningFromLog = g2.Commit;
                    break;
                case "applied":
                    runningFromLog = g2.Commit;
                    break;
                case "failed":
                    g2.HasFailed = true;
                    g2.FailPhase    = h.Phase ?? "";
                    g2.FailWhy      = h.Why ?? "";
                    break;
                case "rolled_back":
                    if (!string.IsNullOrEmpty(h.To)) runningFromLog = h.To;
                    break;
            }
        }

        state._gens.AddRange(byGen.Values);
        state._gens.Sort((a, b) => a.Gen.CompareTo(b.Gen));

        // ---- measure the disk rather than trust the last write ----

        if (!string.IsNullOrWhiteSpace(versionStoreRoot))
        {
            var seen = new Dictionary<string, (bool onDisk, bool sealed_)>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in state._gens)
            {
                if (g.Commit.Length == 0) continue;
                if (!seen.TryGetValue(g.Commit, out var p))
                {
                    p = Probe(versionStoreRoot, g.Commit);
                    seen[g.Commit] = p;
                }
                g.OnDisk = p.onDisk;
                g.Sealed = p.sealed_;
            }
        }

        state.RunningCommit = runningFromLog;
        if (runningFromLog.Length > 0)
            for (int i = state._gens.Count - 1; i >= 0; i--)
                if (SameCommit(state._gens[i].Commit, runningFromLog))
                { state._gens[i].IsRunning = true; state.Running = state._gens[i]; break; }

        return state;
    }

    /// <summary>Read and interpret the real history. A missing history yields an empty state;
    /// a read problem is carried in <see cref="Report"/>.</summary>
    public static InstallState Load(InstallHistory history)
    {
        if (history is null) return new InstallState();
        var entries = history.Read(out var report);
        return Build(entries, history.Root, report);
    }

    private static (bool onDisk, bool sealed_) Probe(string root, string commit)
    {
        try
        {
            var dir = Path.Combine(root, commit);
            if (!Directory.Exists(dir)) return (false, false);
            return (true, VersionStore.IsSealed(dir));
        }
        catch { return (false, false); }   // an unreadable directory is not a usable copy
    }

    // ------------------------------------------------------------------ decisions

    /// <summary>True if <paramref name="commit"/> is the build this machine believes it is running.</summary>
    public bool IsRunning(string commit) =>
        !string.IsNullOrWhiteSpace(commit) && SameCommit(RunningCommit, commit);

    /// <summary>
    /// True when the installed build can be identified, the history does not already name it as
    /// running, AND the history has settled — its last generation is healthy or failed, not mid-flight.
    /// <para>That last clause keeps an apply still in flight from being mistaken for a running build
    /// that the history forgot to record.</para>
    /// </summary>
    public bool NeedsRunningRecord(string installedCommit, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(installedCommit)) { why = "the installed build cannot be identified"; return false; }
        if (_gens.Count == 0)                            { why = "this machine has no history yet — seeding covers that"; return false; }
        if (IsRunning(installedCommit))                  { why = "the history already names this build as the running one"; return false; }
        var last = _gens[^1];
        if (!last.ReachedHealthy && !last.Failed)        { why = $"generation {last.Gen} is still in flight ({last.EffectiveOutcome})"; return false; }
        return true;
    }

    /// <summary>True if a usable copy of <paramref name="commit"/> exists on this machine.</summary>
    public bool HasUsableCopy(string commit)
    {
        if (string.IsNullOrWhiteSpace(commit)) return false;
        foreach (var g in _gens)
            if (SameCommit(g.Commit, commit) && g.OnDisk && g.Sealed) return true;
        return false;
    }

    /// <summary>
    /// The generation to roll back to — the newest generation that is NOT the one now running, has
    /// <em>reached healthy</em>, and still has its sealed files.
    /// <para>A machine that has only ever run unhealthy builds has no rollback target at all,
    /// which is the honest answer and the reason an unverified image must never be reported as good.</para>
    /// </summary>
    public Generation RollbackTarget() => RollbackTarget(out _);

    /// <summary>As above, but also says <em>why</em> there is no target when there is none — because
    /// "no rollback target" can mean the copies are gone or unsealed, or that the machine has simply
    /// never been healthy, and those are very different situations to be told in.</summary>
    public Generation RollbackTarget(out string why)
    {
        why = "";
        if (_gens.Count == 0) { why = "this machine has no install history"; return null; }

        for (int i = _gens.Count - 1; i >= 0; i--)
        {
            var g = _gens[i];
            if (g.IsRunning)                                 continue;
            if (!g.ReachedHealthy)                           continue;
            if (!g.OnDisk || !g.Sealed)                      continue;
            return g;
        }

        // Say which of the reasons it was, because they mean different things to whoever reads
        // it: a candidate existed and was removed, one existed and was never sealed, or nothing
        // healthy other than the running build ever reached this machine.
        int healthy = 0, gone = 0, unsealed = 0;
        foreach (var g in _gens)
        {
            if (g.IsRunning || !g.ReachedHealthy) continue;
            healthy++;
            if (!g.OnDisk) gone++;
            else if (!g.Sealed) unsealed++;
        }

        if (healthy == 0)
        {
            var running = Running;
            why = running is { ReachedHealthy: true }
                ? "the build now running is the only one this machine has ever seen work — " +
                  "there is nothing older to fall back to"
                : "no generation here has ever reached healthy — nothing on this machine " +
                  "is known to work";
        }
        else
        {
            why = $"{healthy} earlier generation(s) were healthy, but {gone} are no longer on disk " +
                  $"and {unsealed} are unsealed";
        }
        return null;
    }

    /// <summary>The single generation of <paramref name="commit"/> being quarantined — its newest
    /// settled generation failed at a stage that says the image does not run here, and it has not been
    /// proven healthy. <c>null</c> otherwise; other failure stages are not quarantined.</summary>
    public Generation QuarantiningGeneration(string commit)
    {
        if (string.IsNullOrWhiteSpace(commit)) return null;
        for (int i = _gens.Count - 1; i >= 0; i--)
        {
            var g = _gens[i];
            if (!SameCommit(g.Commit, commit)) continue;
            if (g.ReachedHealthy) return null;
            if (g.Failed)
                return IsQuarantining(g.FailPhase) ? g : null;
        }
        return null;
    }

    /// <summary>Consecutive <i>download</i> failures of one commit.<para>
    /// Counts the newest generations of the commit whose failure is a download failure, stopping at the
    /// first that is not. Unlike every other failure stage this one says nothing about the machine's
    /// machinery: the apply never started.</para></summary>
    public int ConsecutiveDownloadFailures(string commit)
    {
        if (string.IsNullOrWhiteSpace(commit)) return 0;
        int n = 0;
        for (int i = _gens.Count - 1; i >= 0; i--)
        {
            var g = _gens[i];
            if (!SameCommit(g.Commit, commit)) continue;
            if (!g.Failed || g.FailPhase != "download") break;
            n++;
        }
        return n;
    }

    /// <summary>Whether downloads of <paramref name="commit"/> should rest: <c>true</c> while at least
    /// <paramref name="cap"/> consecutive download failures have been recorded and the window measured
    /// from the newest of them has not yet ended — and says how long is left, so the caller can report
    /// it as resting rather than as retrying.
    ///
    /// Measured off the recorded failure times, not a sleep, so a restart is never a way around the cap.</summary>
    public bool RestingAfterDownloadFailures(
        string commit, DateTime utcNow, int cap, TimeSpan window, out string why)
    {
        why = "";
        if (cap <= 0 || window <= TimeSpan.Zero) return false;
        int n = ConsecutiveDownloadFailures(commit);
        if (n < cap) return false;
        DateTime first = DateTime.MinValue;
        for (int i = _gens.Count - 1; i >= 0; i--)
        {
            var g = _gens[i];
            if (!SameCommit(g.Commit, commit)) continue;
            if (!g.Failed || g.FailPhase != "download") break;
            first = g.LastUtc;
            break;
        }
        if (first == DateTime.MinValue) return false;
        var end = first + window;
        if (utcNow >= end) return false;
        var left = end - utcNow;
        why = $"the last {n} attempts to download {Generation.Short(commit)} all failed — " +
              $"waiting another {(left.TotalMinutes < 90 ? $"{(int)left.TotalMinutes} min" : $"{left.TotalHours:0.#} h")} " +
              $"before pulling it again";
        return true;
    }

    public bool MayInstall(string commit, long offeredCSeq) =>
        MayInstall(commit, offeredCSeq, out _);

    /// <summary>
    /// Whether the broker is allowed to offer <paramref name="commit"/>.
    /// <para>An unseen commit, one that has reached healthy, and one that failed at a transient stage
    /// may all be installed. What is refused is a commit whose newest settled generation failed at a
    /// quarantining stage and never came up — unless the offer carries a strictly newer sequence number
    /// than that generation's own.</para>
    /// </summary>
    public bool MayInstall(string commit, long offeredCSeq, out string refusal)
    {
        refusal = "";
        if (string.IsNullOrWhiteSpace(commit)) { refusal = "no commit was named"; return false; }

        for (int i = _gens.Count - 1; i >= 0; i--)
        {
            var g = _gens[i];
            if (!SameCommit(g.Commit, commit)) continue;

            if (g.ReachedHealthy)                              return true;  // good — always retryable
            if (g.Failed)
            {
                if (IsQuarantining(g.FailPhase))
                {
                    // A re-published offer carries a sequence number strictly newer than the one
                    // this generation recorded. Keyed on the GENERATION's own number, never on the
                    // last offer seen, so the same stale offer presented again is still refused.
                    //
                    // Strictly greater only: a re-sent equal number, or an offer carrying no number,
                    // is no evidence either way.
                    if (offeredCSeq > 0 && g.CSeq > 0 && offeredCSeq > g.CSeq)
                        return true;
                    refusal = $"generation {g.Gen} of {Generation.Short(commit)} failed at " +
                        $"{(g.FailPhase.Length > 0 ? g.FailPhase : "an unrecorded stage")}" +
                        $"{(g.FailWhy.Length > 0 ? " (" + g.FailWhy + ")" : "")} — it is not " +
                        $"retried until it is published again";
                    return false;
                }
                return true;      // transient — retryable
            }
        }
        return true;              // unseen — push it
    }

    /// <summary>Failure stages that describe the image failing to run ON this machine rather than
    /// a transfer or install step that may simply need another attempt.</summary>
    private static bool IsQuarantining(string phase) =>
        phase == "apply" ||
        phase == "watch" ||
        phase == "verify";

    /// <summary>How many of the most recent generations of <paramref name="commit"/> failed, stopping
    /// at the first one that did not. A generation that reached healthy answers 0. A generation this
    /// machine has never seen answers 0.</summary>
    public int ConsecutiveFailures(string commit)
    {
        if (string.IsNullOrWhiteSpace(commit)) return 0;
        int n = 0;
        for (int i = _gens.Count - 1; i >= 0; i--)
        {
            var g = _gens[i];
            if (!SameCommit(g.Commit, commit)) continue;
            if (g.ReachedHealthy || !g.Failed) break;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Which on-disk copies a prune should remove, and why each of the others is kept.
    /// <para>This is the plan the sweep executes, pulled out as a pure function of
    /// (history, on-disk listing, what the caller is protecting) so the decisions — the ones that
    /// determine what is still around to roll back to, and what fills a disk — are testable on
    /// Linux and not only on a machine.</para>
    /// <para>The running build and the rollback target are always kept. Known-good, failed and
    /// unknown copies are kept up to their budgets in <paramref name="policy"/>, newest first;
    /// copies still in flight are left alone.</para>
    /// </summary>
    public IReadOnlyList<PruneDecision> PlanPrune(
        IEnumerable<string> onDiskNewestFirst,
        string protectCommit,
        RetentionPolicy policy = null)
    {
        var p = policy ?? RetentionPolicy.Default;
        var plan = new List<PruneDecision>();
        if (onDiskNewestFirst is null) return plan;

        var rb  = RollbackTarget();
        var rollbackCommit    = rb != null ? rb.Commit : null;
        if (rollbackCommit == null) rollbackCommit = "";

        var byCommit = new Dictionary<string, Generation>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in _gens) if (g.Commit.Length > 0) byCommit[g.Commit] = g;

        int working = 0, bad = 0, orphan = 0;

        foreach (var raw in onDiskNewestFirst)
        {
            var commit = (raw ?? "").Trim();
            if (commit.Length == 0) continue;

            var d = new PruneDecision { Commit = commit };
            bool protectedByCaller = SameCommit(commit, protectCommit) || SameCommit(commit, RunningCommit);

            if (protectedByCaller)
            {
                d.Class  = "running";
                d.Reason = "it is the build now running";
                // Deliberately does not spend the budget — a running copy is never
                // the first thing a prune reaches for.
                plan.Add(d);
                continue;
            }

            // The rollback target is kept whatever category it would fall under, and it is checked
            // BEFORE the history lookup on purpose: what this machine can fall back to must not be
            // removed for any reason a prune would name.
            if (rollbackCommit.Length > 0 && SameCommit(commit, rollbackCommit))
            {
                d.Class  = "working";
                working++;
                d.Reason = $"it is the rollback target (generation {rb.Gen})";
                plan.Add(d);
                continue;
            }

            if (!byCommit.TryGetValue(commit, out var g))
            {
                d.Class = "orphan";
                if (orphan < p.Orphan) { orphan++; d.Reason = $"unknown to the history, kept ({orphan}/{p.Orphan}) for hands-on recovery"; }
                else { d.Delete = true; d.Reason = "unknown to the history and past the orphan budget — it can never be restored automatically"; }
                plan.Add(d);
                continue;
            }

            if (g.Failed)
            {
                d.Class = "bad";
                if (bad < p.Bad) { bad++; d.Reason = $"generation {g.Gen} failed at {(g.FailPhase.Length > 0 ? g.FailPhase : "an unrecorded stage")} — kept ({bad}/{p.Bad}) as evidence"; }
                else { d.Delete = true; d.Reason = $"generation {g.Gen} failed and is past the bad budget"; }
                plan.Add(d);
            }
            else if (g.ReachedHealthy)
            {
                d.Class = "working";
                if (working < p.Working) { working++; d.Reason = $"generation {g.Gen} is known good — kept ({working}/{p.Working})"; }
                else { d.Delete = true; d.Reason = $"generation {g.Gen} is known good but past the working budget"; }
                plan.Add(d);
            }
            else
            {
                // Mid-flight — never removed by a prune.
                d.Class = "partial";
                d.Reason = $"generation {g.Gen} is still {g.Outcome} — left alone";
                plan.Add(d);
            }
        }

        return plan;
    }

    /// <summary>A human-readable account of the state — what the agent prints where an operator will
    /// actually look (startup log, offer log, the status file).</summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        if (_gens.Count == 0)
        {
            sb.Append("no install history on this machine");
            if (!Report.Sound) sb.Append("  [").Append(Report).Append(']');
            return sb.ToString();
        }
        sb.AppendLine("gen  commit   when              outcome        on disk  sealed  budget");
        foreach (var g in _gens)
        {
            sb.Append(g.Gen.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3)).Append("  ")
              .Append(Generation.Short(g.Commit).PadRight(8)).Append(g.LastUtc.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append("  ")
              .Append(g.EffectiveOutcome.PadRight(14)).Append((g.OnDisk ? "yes" : "no").PadRight(9))
              .Append((g.OnDisk ? (g.Sealed ? "yes" : "no") : "-").PadRight(8))
              .Append(g.IsRunning ? "running" : g.Budget).AppendLine();
        }
        var target = RollbackTarget(out var why);
        sb.Append("rollback target: ")
          .Append(target != null ? $"gen {target.Gen} ({Generation.Short(target.Commit)})" : "none — " + why);
        if (!Report.Sound) sb.Append("  ⚠ [").Append(Report).Append(']');
        return sb.ToString();
    }

    private static bool SameCommit(string a, string b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
