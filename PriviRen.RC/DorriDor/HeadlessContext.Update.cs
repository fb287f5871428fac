using System.Globalization;
using System.Text.Json;
using PriviRen.RC;
using PriviRen.RC.Config;
using PriviRen.RC.Shared;
using PriviRen.RC.Transfer;
using PriviRen.RC.Wire;

namespace DorriDor;

internal partial class HeadlessContext
{
    /// <summary>The release manifest's PATH on the update lane, and its name in the build folder.</summary>
    /// <remarks>
    ///   The plainest form of <see cref="ReleaseManifest"/>: its JSON, property names as the class
    ///   spells them (any case), e.g.
    ///   <c>{"version":"1.4.2","commit":"abc1234…","sequence":7,"files":[{"path":"DDService/DDService.exe","sha256":"…","size":123}]}</c>.
    ///   Each file is then asked for by its own path; the signatures, not the manifest, are what
    ///   make a build acceptable.
    /// </remarks>
    private const string ReleaseManifestPath = "manifest.json";

    /// <summary>Download failures of one commit in a row after which it rests for
    /// <see cref="DownloadRestWindow"/>.</summary>
    private const int DownloadFailureCap = 3;

    private static readonly JsonSerializerOptions s_manifestJson = new() { PropertyNameCaseInsensitive = true };
    private static int s_updateBusy;

    /// <summary>
    /// The broker offers a build (<c>DDMMS-UPDATE-OFFER/1</c>): COMMIT, its commit id; RELEASE, the
    /// name the update lane asks for it by (the commit when absent); VER, its version text; SEQ,
    /// the broker's publish sequence (absent or 0: none). It is taken on its own thread.
    /// </summary>
    internal static void OnUpdateOffer(BrokerMessage offer)
        => LongRunning.Start(() => TakeUpdateOfferAsync(offer, null, CancellationToken.None).GetAwaiter().GetResult());

    /// <summary>
    /// One update offer, start to end: the install history's gates, the release manifest, its files
    /// fetched into &lt;install root&gt;\&lt;commit&gt; over one <see cref="UpdateLane"/> (or reused from
    /// a build already here), the signature check and seal, then the pending-update marker. Each
    /// step goes into history.jsonl; a failure is reported to the broker.
    /// </summary>
    /// <param name="openLane">Opens the update lane up to and including TLS; null dials the broker
    /// with its pin.</param>
    /// <returns>True when the build is staged, verified, sealed and marked ready.</returns>
    internal static async Task<bool> TakeUpdateOfferAsync(
        BrokerMessage offer, Func<CancellationToken, Task<Stream?>>? openLane, CancellationToken ct)
    {
        string commit = (offer.Get("COMMIT") ?? "").Trim();
        if (!TransferProtocol.IsCommitToken(commit))
        {
            Log($"[UPD] The broker offered an update without a usable commit ('{commit}') — ignored.");
            return false;
        }
        string? root = RcInstallRoot();
        if (root == null || !LooksLikeRealInstall(root))
        {
            Log($"[UPD] The broker offers {Generation.Short(commit)}, but this is not a deployed install — not taking it.");
            return false;
        }
        if (Interlocked.Exchange(ref s_updateBusy, 1) != 0)
        {
            Log($"[UPD] The broker offers {Generation.Short(commit)} while an update is still being staged — ignored.");
            return false;
        }
        try { return await StageOfferAsync(offer, commit, openLane, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { Log($"[UPD] Staging {Generation.Short(commit)} was cancelled."); return false; }
        catch (Exception e) { Log($"[UPD] Staging {Generation.Short(commit)} stopped: {e.GetType().Name}: {e.Message}"); return false; }
        finally { Volatile.Write(ref s_updateBusy, 0); }
    }

    private static async Task<bool> StageOfferAsync(
        BrokerMessage offer, string commit, Func<CancellationToken, Task<Stream?>>? openLane, CancellationToken ct)
    {
        string release = offer.Get("RELEASE") is { Length: > 0 } r ? r.Trim() : commit;
        string? ver = offer.Get("VER");
        long.TryParse(offer.Get("SEQ"), NumberStyles.None, CultureInfo.InvariantCulture, out long cseq);
        string s7 = Generation.Short(commit);
        Log($"[UPD] The broker offers {s7} (version {ver ?? "not given"}, release {release}, sequence {cseq}).");

        InstallHistory? hist = History();
        if (hist == null)
        {
            Log($"[UPD] Not taking {s7}: without the install history its quarantine and rest rules cannot be kept.");
            return false;
        }
        InstallState st = InstallState.Load(hist);
        if (st.IsRunning(commit))
        {
            Log($"[UPD] {s7} is the build already running here — nothing to do.");
            return false;
        }
        if (!st.MayInstall(commit, cseq, out string refusal))
        {
            Log($"[UPD] {s7} refused: {refusal}.");
            Note(hist, HistoryEv.Refused, 0, commit, ver, why: refusal, cseq: cseq);
            return false;
        }
        if (st.RestingAfterDownloadFailures(commit, DateTime.UtcNow, DownloadFailureCap, DownloadRestWindow, out string resting))
        {
            Log($"[UPD] Not fetching {s7} now: {resting}.");
            return false;
        }
        UpdateStateRecord last = LoadUpdateState();
        if (string.Equals(last.LastCommit, commit, StringComparison.OrdinalIgnoreCase) && VersionStore.IsSealed(Path.Combine(hist.Root, commit)))
        {
            Log($"[UPD] {s7} was already staged and marked ready on {last.LastUtc:yyyy-MM-dd HH:mm}Z — run Apply-Update.bat to install it.");
            return false;
        }
        string? staging = ResolveUpdateStagingRoot(commit);
        if (staging == null) return false;

        int gen = st.GenForApply(commit);
        ClearPendingUpdateMarker();
        Directory.CreateDirectory(staging);
        Note(hist, HistoryEv.Staging, gen, commit, ver, cseq: cseq);
        Log($"[UPD] Staging {s7} as generation {gen} in {staging}.");

        async Task<bool> Fail(string phase, string why)
        {
            Log($"[UPD] Update {s7} failed at {phase}: {why}.");
            Note(hist, HistoryEv.Failed, gen, commit, ver, phase, why, cseq);
            await ReportUpdateFailureAsync(hist, commit, phase, why).ConfigureAwait(false);
            return false;
        }

        ReleaseManifest? manifest;
        long bytes = 0;
        using (var lane = new UpdateLane(release, Log, openLane))
        {
            string manifestFile = Path.Combine(staging, ReleaseManifestPath);
            if (!await FetchFileAsync(lane, release, ReleaseManifestPath, manifestFile, "", ct).ConfigureAwait(false))
                return await Fail(HistoryPhase.Download, "the release manifest could not be fetched").ConfigureAwait(false);
            manifest = ReadManifest(manifestFile, commit, out string bad);
            if (manifest == null)
                return await Fail(HistoryPhase.Download, bad).ConfigureAwait(false);

            int fetched = 0;
            foreach (ReleaseManifestFile f in manifest.Files)
            {
                bytes += f.Size;
                string dest = Path.Combine(staging, ReleaseCapsule.SafeRelative(f.Path)!);
                if (FileMatches(dest, f.Size, f.Sha256)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (TryFillFromLocalCopy(dest, f, out string source))
                {
                    Log($"[UPD] '{f.Path}' taken from {source} — not downloaded again.");
                    continue;
                }
                if (!await FetchFileAsync(lane, release, f.Path, dest, f.Sha256, ct).ConfigureAwait(false))
                    return await Fail(HistoryPhase.Download, $"'{f.Path}' could not be fetched whole and matching its hash").ConfigureAwait(false);
                fetched++;
            }
            Log($"[UPD] {s7}: all {manifest.Files.Count} file(s) in place, {fetched} downloaded — {lane.Describe()}");
        }
        Note(hist, HistoryEv.Staged, gen, commit, ver, cseq: cseq, bytes: bytes, files: manifest.Files.Count);

        if (!VerifyStagedUpdate(staging, commit, out bool couldNotCheck, out string notVerified))
            return await Fail(couldNotCheck ? HistoryPhase.Unverifiable : HistoryPhase.Verify, notVerified).ConfigureAwait(false);
        WritePendingUpdateMarker(commit);
        HardenedConfig.Save(UpdateStateFile, new UpdateStateRecord(cseq, commit, ver ?? manifest.Version, DateTime.UtcNow), Log);
        return true;
    }

    /// <summary>
    /// The release manifest at <paramref name="path"/>, when it names <paramref name="commit"/>
    /// and lists at least one file, each with a safe path, a size and a SHA-256; otherwise null,
    /// and <paramref name="why"/> says what is wrong with it.
    /// </summary>
    private static ReleaseManifest? ReadManifest(string path, string commit, out string why)
    {
        why = "";
        ReleaseManifest? m;
        try { m = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllBytes(path), s_manifestJson); }
        catch (Exception e) { why = $"the release manifest is not readable ({e.GetType().Name}: {e.Message})"; return null; }
        if (m == null || !string.Equals(m.Commit, commit, StringComparison.OrdinalIgnoreCase))
            why = $"the release manifest is for {(m == null ? "no build" : "build '" + m.Commit + "'")}, not {commit}";
        else if (m.Files is not { Count: > 0 } || m.Files.Contains(null!))
            why = "the release manifest lists no files, or an empty entry";
        else if (m.Files.FirstOrDefault(f => ReleaseCapsule.SafeRelative(f.Path) == null || f.Size < 0
                                             || f.Sha256 is not { Length: 64 } || !f.Sha256.All(Uri.IsHexDigit)) is { } bad)
            why = $"the release manifest lists '{bad.Path}' with an unsafe path, a negative size or no SHA-256";
        return why.Length == 0 ? m : null;
    }
}
