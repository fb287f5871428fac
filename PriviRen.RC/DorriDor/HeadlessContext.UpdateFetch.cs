/*
 * Keeps the install history used for rollback and fetches update files from the broker, with much
 * of the class's shared static state declared at the end. History opens the history file under a
 * real install root and seeds it from the installed version bundle. SeedInstallHistoryAtStartup
 * loads that state, reconciles it with the running build, and logs the rollback target.
 * FetchFileAsync asks an update lane for one file, and ReceiveFileAsync streams it into a ".part"
 * file, hashing as it goes, before moving it into place. TryFillFromLocalCopy and FileMatches let
 * a file already on disk stand in for a download. ReportUpdateFailureAsync reports failures to the
 * broker and sends logs at most once per commit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PriviRen.RC;
using PriviRen.RC.Config;
using PriviRen.RC.Shared;
using PriviRen.RC.Transfer;
using PriviRen.RC.Transport;
using PriviRen.RC.Wire;
using Encode = DorriDor.Encode;

namespace DorriDor;

internal partial class HeadlessContext : ApplicationContext
{
    /// <summary>
    ///   The install history, seeded from what this machine is already running.
    /// </summary>
    /// <remarks>
    ///   Only for a REAL installation — one whose files live under the RC
    ///   install root.
    /// </remarks>
    private static InstallHistory? History()
    {
        // Any exception is logged and turns into null, so callers see an unreadable history the
        // same way as a machine without a real install.
        try
        {
            string root = RcInstallRoot();
            // If the root is empty or is not a real install, no history file is ever created.
            if (string.IsNullOrEmpty(root) || !LooksLikeRealInstall(root)) return null;
            var h = new InstallHistory(Path.Combine(root, "history.jsonl"), Log);
            ModuleVersions mv = VersionCompare.ParseBundle(DDMMSConnection.InstalledVersionBundle());
            // The commit shared by the installed modules is preferred. When it is empty, the last
            // commit saved in the update state is used instead.
            string commit = mv.CommonCommit.Length > 0 ? mv.CommonCommit : LoadUpdateState().LastCommit;
            // Seeding needs a known commit. The history object is returned whether or not seeding
            // happened; a true result only adds a log line.
            if (!string.IsNullOrEmpty(commit) && h.EnsureSeeded(commit, mv.OldestText, "ZalbeLix"))
                Log("[UPD] install history seeded from the build already on this machine.");
            return h;
        }
        catch (Exception e) { Log($"[UPD] install history unavailable ({e.GetType().Name}: {e.Message}) — carrying on."); return null; }
    }

    /// <summary>
    ///   At startup: make sure this machine says, truthfully, what it would be
    ///   rolled back TO — and log where that stands.
    /// </summary>
    internal static void SeedInstallHistoryAtStartup()
    {
        try
        {
            InstallHistory? h = History();
            // A null here means there is no real install or the history could not be opened, so
            // there is nothing to report.
            if (h == null) return;
            InstallState st = InstallState.Load(h);
            // The history can still be empty after History ran, for example when no commit was
            // known to seed it.
            if (st.IsEmpty)
            {
                Log("[UPD] install history is empty and could not be seeded — this machine cannot yet say what it would roll back to.");
                return;
            }
            // Reconciling comes first so that the rollback target below is worked out against the
            // build actually running.
            st = ReconcileRunningBuild(h, st);
            // When there is no target, why explains it, and the log line shows that text after
            // "none — ".
            Generation? target = st.RollbackTarget(out string why);
            Log($"[UPD] install history: {st.Generations.Count} generation(s), running {(st.Running != null ? Generation.Short(st.Running.Commit) : "an unidentified build")}. " +
                $"Rollback target: {(target != null ? $"generation {target.Gen} ({Generation.Short(target.Commit)})" : "none — " + why)}.");
            // An unsound history only adds a warning; the counts and target above are still
            // logged.
            if (!st.Report.Sound)
                Log($"[UPD] ⚠ the install history is not sound ({st.Report}) — lines were lost or written twice.");
        }
        catch (Exception e) { Log($"[UPD] could not open the install history at startup ({e.GetType().Name}: {e.Message})."); }
    }

    /// <summary>
    ///   Record this machine as running the build it is actually running, when
    ///   the history says otherwise. Returns the state to report from: the same
    ///   state when there is nothing to fix, the new one when there was.
    /// </summary>
    /// <remarks>
    ///   It never reinstalls — it only records. An unresolved apply is left to
    ///   DDUpdate.
    /// </remarks>
    private static InstallState ReconcileRunningBuild(InstallHistory h, InstallState st)
    {
        // Any exception hands back the caller's state unchanged, so startup reporting goes on from
        // the old view.
        try
        {
            ModuleVersions mv = VersionCompare.ParseBundle(DDMMSConnection.InstalledVersionBundle());
            string running = mv.CommonCommit;
            // When no record is needed, a mismatch is only logged, and only if the running commit
            // is known and differs from the one the history names.
            if (!st.NeedsRunningRecord(running, out string why))
            {
                if (running.Length > 0 && !st.IsRunning(running))
                    Log($"[UPD] the running build {Generation.Short(running)} is not the one the " +
                        $"history names, but it is not being recorded: {why}.");
                return st;
            }
            // Any apply lock owner other than None stops the recording, and the state is returned
            // untouched.
            ApplyOwner owner = ApplyLock.Read(h.Root, out string ownerDetail);
            if (owner != ApplyOwner.None)
            {
                Log($"[UPD] the running build {Generation.Short(running)} is not the one the history " +
                    $"names, but an apply is unresolved ({owner}: {ownerDetail}) — leaving it to DDUpdate.");
                return st;
            }
            // The label for the previously named build is captured before recording, because the
            // log messages below need the old name.
            string named = st.RunningCommit.Length > 0 ? Generation.Short(st.RunningCommit) : "an unidentified build";
            // The new generation number comes from the current state. If NextGen is 5, the running
            // build is recorded as generation 5.
            int gen = st.NextGen;
            if (!h.RecordExistingInstall(running, mv.OldestText, "ZalbeLix", gen))
            {
                Log($"[UPD] could not record the running build {Generation.Short(running)} — the history still names {named}.");
                return st;
            }
            Log($"[UPD] the history named {named} as running but this machine is on {Generation.Short(running)} — recorded as generation {gen}. " +
                "A build arrived without an update (an installer run, or a copy by hand).");
            // The state is reloaded so the caller sees the generation just recorded. Every earlier
            // exit returns the old st instead.
            return InstallState.Load(h);
        }
        catch (Exception e) { Log($"[UPD] could not reconcile the running build ({e.GetType().Name}: {e.Message}) — carrying on."); return st; }
    }

    internal static readonly System.TimeSpan DownloadRestWindow = System.TimeSpan.FromHours(6);

    /// <summary>
    /// Does nothing when there is no history. Append failures are only logged, so writing a history
    /// line can never end the update flow. Every entry is stamped By "ZalbeLix".
    /// </summary>
    private static void Note(InstallHistory? h, string ev, int gen, string commit,
                             string? version = null, string? phase = null, string? why = null,
                             long cseq = 0, long bytes = 0, int files = 0)
    {
        if (h == null) return;
        try { h.Append(new HistoryEntry { Ev = ev, Gen = gen, Commit = commit, Ver = version,
                                          By = "ZalbeLix", Phase = phase, Why = why,
                                          CSeq = cseq, Bytes = bytes, Files = files }); }
        catch (Exception e) { Log($"[UPD] could not record '{ev}' in the install history: {e.Message}"); }
    }

    /// <summary>Fetch one file on the given lane, with its own hash check.</summary>
    /// <returns>true if the file landed at <paramref name="dest"/>; false otherwise.</returns>
    /// <remarks>
    ///   <paramref name="path"/> is the release-relative path (or "" for the
    ///   common module). A lane that has been asked before and comes back empty
    ///   is tried once more.
    /// </remarks>
    private static async Task<bool> FetchFileAsync(
        UpdateLane lane, string release, string path, string dest, string expectedSha, CancellationToken ct)
    {
        // The label used in log messages. An empty path is the common module, shown as its DLL
        // name.
        string what = path.Length == 0 ? "RcRelease.dll" : path;
        // At most two attempts. The second runs only after an empty reply on a lane that had been
        // reused; every other outcome returns from inside the loop.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            // Whether THIS lane had already been asked for something before it
            // came back empty. Judged before the request.
            bool wasReused = lane.CanAskAgain;
            // A null reply means the connection closed without answering.
            BrokerMessage? rep = await lane.RequestAsync(path, ct).ConfigureAwait(false);
            if (rep == null)
            {
                // Trace: on attempt 1 with a reused lane, a null reply loops to attempt 2. A null
                // on attempt 2, or on a fresh lane, returns false.
                if (wasReused && attempt == 1) Log($"[UPD] the kept-open update connection went away before '{what}' — re-dialling once.");
                else { Log($"[UPD] the broker closed the connection without answering for '{what}'."); return false; }
            }
            else
            {
                // Any header other than the data header is a refusal. The lane is dropped so that
                // a later request dials again, and BAD_ROLE gets its own message.
                if (rep.Header != "DDMMS-UPDATE-DATA/1")
                {
                    string why = rep.Get("REASON") ?? rep.Header;
                    lane.Drop();
                    Log(string.Equals(why, "BAD_ROLE", StringComparison.OrdinalIgnoreCase)
                        ? "[UPD] this broker does not serve updates yet (ROLE:UPDATE unknown) — ignoring the offer."
                        : $"[UPD] the broker refused '{what}': {why}");
                    return false;
                }
                // A failed receive also drops the lane, whatever the cause, so the next request
                // does not read from a stream left part-way through this file.
                if (!await ReceiveFileAsync(lane, rep, what, dest, expectedSha, ct).ConfigureAwait(false))
                {
                    lane.Drop(); return false;
                }
                return true;
            }
        }
        return false;
    }

    private static async Task<bool> ReceiveFileAsync(
        UpdateLane lane, BrokerMessage rep, string what, string dest, string expectedSha, CancellationToken ct)
    {
        // The data is written to a sibling ".part" file so dest never holds a partial download.
        // The finally block removes it after a failure, and after success it has already been
        // moved away.
        string part = dest + ".part";
        try
        {
            // Clears a ".part" file left over from an earlier run before writing a new one.
            TryDelete(part);
            // The broker's SIZE property is an ASCII base-10 length.
            // None keeps the strict digits-only form.
            if (!long.TryParse(rep.Get("SIZE"), System.Globalization.NumberStyles.None,
                           System.Globalization.CultureInfo.InvariantCulture, out long size) || size < 0)
            { Log($"[UPD] the broker gave no usable SIZE for '{what}'."); return false; }
            // The size is checked against MaxUpdateFileBytes before any file is opened, so an
            // oversized claim never allocates disk space.
            if (size > MaxUpdateFileBytes)
            {
                Log($"[UPD] refusing '{what}': {size} bytes is larger than any file we ship.");
                return false;
            }
            // FileShare.None keeps other readers away from the partial file while it is being
            // written.
            using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            using (var sha = SHA256.Create())
            {
                byte[] buf = new byte[65536];
                // left counts down the promised bytes. For 150000 bytes, reads of at most 65536
                // give 65536, 65536 and 18928; a read may return fewer bytes, and the loop copes
                // with that.
                long left = size;
                while (left > 0)
                {
                    int want = (int)Math.Min(buf.Length, left);
                    // A return of 0 means the stream ended before the promised size arrived.
                    int n = await lane.Stream!.ReadAsync(buf.AsMemory(0, want), ct).ConfigureAwait(false);
                    if (n <= 0)
                    {
                        Log($"[UPD] '{what}' stopped {left} bytes short of the {size} the broker promised.");
                        return false;
                    }
                    // The same bytes are hashed and written, so the hash covers exactly what lands
                    // on disk.
                    sha.TransformBlock(buf, 0, n, null, 0);
                    await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    left -= n;
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                await fs.FlushAsync(ct).ConfigureAwait(false);
                // The hex string is lowercase and the comparison ignores case, so a manifest hash
                // in either case matches.
                string got = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
                // An empty expectedSha means no hash comparison is made.
                if (expectedSha.Length > 0 && !string.Equals(got, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    Log($"[UPD] '{what}' arrived CORRUPT or SUBSTITUTED — its hash does not match the signed manifest. Discarding it.");
                    return false;
                }
            }
            // File.Move without overwrite throws if dest already exists, so any earlier file is
            // deleted first.
            TryDelete(dest);
            File.Move(part, dest);
            // MORE=1 from the broker marks the lane as reusable. FetchFileAsync reads this flag as
            // wasReused on the next request.
            lane.CanAskAgain = (rep.Get("MORE") ?? "") == "1";
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { Log($"[UPD] fetching '{what}' failed: {e.GetType().Name}: {e.Message}"); return false; }
        finally { TryDelete(part); }
    }

    /// <summary>
    /// Fills dest from a file already on this machine when one matches the manifest entry. source
    /// receives a human-readable origin for logging, and any error ends the search as false.
    /// </summary>
    private static bool TryFillFromLocalCopy(string dest, ReleaseManifestFile f, out string source)
    {
        source = "";
        try
        {
            string? root = RcInstallRoot();
            if (root == null) return false;
            // A null from SafeRelative stops the local search before any path is built from the
            // manifest path.
            string? rel = ReleaseCapsule.SafeRelative(f.Path);
            if (rel == null) return false;
            foreach (string c in LocalCandidates(root, rel))
            {
                // The size and hash are checked before copying, so a candidate with the wrong
                // content is never copied.
                if (!FileMatches(c, f.Size, f.Sha256)) continue;
                try { File.Copy(c, dest, overwrite: true); }
                catch (Exception e) { Log($"[UPD] could not copy '{c}' locally ({e.GetType().Name}) — downloading it instead."); continue; }
                // The copy is checked again. On a mismatch dest is deleted and the next candidate
                // is tried.
                if (FileMatches(dest, f.Size, f.Sha256))
                {
                    // from is the name of the candidate's immediate parent folder; for a nested
                    // relative path that is the deepest folder, not the commit directory.
                    string? from = Path.GetFileName(Path.GetDirectoryName(c) ?? "");
                    source = from is { Length: > 0 } ? ("the build already in " + from + "\\") : "a build already on this machine";
                    return true;
                }
                TryDelete(dest);
            }
        }
        catch { }
        // Reached when every candidate failed or an exception was swallowed.
        return false;
    }

    /// <summary>Where a local copy of <paramref name="relPath"/> might already be.</summary>
    /// <remarks>
    ///   The build already on this machine first, then every directory named
    ///   like a commit token. Every candidate is still checked against the
    ///   manifest's own size and hash before it is used.
    /// </remarks>
    private static IEnumerable<string> LocalCandidates(string root, string relPath)
    {
        // The current install's own copy is always offered first.
        yield return Path.Combine(root, relPath);
        string[] dirs;
        // If the root cannot be listed, the sequence ends after that first candidate.
        try { dirs = Directory.GetDirectories(root); }
        catch { yield break; }
        foreach (string d in dirs)
        {
            // Only subdirectories whose names pass IsCommitToken are searched.
            if (!TransferProtocol.IsCommitToken(Path.GetFileName(d))) continue;
            yield return Path.Combine(d, relPath);
        }
    }

    /// <summary>Report a failed update to the broker — and, where it is warranted, gather the logs.</summary>
    private static async Task ReportUpdateFailureAsync(
        InstallHistory? hist, string commit, string phase, string reason)
    {
        // A failed report is swallowed, and log collection below is still attempted.
        try { await DDMMSConnection.SendUpdateFailedAsync(commit, phase, reason, CancellationToken.None).ConfigureAwait(false); }
        catch { /* best effort — losing the report must not lose the update handling */ }

        try { await MaybeUploadFailureLogsAsync(hist, commit, phase, reason).ConfigureAwait(false); }
        catch (Exception e) { Log($"[UPD] could not collect logs for the failed update: {e.GetType().Name}: {e.Message}"); }
    }

    private static async Task MaybeUploadFailureLogsAsync(
        InstallHistory? hist, string commit, string phase, string reason)
    {
        // Logs are only sent when there is a history to count failures in and the commit passes
        // IsCommit.
        if (hist == null || !ReleaseCapsule.IsCommit(commit)) return;

        // A deferred update never triggers a log upload.
        if (string.Equals(phase, "deferred", StringComparison.OrdinalIgnoreCase)) return;

        // Failures in verify, apply or watch send logs at once; other phases need three
        // consecutive failures. For example, a download failing twice sends nothing, and the third
        // failure sends logs.
        bool inGrave = phase == "verify" || phase == "apply" || phase == "watch";
        int failures = InstallState.Load(hist).ConsecutiveFailures(commit);
        if (!inGrave && failures < 3) return;

        // Only the last commit that had logs sent is remembered. A repeat for that commit is
        // skipped, but a different commit in between allows sending again.
        var sent = PriviRen.RC.Config.HardenedConfig.TryLoad<UpdateLogSendRecord>(UpdateLogSendFile, Log, null, true);
        if (sent != null &&
            string.Equals(sent.LastCommit, commit, StringComparison.OrdinalIgnoreCase))
        {
            Log($"[UPD] {commit[..7]} has failed again ({phase}) — logs for it were already sent " +
                $"on {sent.LastUtc:yyyy-MM-dd HH:mm}Z, not sending them twice.");
            return;
        }

        // Record before sending: if the upload stalls, the next boot must not
        // immediately send the same report again.
        PriviRen.RC.Config.HardenedConfig.Save(UpdateLogSendFile, new UpdateLogSendRecord(commit, phase, DateTime.UtcNow), Log);

        var cfg = DDMMSConfig.Current;
        // Math.Max(failures, 1) makes the report show at least one failure even when the count
        // read from the history is 0.
        string detail =
            $"AUTOMATIC — this computer could not install PriviRen RC update {commit[..7]}.\n" +
            $"Phase: {phase}\n" +
            $"Reason: {reason}\n" +
            $"Consecutive failures of this build on this machine: {Math.Max(failures, 1)}\n" +
            (inGrave
                ? "The build was installed here and did not run; the machine rolled itself back."
                : "The download did not complete.");
        Log($"[UPD] sending this machine's logs because {commit[..7]} failed at {phase} " +
            $"({Math.Max(failures, 1)} failure(s)). Nobody pressed anything — this is automatic.");
        // Uploads over the broker host and port from the current config, tagged with this
        // machine's serial, the commit and the phase.
        var result = await LogUpload.UploadAsync(
            "DDC", cfg.DDMMSHost, cfg.DDMMSPort, cfg.Serial,
            detail, Log, null, CancellationToken.None, commit, phase, null).ConfigureAwait(false);
        Log(result.Ok
            ? "[UPD] logs for the failed update were accepted — ticket " + result.Ticket + "."
            : "[UPD] logs for the failed update were not collected: " + result.Message);
    }

    /// <summary>Is this a file we can safely reuse, by its size and hash?</summary>
    // Never throws and never deletes: whatever is at the path stays there.
    // A read failure is "not a match" — the file is not reused.
    private static bool FileMatches(string path, long size, string sha256)
    {
        try
        {
            var fi = new FileInfo(path);
            // The length check comes first, so a file of the wrong size is never hashed.
            if (!fi.Exists || fi.Length != size) return false;
            using var fs = File.OpenRead(path);
            string got = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            return string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    ///   Containment checks live in <see cref="PriviRen.RC.PathSafety"/>.
    /// </summary>
    private static bool IsUnder(string root, string candidate)
    {
        // Both paths are made absolute before the containment check. Any exception, such as a
        // malformed path, counts as not inside.
        try { return PriviRen.RC.PathSafety.IsInside(Path.GetFullPath(root), Path.GetFullPath(candidate)); }
        catch { return false; }
    }
    /// <summary>
    /// Deletion errors are swallowed, so callers can use this in cleanup paths and finally blocks.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static string SafeMachineName()
    { try { return Environment.MachineName; } catch { return "unknown"; } }
    private static readonly object s_consentLock = new object();
    /// <summary>
    /// A valid request id is "lr_" followed by exactly 22 letters, digits, underscores or hyphens.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex s_requestShape =
        new System.Text.RegularExpressions.Regex("^lr_[A-Za-z0-9_-]{22}$",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly object s_logReqLock = new object();
    private static string s_askedRequest = "";
    private static string s_askedNote = "";
    /// <summary>
    /// MinValue here means no request has been asked about yet.
    /// </summary>
    private static DateTime s_askedAtUtc = DateTime.MinValue;
    private static string ControllerHost = "rc-controller.example";
    private static int ControllerPort = 4444;
    /// <summary>
    /// These settings are volatile so that a write on one thread is seen by others without a lock.
    /// Each one is read and written as a single value.
    /// </summary>
    private static volatile int    s_captureIntervalMs = 0;
    private static volatile int    s_jpegQualityLow    = 75;
    private static volatile int    s_jpegQualityHigh   = 100;
    private static volatile int    s_targetFps         = 30;
    private static volatile Encode.QualityProfile s_qualityProfile = Encode.QualityProfile.Balanced;
    private static volatile int    s_tileColumns       = 24;
    private static volatile int    s_tileRows          = 18;
    private static volatile int    s_keyFrameSeconds   = 10;
    private static volatile bool   s_allowAudio        = false; // remote audio capture, off by default
    private static volatile bool   s_screenBlanked     = false;
    private static volatile bool   s_screenRequested   = true;
    private static volatile SessionCaps s_ddrCaps      = SessionCaps.Legacy;
    private static volatile bool s_allowOrange = true;
    private static volatile bool s_dougFaultDetailLogged = false;
    /// <summary>
    /// Read once, when the type is initialized, and fixed for the life of the process.
    /// </summary>
    private static readonly int s_orangeSharpen = ParseSharpenEnv();
    private static volatile Encode.TurboMode s_turboMode = Encode.TurboMode.Auto;
    /// <summary>
    /// The doubles here and below are plain statics, because C# does not allow volatile on double.
    /// </summary>
    private static double s_turboAutoEnterFraction = 0.7;
    private static double s_turboAutoEnterSeconds  = 3.0;

    private static volatile bool s_blockResetRequested = false;
    private static volatile int s_activeMonitor = 0;
    // ── Transfer link management ──
    // The transfer bandwidth cap: 0 = none (line speed).
    private static volatile int s_xferMaxKBps = 0;
    /// <summary>
    /// The free-space floor for transfers, in whole gigabytes.
    /// </summary>
    private static volatile int s_xferMinFreeGb = 10;
    private static volatile bool s_xferAllowed = true;

    static long s_freeCacheBytes = -1;
    private static volatile bool s_xferVerifyWhenDisconnected = false;

    private static volatile bool s_xferContentHash = false;
    private static volatile bool s_xferVerifyAfter = false;
    private static volatile int s_pendingMonitorSwitch = -1;
    // ── Monitor queries ──────────────────────────────────
    // Updated under _monitorsLock.
    private static System.Collections.Generic.List<DxgiCapture.MonitorInfo> s_monitors = new();
    /// <summary>
    /// The lock object that guards s_monitors above.
    /// </summary>
    private static readonly object _monitorsLock = new();

    // ── Logging opt-outs ──────────────────────────────────────────────
    private static volatile FrameGeom s_frameGeom = new(Rectangle.Empty, 0, 0);
    /// <summary>
    /// Wraps the Rectangle struct in a reference type. C# does not allow volatile on a struct, so a
    /// rectangle can only be shared this way, by swapping a whole reference.
    /// </summary>
    private sealed class RectBox
    {
        public readonly Rectangle R;
        public RectBox(Rectangle r) { R = r; }
    }
    /// <summary>
    /// All fields are readonly, so the geometry can only change by replacing the whole instance. A
    /// reader of s_frameGeom therefore never sees the monitor and encode sizes from two different
    /// updates.
    /// </summary>
    sealed class FrameGeom
    {
        public readonly Rectangle Mon; public readonly int EncW, EncH;
        public FrameGeom(Rectangle mon, int encW, int encH) { Mon = mon; EncW = encW; EncH = encH; }
    }
    private static volatile bool s_logKeyCommands   = false;
    private static volatile bool s_logMouseCommands = false;
    private static volatile bool s_adaptiveModeEnabled = true;
    private static volatile int s_adaptiveWindowFrames = 10;
    private static double s_adaptiveFullFrameThreshold = 0.7;
    private static double s_adaptiveTileThreshold = 0.3;
    private static volatile int s_adaptiveMinDwellFrames = 5;
    private static int _screenDpiPct = 100;
    /// <summary>
    /// Built when the type is initialized and shared by every session, logging through Log.
    /// </summary>
    private static readonly DorriDor.Input.InputEngine _inputEngine =
        new DorriDor.Input.InputEngine(Log);
    /// <summary>
    /// A volatile reference to a read-only list, so the whole set of paths is replaced at once
    /// rather than edited in place.
    /// </summary>
    private static volatile System.Collections.Generic.IReadOnlyList<string> s_remoteClipPaths
        = System.Array.Empty<string>();

    /// <summary>
    /// Bounded at 256 entries, so Add blocks once the queue is full until a consumer takes an item.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<string> s_dducCmdQueue =
            new System.Collections.Concurrent.BlockingCollection<string>(boundedCapacity: 256);

    /// <summary>
    /// The same lock is handed to s_tx below, so writes to the session stream from here and from
    /// the transport share one lock.
    /// </summary>
    static readonly object _streamWriteLock = new();

    // ─── Safe Mode detection ───
    // GetSystemMetrics(SM_CLEANBOOT = 67) returns:
    //   0 = normal boot
    //   1 = Safe Mode
    //   2 = Safe Mode with Networking
    private static readonly int  s_cleanBoot  = GetSystemMetrics(67);
    /// <summary>
    /// Any nonzero value counts as Safe Mode, with or without networking.
    /// </summary>
    private static readonly bool s_isSafeMode = s_cleanBoot != 0;

    private static string _netIfName = "";
    private static string _netIfType = "";
    private static string _netIfIp   = "";

    private static long _lastRedialPersistTicks = 0;
    /// <summary>
    /// The 30-second interval is held in ticks, the same unit as _lastRedialPersistTicks.
    /// </summary>
    private static readonly long RedialPersistIntervalTicks = System.TimeSpan.FromSeconds(30).Ticks;
    private static readonly string RedialStateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "LastTarget.json");

    // ─── Local kill-switch ─────────────────────────────
    private static volatile bool _acceptConnections = true;
    /// <summary>
    /// The path of the flag file for the local kill-switch above.
    /// </summary>
    private static readonly string RcDisabledFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "RcDisabled.flag");

    private static readonly string UnattendedPwFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "UnattendedPw.json");

    private static readonly string TempPwConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "TempPwConfig.json");
    /// <summary>
    /// Volatile, so a newly issued temporary password is seen at once by other threads. The
    /// defaults give 8 characters from the "alnum" set.
    /// </summary>
    private static volatile string _tempPw        = "";
    private static bool _tempPwEnabled            = true;
    private static int  _tempPwLength             = 8;
    private static string _tempPwCharset          = "alnum";

    private static readonly string DirectLaneConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "DirectLaneConfig.json");
    private static readonly string XferConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "XferConfig.json");
    private static bool _directLaneEnabled = true;
    /// <summary>
    /// A five-minute window, held as a TimeSpan.
    /// </summary>
    private static readonly TimeSpan ReconnectAuthWindow = TimeSpan.FromMinutes(5);

    // ─── Company block: file-backed dictionary mirror ───
    private static readonly object s_companyLock = new();
    /// <summary>
    /// Both maps ignore case in their keys, so company names that differ only in case share one
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, CompanyRecord> s_trustedCompanies = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, CompanyRecord> s_blockedCompanies = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string TrustedCompaniesFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "TrustedCompanies.json");
    private static readonly string BlockedCompaniesFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "BlockedCompanies.json");

    /// <summary>
    /// The stream is passed as a lambda, so each send reads the current _activeDdrStream rather
    /// than the one present at construction.
    /// </summary>
    private static readonly SessionTransport s_tx = new SessionTransport(
        () => _activeDdrStream, _streamWriteLock, Log);
    /// <summary>
    /// The folder lambda runs on every call, so it reflects the latest user profile. Desktop is
    /// null whenever the profile is null or empty.
    /// </summary>
    private static readonly FsBrowseServer s_fsBrowse = new FsBrowseServer(s_tx.SendCommand, Log, () =>
    {
        string? profile = s_dducUserProfile;
        return new BrowseUserFolders
        {
            UserName = s_dducUsername,
            UserProfile = profile,
            Desktop = string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "Desktop"),
            Documents = s_dducDocuments,
            Downloads = s_dducDownloads
        };
    });
    /// <summary>
    /// Tokens are compared ordinally, so two tokens must match byte for byte to share a folder.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> s_inboxFolderByToken =
        new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.Ordinal);

    private static readonly object _logLock = new object();
    /// <summary>
    /// Together with the count and flush time below, this remembers the last log message, how often
    /// it repeated and when output was last flushed.
    /// </summary>
    private static string _logLastMessage = "";
    private static long _logRepeatCount = 0;
    private static long _logLastFlushTicks = 0;

    private static readonly string UpdateStateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "UpdateState.json");
    static readonly string UpdateLogSendFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PriviRen", "RC", "UpdateFailureLogs.json");

    /// <summary>
    /// Token and Fields are required members, so every instance must set them when it is created.
    /// Said starts as ConsentAudience.Present.
    /// </summary>
    private sealed class HeldConsentRequest
    {
        public object? DeliveredTo;
        public bool ReadFailureLogged;
        public required string Token { get; init; }
        public required Dictionary<string, string> Fields { get; init; }
        public long HeldAtTicks { get; init; }
        public ConsentAudience Said = ConsentAudience.Present;
    }

    /// <summary>
    /// The redial target and its expiry, saved as ticks alongside the host and port.
    /// </summary>
    private sealed record RedialState(string Host, int Port, long UntilTicks);

    private sealed partial record UnattendedPwRecord(string Salt, string Hash, int Iterations);
}
