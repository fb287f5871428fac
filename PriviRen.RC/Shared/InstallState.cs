using System.Text;

namespace PriviRen.RC.Shared;

/// <summary>
/// What has been installed on this machine, generation by generation.
///
/// <para>This is the single place the service asks three questions: is a build allowed
/// to be installed, where do we go back to if the running one is bad, and which copies
/// can be deleted.</para>
///
/// <para>The history is append-only and the service is its only writer, so this reader
/// takes no lock. A record that cannot be read is simply not in the answer — see
/// <see cref="HistoryReport"/> for where the count of what was skipped goes.</para>
///
/// <para>Pure logic over <see cref="HistoryEntry"/> rows and a filesystem path, with no I/O of its own
/// beyond checking the version store. Everything here is testable on Linux.</para>
/// </summary>
internal sealed class InstallState
{
	public HistoryReport Report { get; private set; } = new HistoryReport();
	/// <summary>The commit of the build the binaries on disk are running now, or "" if unknown.</summary>
	public string RunningCommit { get; private set; } = "";

	readonly List<Generation> _gens = new();

	InstallState() {}

	/// <summary>Every generation, oldest first.</summary>
	public IReadOnlyList<Generation> Generations => _gens;

	/// <summary>The newest recorded generation of the running commit, or null when there is none.
	/// Prefer this over guessing from seal state or from what the broker is offering.</summary>
	public Generation Running { get; private set; }

	/// <summary>The generation number a first-time apply of some commit would be given.</summary>
	public int NextGen => _gens.Count == 0 ? 1 : _gens[_gens.Count - 1].Gen + 1;

	/// <summary>
	/// The generation number an apply of <paramref name="commit"/> should record as: if
	/// this commit has already got an unfinished attempt — the process was killed after
	/// it was given a number but before its outcome was published — that attempt is the
	/// one the new outcome completes, so the two are one line of the table.
	/// <para>This is what makes a retry visible: attempts at one build that never settled are
	/// records for one generation, not many generations.</para>
	/// The commit is the identity, not the broker's sequence number.
	/// </summary>
	public int GenForApply(string commit)
	{
		if(string.IsNullOrWhiteSpace(commit))
			return NextGen;
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!SameCommit(g.Commit, commit))
				continue;
			if(!g.ReachedHealthy && !g.Failed)
				return g.Gen; // interrupted: finish it
			break;            // settled — a fresh attempt is a new line
		}
		return NextGen;
	}

	/// <summary>True when the history holds no recorded generation.</summary>
	public bool IsEmpty => _gens.Count == 0;

	/// <summary>Build the state of this installation from its history entries. The entries are
	/// folded line by line in order, so "latest wins" is literal.</summary>
	/// <param name="versionStoreRoot">
	/// Where the build folders live. Pass it and <see cref="Generation.OnDisk"/> and
	/// <see cref="Generation.Sealed"/> are filled in; omit it and those stay false.
	/// "healthy" in the log does not mean the files are still present, and a half-deleted
	/// tree must not be offered for rollback.
	/// </param>
	public static InstallState Build(
		IReadOnlyList<HistoryEntry> entries,
		string versionStoreRoot,
		HistoryReport report = null)
	{
		InstallState state = new InstallState { Report = report ?? new HistoryReport() };
		if(entries == null || entries.Count == 0)
			return state;

		// Keyed by gen so a generation that was written twice (a crash between two
		// appends) is one line in the table, not two. The later write wins on outcome.
		Dictionary<int, Generation> byGen = new Dictionary<int, Generation>();
		string runningCommit = ""; // the last commit known to be running here
		foreach(HistoryEntry e in entries)
		{
			if(e == null || string.IsNullOrWhiteSpace(e.Ev))
				continue;

			if(e.Ev == HistoryEv.Pruned)
			{
				// A prune is a fact recorded against every row of that commit seen so
				// far, not a generation event of its own.
				foreach(Generation seen in byGen.Values)
					if(SameCommit(seen.Commit, e.Commit))
						seen.PruneRecorded = true;
				continue;
			}

			if(e.Ev == HistoryEv.Refused)
				continue; // never touched the install
			if(e.Gen <= 0)
				continue;

			Generation g;
			if(!byGen.TryGetValue(e.Gen, out g))
			{
				g = new Generation { Gen = e.Gen, FirstUtc = e.Utc };
				byGen[e.Gen] = g;
			}
			if(!string.IsNullOrEmpty(e.Commit)) g.Commit = e.Commit;
			if(!string.IsNullOrEmpty(e.Ver))    g.Ver = e.Ver;
			if(e.CSeq > 0)                       g.CSeq = e.CSeq;
			g.LastUtc = e.Utc;
			g.Outcome = e.Ev;

			switch(e.Ev)
			{
				case HistoryEv.Healthy:
					// Fact, not state — rollback correctness depends on this staying set.
					g.ReachedHealthy = true;
					// A later success settles an earlier failure of the same generation.
					g.HasFailed = false; g.FailPhase = ""; g.FailWhy = "";
					runningCommit = g.Commit;
					break;

				case HistoryEv.Applied:
					// The running build, but not yet proven.
					runningCommit = g.Commit;
					break;

				case HistoryEv.Failed:
					g.HasFailed = true;
					g.FailPhase = e.Phase ?? "";
					g.FailWhy = e.Why ?? "";
					break;

				case HistoryEv.RolledBack:
					// `to` is the commit the rollback restored; that is the build
					// now running.
					if(!string.IsNullOrEmpty(e.To))
						runningCommit = e.To;
					break;
			}
		}

		state._gens.AddRange(byGen.Values);
		state._gens.Sort((a, b) => a.Gen.CompareTo(b.Gen));

		// ---- did the bits survive -------------------------------------
		if(!string.IsNullOrWhiteSpace(versionStoreRoot))
		{
			// Probe each commit once and let every generation of it share the answer.
			Dictionary<string, (bool onDisk, bool sealed_)> probed =
				new Dictionary<string, (bool, bool)>(StringComparer.OrdinalIgnoreCase);
			foreach(Generation g in state._gens)
				if(g.Commit.Length > 0)
				{
					(bool onDisk, bool sealed_) p;
					if(!probed.TryGetValue(g.Commit, out p))
					{
						p = Probe(versionStoreRoot, g.Commit);
						probed[g.Commit] = p;
					}
					g.OnDisk = p.onDisk;
					g.Sealed = p.sealed_;
				}
		}

		state.RunningCommit = runningCommit;
		if(runningCommit.Length > 0)
			for(int i = state._gens.Count - 1; i >= 0; i--)
				if(SameCommit(state._gens[i].Commit, runningCommit))
				{
					state._gens[i].IsRunning = true; // newest recorded copy of it
					state.Running = state._gens[i];
					break;
				}

		return state;
	}

	/// <summary>Build the state of this installation from its history log. A missing history
	/// yields an empty state; a read problem is carried in <see cref="Report"/>.</summary>
	public static InstallState Load(InstallHistory history)
	{
		if(history == null)
			return new InstallState();
		HistoryReport report;
		IReadOnlyList<HistoryEntry> entries = history.Read(out report);
		return Build(entries, history.Root, report);
	}

	static (bool, bool) Probe(string root, string commit)
	{
		try
		{
			string p = Path.Combine(root, commit);
			if(!Directory.Exists(p))
				return (false, false);
			return (true, VersionStore.IsSealed(p));
		}
		catch
		{
			return (false, false); // an unreadable directory is not a usable copy
		}
	}

	/// <summary>Whether <paramref name="commit"/> is the build the history names as running.</summary>
	public bool IsRunning(string commit)
		=> !string.IsNullOrWhiteSpace(commit) && SameCommit(RunningCommit, commit);

	/// <summary>
	/// Whether the build the service is running should get a row of its own, and
	/// why if it should not: only when the history does not yet name the running build
	/// and its newest row is not still in flight. Without the second half, a row gets
	/// appended on every restart of the service. It also keeps an apply still in flight
	/// from being mistaken for a running build that the history forgot to record.
	///
	/// Pure so the ordering can be pinned by a test; the service does the appending.
	/// </summary>
	public bool NeedsRunningRecord(string installedCommit, out string why)
	{
		why = "";
		if(string.IsNullOrWhiteSpace(installedCommit))
		{
			why = "the installed build cannot be identified";
			return false;
		}
		if(_gens.Count == 0)
		{
			why = "this machine has no history yet — seeding covers that";
			return false;
		}
		if(IsRunning(installedCommit))
		{
			why = "the history already names this build as the running one";
			return false;
		}
		Generation last = _gens[_gens.Count - 1];
		if(!last.ReachedHealthy && !last.Failed)
		{
			why = $"generation {last.Gen} is still in flight ({last.EffectiveOutcome})";
			return false;
		}
		return true;
	}

	/// <summary>
	/// Whether a named commit can actually be put back: it is recorded, still on disk,
	/// and sealed. Anything less would "roll back" onto a half-copied tree.
	/// </summary>
	public bool HasUsableCopy(string commit)
	{
		if(string.IsNullOrWhiteSpace(commit))
			return false;
		foreach(Generation g in _gens)
			if(SameCommit(g.Commit, commit) && g.OnDisk && g.Sealed)
				return true;
		return false;
	}

	/// <summary>
	/// The newest recorded generation, other than the running one, that reached healthy
	/// and is still on disk in full — the one a rollback should go to — or null, with the
	/// reason, if there is no such generation.
	/// <para>A machine that has only ever run unhealthy builds has no rollback target at all,
	/// which is the honest answer and the reason an unverified image must never be reported as good.
	/// "No rollback target" can mean the copies are gone or unsealed, or that the machine has
	/// simply never been healthy; <paramref name="why"/> says which.</para>
	/// </summary>
	public Generation RollbackTarget(out string why)
	{
		why = "";
		if(_gens.Count == 0)
		{
			why = "this machine has no install history";
			return null;
		}
		// Counted on the way down so that when the sweep comes up empty the "why" can
		// say something specific — "nothing survived" and "nothing ever worked" are
		// different problems.
		int healthy = 0, gone = 0, damaged = 0;
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!IsRunning(g.Commit) && g.ReachedHealthy)
			{
				if(g.OnDisk && g.Sealed)
					return g;
				healthy++;
				if(!g.OnDisk) gone++; else damaged++;
			}
		}
		if(healthy == 0)
		{
			Generation run = Running;
			why = run != null && run.ReachedHealthy
				? "the build now running is the only one this machine has ever seen work — there is nothing older to fall back to"
				: "no generation here has ever reached healthy — nothing on this machine is known to work";
		}
		else
			why = $"{healthy} earlier generation(s) were healthy, but {gone} are no longer on disk and {damaged} are unsealed";
		return null;
	}

	/// <summary>Convenience overload for the common call that does not want the reason.</summary>
	public Generation RollbackTarget()
	{
		string ignored;
		return RollbackTarget(out ignored);
	}

	/// <summary>
	/// Whether this build may be installed at all: refused only when the newest settled
	/// attempt of this commit failed in a quarantining phase and the offer is not a
	/// strictly newer publish of it.
	/// <para>An unseen commit, one that has reached healthy, and one that failed at a transient
	/// stage may all be installed.</para>
	/// </summary>
	public bool MayInstall(string commit, long offeredCSeq, out string refusal)
	{
		refusal = "";
		if(string.IsNullOrWhiteSpace(commit))
		{
			refusal = "no commit was named";
			return false;
		}
		// The newest settled attempt of this exact commit is the one that counts: an
		// older failure that was later settled by a healthy publish of the same commit
		// is history.
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!SameCommit(g.Commit, commit))
				continue;
			if(g.ReachedHealthy)
				return true;
			if(!g.Failed)
				continue; // still in flight — look at the attempt before it
			if(!IsQuarantining(g.FailPhase))
				return true; // retriable failure; the normal path applies
			// Quarantined by phase. But where the commit has been offered again under a
			// strictly newer sequence, the record has to yield. Requires both sequences:
			// an offer without one cannot prove it is newer, and fails safe. Keyed on the
			// GENERATION's own number, never on the last offer seen, so the same stale offer
			// presented again is still refused.
			if(offeredCSeq > 0 && g.CSeq > 0 && offeredCSeq > g.CSeq)
				return true;
			refusal = $"generation {g.Gen} of {Generation.Short(commit)} failed at {(g.FailPhase.Length > 0 ? g.FailPhase : "an unrecorded stage")}"
			          + (g.FailWhy.Length > 0 ? " (" + g.FailWhy + ")" : "")
			          + " — it is not retried until it is published again";
			return false;
		}
		return true;
	}

	public bool MayInstall(string commit, long offeredCSeq) { string w; return MayInstall(commit, offeredCSeq, out w); }

	// The phases that mean "this release was rejected after it was applied": they describe
	// the image failing to run ON this machine rather than a transfer or install step that
	// may simply need another attempt. Every other phase (download and the checks before
	// it, among others) is never a reason to refuse.
	static bool IsQuarantining(string phase)
		=> phase == HistoryPhase.Apply || phase == HistoryPhase.Watch || phase == HistoryPhase.Verify;

	/// <summary>
	/// The failed generation of <paramref name="commit"/> whose failure quarantines it — its
	/// newest settled generation failed at a stage that says the image does not run here, and
	/// it has not been proven healthy — or null if there isn't one and the build is free to run.
	/// </summary>
	public Generation QuarantiningGeneration(string commit)
	{
		if(string.IsNullOrWhiteSpace(commit))
			return null;
		// Newest first: a generation that later reached healthy makes the failures
		// before it history.
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!SameCommit(g.Commit, commit))
				continue;
			if(g.ReachedHealthy)
				return null;
			if(!g.Failed)
				continue; // still in flight — look at the attempt before it
			return IsQuarantining(g.FailPhase) ? g : null;
		}
		return null;
	}

	/// <summary>
	/// How many of the latest attempts of this commit ended in failure, counted
	/// back from the newest until one that did not fail. A generation that reached healthy
	/// answers 0. A commit this machine has never seen answers 0.
	/// </summary>
	public int ConsecutiveFailures(string commit)
	{
		if(string.IsNullOrWhiteSpace(commit))
			return 0;
		int count = 0;
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!SameCommit(g.Commit, commit))
				continue;
			if(g.ReachedHealthy || !g.Failed)
				break;
			count++;
		}
		return count;
	}

	/// <summary>
	/// Whether a commit whose last <paramref name="cap"/> or more attempts all failed at
	/// download should rest before it is downloaded again: true until
	/// <paramref name="window"/> has passed since the newest of those attempts, and says how
	/// long is left, so the caller can report it as resting rather than as retrying.
	/// <para>Measured off the recorded failure times, not a sleep, so a restart is never a way
	/// around the cap.</para>
	/// </summary>
	public bool RestingAfterDownloadFailures(string commit, DateTime utcNow, int cap, TimeSpan window, out string why)
	{
		why = "";
		if(cap <= 0 || window <= TimeSpan.Zero)
			return false;
		int run = ConsecutiveDownloadFailures(commit);
		if(run < cap)
			return false;
		// The last attempt, not the first — the window is about how long since we
		// last tried, which is what decides whether trying again is a loop.
		DateTime last = DateTime.MinValue;
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!SameCommit(g.Commit, commit))
				continue;
			if(!g.Failed || g.FailPhase != HistoryPhase.Download)
				break;
			last = g.LastUtc;
			break;
		}
		if(last == DateTime.MinValue)
			return false;
		DateTime until = last + window;
		if(utcNow >= until)
			return false;
		TimeSpan left = until - utcNow;
		why = $"the last {run} attempts to download {Generation.Short(commit)} all failed — "
			+ $"waiting another {(left.TotalMinutes < 90d ? $"{(int)left.TotalMinutes} min" : $"{left.TotalHours:0.#} h")} "
			+ "before pulling it again";
		return true;
	}

	/// <summary>
	/// How many of the latest attempts of this commit failed at the download phase,
	/// counted back from the newest until one that did not. Unlike every other failure stage
	/// this one says nothing about the machine's machinery: the apply never started.
	/// </summary>
	public int ConsecutiveDownloadFailures(string commit)
	{
		if(string.IsNullOrWhiteSpace(commit))
			return 0;
		int count = 0;
		for(int i = _gens.Count - 1; i >= 0; i--)
		{
			Generation g = _gens[i];
			if(!SameCommit(g.Commit, commit))
				continue;
			if(!g.Failed || g.FailPhase != HistoryPhase.Download)
				break;
			count++;
		}
		return count;
	}

	/// <summary>
	/// Decide, for each build currently on disk, whether it may be deleted.
	///
	/// <para>This selects by what a build is worth rather than by date. Never deleted:
	/// the running build, the rollback target, and anything still in flight. Working,
	/// bad and orphan copies are each kept up to their own budget.</para>
	///
	/// <para>Pure — a function of (history, on-disk listing, what the caller is protecting) — so
	/// the guarantee is one that can be demonstrated by tests, on Linux and not only on a machine.</para>
	/// </summary>
	/// <param name="onDiskNewestFirst">
	/// Every build folder in the versions store, newest first. The order is load-bearing:
	/// the budgets keep the first ones met walking this list.
	/// </param>
	/// <param name="protectCommit">The build the watcher is watching right now; never deleted.</param>
	public IReadOnlyList<PruneDecision> PlanPrune(
		IEnumerable<string> onDiskNewestFirst,
		string protectCommit,
		RetentionPolicy policy = null)
	{
		RetentionPolicy budget = policy ?? RetentionPolicy.Default;
		List<PruneDecision> decisions = new List<PruneDecision>();
		if(onDiskNewestFirst == null)
			return decisions;

		// The target first, because it is kept whatever the budgets say.
		Generation target = RollbackTarget();
		string targetCommit = target?.Commit ?? "";

		// Every commit the log knows is indexed once, under its newest generation.
		Dictionary<string, Generation> recorded = new Dictionary<string, Generation>(StringComparer.OrdinalIgnoreCase);
		foreach(Generation g in _gens)
			if(g.Commit.Length > 0)
				recorded[g.Commit] = g;

		int working = 0, bad = 0, orphan = 0;

		foreach(string dir in onDiskNewestFirst)
		{
			string commit = (dir ?? "").Trim();
			if(commit.Length == 0)
				continue;
			PruneDecision d = new PruneDecision { Commit = commit };

			// ---- protected, absolutely -------------------------------
			if(SameCommit(commit, protectCommit) || SameCommit(commit, RunningCommit))
			{
				// Deliberately does not spend the budget — a running copy is never
				// the first thing a prune reaches for.
				d.Class = "running"; d.Reason = "it is the build now running";
				decisions.Add(d); continue;
			}
			// Checked BEFORE the history lookup on purpose: what this machine can fall
			// back to must not be removed for any reason a prune would name.
			if(targetCommit.Length > 0 && SameCommit(commit, targetCommit))
			{
				d.Class = "working"; working++;
				d.Reason = $"it is the rollback target (generation {target.Gen})";
				decisions.Add(d); continue;
			}

			Generation g;
			if(!recorded.TryGetValue(commit, out g))
			{
				// An orphan can never be restored automatically, so it is kept only
				// up to its own budget.
				d.Class = "orphan";
				if(orphan < budget.Orphan)
				{
					orphan++;
					d.Reason = $"unknown to the history, kept ({orphan}/{budget.Orphan}) for hands-on recovery";
				}
				else { d.Delete = true; d.Reason = "unknown to the history and past the orphan budget — it can never be restored automatically"; }
				decisions.Add(d); continue;
			}

			// ---- quarantined: evidence, kept a bounded number --------
			if(g.Failed)
			{
				d.Class = "bad";
				if(bad < budget.Bad)
				{
					bad++;
					d.Reason = $"generation {g.Gen} failed at {(g.FailPhase.Length > 0 ? g.FailPhase : "an unrecorded stage")} — " +
					           $"kept ({bad}/{budget.Bad}) as evidence";
				}
				else
				{
					d.Delete = true; d.Reason = $"generation {g.Gen} failed and is past the bad budget";
				}
				decisions.Add(d); continue;
			}

			// ---- proven good ------------------------------------------
			if(g.ReachedHealthy)
			{
				d.Class = "working";
				if(working < budget.Working)
				{
					working++;
					d.Reason = $"generation {g.Gen} is known good — kept ({working}/{budget.Working})";
				}
				else { d.Delete = true; d.Reason = $"generation {g.Gen} is known good but past the working budget"; }
				decisions.Add(d); continue;
			}

			// ---- everything else: still in flight, never removed by a prune
			d.Class = "partial";
			d.Reason = $"generation {g.Gen} is still {g.Outcome} — left alone";
			decisions.Add(d);
		}

		return decisions;
	}

	/// <summary>A complete, human-readable account — for where an operator will actually look:
	/// the startup log, the offer log, the status file and `DDUpdate.exe service state`.</summary>
	public string Describe()
	{
		StringBuilder sb = new StringBuilder();
		if(_gens.Count == 0)
		{
			sb.Append("no install history on this machine");
			if(!Report.Sound)
				sb.Append("  [").Append(Report).Append(']');
			return sb.ToString();
		}
		sb.AppendLine("gen  commit   when              outcome        on disk  sealed  budget");
		foreach(Generation g in _gens)
		{
			sb.Append(g.Gen.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3)).Append("  ")
			  .Append(Generation.Short(g.Commit).PadRight(8)).Append(g.LastUtc.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append("  ")
			  .Append(g.EffectiveOutcome.PadRight(14))
			  .Append((g.OnDisk ? "yes" : "no").PadRight(9))
			  .Append((g.OnDisk ? (g.Sealed ? "yes" : "no") : "-").PadRight(8))
			  .Append(g.IsRunning ? "running" : g.Budget).AppendLine();
		}
		string why;
		Generation target = RollbackTarget(out why);
		sb.Append("rollback target: ").Append(target != null ? $"gen {target.Gen} ({Generation.Short(target.Commit)})" : "none — " + why);
		if(!Report.Sound)
			sb.Append("  ⚠ [").Append(Report).Append(']');
		return sb.ToString();
	}

	static bool SameCommit(string a, string b)
		=> !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
		   && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One build the installer has actually made, as the history remembers it: the records made
/// under one generation number. This is the row the history file gathers, so a machine can
/// always be asked "what is the last build that came up healthy, and do you still have its files".
/// </summary>
internal sealed class Generation
{
	// Filled in by InstallState.Build from every history line of this generation.
	public int Gen;
	public string Commit = "";
	public string Ver = "";
	public DateTime FirstUtc;
	public DateTime LastUtc;

	/// <summary>The commit sequence this generation was offered under; a strictly newer offer lifts its quarantine.
	/// Re-offer detection keys on this generation's OWN number — never the offered one.</summary>
	public long CSeq;

	/// <summary>True once a <c>healthy</c> line was recorded for this generation.
	/// This is the ONLY thing that makes a generation rollback material.</summary>
	public bool ReachedHealthy;

	/// <summary>True once a line recorded this generation failing; cleared by a later <c>healthy</c> line.</summary>
	public bool HasFailed;

	/// <summary>True once a <c>pruned</c> line recorded this commit going. History is
	/// append-only and must never be rewritten, so the prune is folded back here.</summary>
	public bool PruneRecorded;

	/// <summary>The outcome of the most recent record applied. Kept for display; NEVER the question
	/// being asked — see <see cref="ReachedHealthy"/>.</summary>
	public string Outcome = "";
	public string FailPhase = "";
	public string FailWhy = "";

	// Filled in by InstallState.Build when given the versions store — measured at startup
	// rather than guessed: whether the build folder is still there.
	public bool OnDisk;

	// Whether the build folder on disk is sealed, i.e. known to have arrived whole.
	public bool Sealed;

	/// <summary>Currently serving. There is at most one; it is the newest generation carrying the
	/// commit the history names as running.</summary>
	public bool IsRunning;

	/// <summary>True when the generation failed and never reached healthy.</summary>
	public bool Failed => HasFailed && !ReachedHealthy;

	/// <summary>
	/// The outcome as it stands now, folding failure back in — a generation that is named
	/// "applied" but has a failure recorded against it did not simply apply.
	/// </summary>
	public string EffectiveOutcome
		=> Failed ? "failed" + (FailPhase.Length > 0 ? ":" + FailPhase : "")
		   : ReachedHealthy ? "healthy" : Outcome;

	/// <summary>The retention class of this copy, named the way the log reports it — the same words
	/// the prune log uses, so a person cross-reading the history and the log is not translating.</summary>
	public string Budget
	{
		get
		{
			if(!OnDisk) return HistoryBudget.Gone;
			if(Failed)  return HistoryBudget.Bad;
			if(ReachedHealthy && Sealed) return HistoryBudget.Working;
			return HistoryBudget.Partial;
		}
	}

	/// <summary>True when this is a proven good build that is still intact on disk.</summary>
	public bool IsRollbackMaterial => ReachedHealthy && OnDisk && Sealed;

	public override string ToString()
		=> $"gen {Gen} {Short(Commit)} {EffectiveOutcome}" + (IsRunning ? " (running)" : "");

	internal static string Short(string c)
		=> string.IsNullOrEmpty(c) ? "-" : (c.Length > 7 ? c.Substring(0, 7) : c);
}
