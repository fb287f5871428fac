/*
 * Handles the '|'-separated RC_FS_ command lines sent by a remote technician and writes each reply
 * line through the send callback. Listings run on background tasks tracked in _inflight by request
 * id, so CANCEL and Reset can stop them. Each listing sends a BEGIN line, zero or more base64
 * CHUNK lines and one END line with a status. Pull requests are built from numbered base64 path
 * chunks in _pulls and handed to OnPullRequested once a GO line arrives. MKDIR creates one new
 * folder directly under an existing parent and answers with an OP_RESULT line.
 */
using System.Collections.Concurrent;
using PriviRen.RC.Fs;

namespace DorriDor;

internal sealed class FsBrowseServer {
    /// <summary>
    /// Writes one reply line; its bool result is not checked anywhere here.
    /// </summary>
    private readonly Func<string, bool>   _send;
    private readonly Action<string>       _log;
    /// <summary>
    /// Called once per roots listing; if it throws, the roots listing falls back to drives only.
    /// </summary>
    private readonly Func<BrowseUserFolders> _userFolders;
    /// <summary>
    /// Maps a request id to the cancellation source of a running listing. Its count is the
    /// concurrency limit that StartListing checks. Entries leave through the listing task's finally
    /// block or through Reset.
    /// </summary>
    private readonly ConcurrentDictionary<int, CancellationTokenSource> _inflight = new();

    /// <summary>id → the path batches assembled for a Pull (see <see cref="PullRequest"/>).</summary>
    private readonly ConcurrentDictionary<int, PullRequest> _pulls = new();

    /// <summary>
    /// Raised once a Pull request's paths have all arrived and been checked.
    /// </summary>
    public Action<IReadOnlyList<string>>? OnPullRequested { set; get; }

    /// <summary>
    /// All three callbacks are required; a null for any of them throws at construction.
    /// </summary>
    public FsBrowseServer(Func<string, bool> send, Action<string> log,
                          Func<BrowseUserFolders> userFolders) {
        _send        = send        ?? throw new ArgumentNullException(nameof(send));
        _log         = log         ?? throw new ArgumentNullException(nameof(log));
        _userFolders = userFolders ?? throw new ArgumentNullException(nameof(userFolders));
    }

    /// <summary>
    /// Returns false only when cmd is null, empty or lacks the RC_FS_ prefix, so the caller can
    /// route that line elsewhere. Every RC_FS_ line is consumed and returns true, even a malformed
    /// or unknown one. For example, "RC_FS_LS|7|x" splits into verb "RC_FS_LS", id "7" and path
    /// field "x".
    /// </summary>
    public bool TryHandle(string cmd) {
        if (string.IsNullOrEmpty(cmd) ||
            !cmd.StartsWith("RC_FS_", StringComparison.Ordinal)) return false;

        string[] p    = cmd.Split('|');
        string   verb = p[0];

        // For example, a bare "RC_FS_ROOTS" or "RC_FS_ROOTS|0" is logged and dropped without
        // sending any reply.
        if (p.Length < 2 || !int.TryParse(p[1], out var reqId) || reqId <= 0) {
            _log($"[FS] {verb} — missing/!bad request id; ignoring.");
            return true;
        }

        switch (verb) {
            case "RC_FS_HELLO": {
                // The capability bits are OR'd into one mask and sent after the protocol version
                // 2.
                int cap = FsBrowseProtocol.CapDestPath | FsBrowseProtocol.CapPullByPath | FsBrowseProtocol.CapMkdir;
                _send($"RC_FS_CAPS|{reqId}|2|{cap}");
                _log ($"[FS] HELLO #{reqId} — answered v2, caps={cap}.");
                return true;
            }
            case "RC_FS_CANCEL": {
                // Cancel only signals the token; the listing sends END "cancelled" when it next
                // checks the token. An unknown id gets no reply. If the finally in StartListing
                // has already disposed the source, the exception from Cancel is swallowed.
                if (_inflight.TryGetValue(reqId, out var cts)) {
                    try { cts.Cancel(); } catch { /* disposed */ }
                    _log($"[FS] CANCEL #{reqId}.");
                }
                return true;
            }
            case "RC_FS_ROOTS":
                // A null path puts RunListing into roots mode.
                StartListing(reqId, path: null);
                return true;

            case "RC_FS_MKDIR": {
                // A missing field becomes null, and the checks below then reject it.
                string? pathIn = p.Length > 2 ? FsBrowseProtocol.Dec(p[2]) : null;
                string? name   = p.Length > 3 ? FsBrowseProtocol.Dec(p[3]) : null;

                string? parent = PriviRen.RC.PathSafety.NormalizeRooted(pathIn);
                if (parent is null || !System.IO.Directory.Exists(parent))
                { OpResult(reqId, false, "that folder is not there any more"); return true; }

                // why carries the rejection reason, which is appended to the reply.
                if (!PriviRen.RC.PathSafety.IsSafeLeafName(name, out string why))
                { OpResult(reqId, false, "that name can't be used for a folder: " + why); return true; }

                string full = System.IO.Path.Combine(parent, name);
                // Path.Combine returns the second argument alone when that argument is rooted.
                // This check confirms that the combined path still lies under the parent.
                if (!PriviRen.RC.PathSafety.IsInside(parent, full))
                { OpResult(reqId, false, "that name can't be used for a folder"); return true; }

                try {
                    // Refuse rather than overwrite — never silently unify two folders.
                    if (System.IO.Directory.Exists(full))
                    { OpResult(reqId, false, "a folder with that name already exists"); return true; }

                    // CreateDirectory does not fail when the folder already exists, so the Exists
                    // check above is what turns an existing name into a refusal.
                    System.IO.Directory.CreateDirectory(full);
                    _log($"[FS] MKDIR #{reqId} — created {full}");
                    OpResult(reqId, true, "");
                } catch (UnauthorizedAccessException) {
                    OpResult(reqId, false, "access denied");
                } catch (Exception ex) {
                    OpResult(reqId, false, ex.Message);
                }
                return true;
            }

            // Chunks must arrive numbered 0, 1, 2 and so on, because NextSeq starts at 0.
            case "RC_FS_PULL": {
                // …|<reqId>|<seq>|<b64 paths…>   — one '|'-free line per chunk.
                if (p.Length < 4) { _log($"[FS] PULL #{reqId} — malformed chunk."); return true; }
                // A non-numeric sequence number is ignored silently, and the request stays held.
                if (!int.TryParse(p[2], out int seq)) return true;

                // The first chunk for an id creates its entry.
                var req = _pulls.GetOrAdd(reqId, _ => new PullRequest());

                // The count includes the entry just added. With four ids already held, a chunk for
                // a new id makes the count 5, and that new id is removed at once.
                if (_pulls.Count > 4) {
                    _pulls.TryRemove(reqId, out _);
                    _log($"[FS] PULL #{reqId} — too many requests in flight; dropping.");
                    return true;
                }

                // After chunks 0 and 1, NextSeq is 2. A repeated chunk 1 or a jump to chunk 3 then
                // discards everything gathered for this id.
                if (seq != req.NextSeq) {
                    // A chunk missing is better answered by dropping the whole request than by
                    // holding it open forever.
                    _log($"[FS] PULL #{reqId} — chunk {seq} out of order (wanted {req.NextSeq}); dropping request.");
                    _pulls.TryRemove(reqId, out _);
                    return true;
                }

                List<string>? more;
                // A FormatException from base64 decoding and a null result from ParsePaths both
                // end up as null.
                try   { more = FsBrowseProtocol.ParsePaths(Convert.FromBase64String(p[3])); }
                catch { more = null; }
                if (more is null) {
                    // A malformed path list or a bad base64 body — same outcome.
                    _log($"[FS] PULL #{reqId} — chunk {seq} was damaged; dropping request.");
                    _pulls.TryRemove(reqId, out _);
                    return true;
                }

                // Paths are appended and NextSeq advances only after a clean parse.
                req.Paths.AddRange(more);
                req.NextSeq = seq + 1;
                return true;
            }

            case "RC_FS_PULL_GO": {
                // Remove BEFORE acting: a duplicate GO for this id finds nothing and no-ops, so the
                // copy can't start twice.
                if (!_pulls.TryRemove(reqId, out var done)) {
                    _log($"[FS] PULL_GO #{reqId} — no request held; ignoring.");
                    return true;
                }

                // The count field is optional. When it is absent or not a number, the assembled
                // list goes ahead unchecked. If GO says 3 but the chunks produced 2 paths, nothing
                // is copied, and the held paths are already gone.
                if (p.Length > 2 && int.TryParse(p[2], out int count) && count != done.Paths.Count) {
                    // Refuse rather than copy the wrong thing.
                    _log($"[FS] PULL_GO #{reqId} — expected {count} path(s), assembled {done.Paths.Count}; refusing.");
                    return true;
                }
                if (done.Paths.Count == 0) { _log($"[FS] PULL_GO #{reqId} — empty."); return true; }

                _log($"[FS] PULL_GO #{reqId} — {done.Paths.Count} path(s) requested.");
                try {
                    // The handler receives the request's own list. A thrown exception is logged
                    // only, and no reply is sent.
                    OnPullRequested?.Invoke(done.Paths);
                } catch (Exception ex) {
                    _log($"[FS] PULL_GO #{reqId} failed to start: {ex.Message}");
                }
                return true;
            }

            case "RC_FS_LS": {
                string? path = p.Length > 2 ? FsBrowseProtocol.Dec(p[2]) : null;
                // Rejected here before any task or inflight slot is used.
                if (string.IsNullOrEmpty(path)) { EndListing(reqId, "error", "unreadable path in request"); return true; }
                StartListing(reqId, path);
                return true;
            }
            default:
                _log($"[FS] unknown verb {verb} — ignoring.");
                return true;
        }
    }

    /// <summary>
    /// Cancels every running listing and forgets all partial pulls. Running tasks still send their
    /// END "cancelled", but after Clear their finally finds no entry to remove.
    /// </summary>
    public void Reset() {
        foreach (var kv in _inflight) {
            try { kv.Value.Cancel(); } catch { /* disposed */ }
        }
        _inflight.Clear();
        _pulls.Clear();
    }

    private void StartListing(int reqId, string? path) {
        // Refuses when the limit is reached, so the technician sees a "busy" END instead of
        // waiting.
        if (_inflight.Count >= FsBrowseProtocol.MaxConcurrentListings) {
            EndListing(reqId, "busy",
                $"already listing {_inflight.Count} folder(s)");
            return;
        }
        var cts = new CancellationTokenSource();
        // TryAdd fails when the same id is already listing; the unused source is disposed before
        // the refusal is sent.
        if (!_inflight.TryAdd(reqId, cts)) { cts.Dispose(); EndListing(reqId, "error", "duplicate request id"); return; }

        // The try wraps the WHOLE body: an unexpected exception still sends the END, and the
        // `finally` releases the inflight slot, so later listings are not refused as BUSY.
        Task.Run(() => {
            try {
                RunListing(reqId, path, cts.Token);
            } catch (Exception ex) {
                _log($"[FS] LS #{reqId} unhandled {ex.GetType().Name}: {Describe(ex)}");
                EndListing(reqId, "error", Describe(ex));
            } finally {
                // Removing the entry frees the slot that the limit check counts.
                if (_inflight.TryRemove(reqId, out var done)) {
                    try { done.Dispose(); } catch { /* ignore */ }
                }
            }
        });
    }

    /// <summary>
    /// Runs on a pool thread. A failure before BEGIN sends only an END line. Exception types not
    /// caught below propagate to StartListing, which sends END "error".
    /// </summary>
    private void RunListing(int reqId, string? path, CancellationToken ct) {
        bool roots = path is null;

        string listingRoot = "";
        if (!roots) {
            // path is not null here because roots is false.
            string? fullPath = PriviRen.RC.PathSafety.NormalizeRooted(path!);
            if (fullPath is null) { _log($"[FS] LS #{reqId} — refused unusable path."); EndListing(reqId, "error", "that path cannot be opened"); return; }
            listingRoot = fullPath;
            if (!Directory.Exists(listingRoot)) {
                _log($"[FS] LS #{reqId} — not found: {listingRoot}");
                EndListing(reqId, "notfound", "the folder no longer exists");
                return;
            }
        }

        _log($"[FS] LS #{reqId} → {(roots ? "(roots)" : listingRoot)}");
        _send($"RC_FS_LS_BEGIN|{reqId}|{FsBrowseProtocol.Enc(listingRoot)}|-1|0");

        // The limit applies to the estimated entry bytes per chunk, measured before base64
        // encoding.
        const int MaxChunkBytes = 48 * 1024;

        var batch      = new List<FsEntry>(512);
        int batchBytes = 0;
        int seq        = 0;
        int total      = 0;
        bool truncated = false;

        // PackEntries packs from the start of the batch and reports in used how many entries it
        // fit. The loop sends chunks until the batch is empty. If nothing fits, it stops so that
        // it does not spin without progress.
        void Flush() {
            while (batch.Count > 0) {
                var payload = FsBrowseProtocol.PackEntries(batch, 0, out int used);
                if (used <= 0) break;
                // seq numbers the chunks from 0 and becomes the chunk count shown in the "ok" log.
                _send($"RC_FS_LS_CHUNK|{reqId}|{seq++}|{Convert.ToBase64String(payload)}");
                batch.RemoveRange(0, used);
            }
            batchBytes = 0;
        }

        try {
            // Both enumerators are lazy, so IO errors raised during the walk surface inside this
            // loop and reach the catches below.
            foreach (var e in roots ? EnumerateRoots() : EnumerateDirectory(listingRoot)) {
                ct.ThrowIfCancellationRequested();
                // The limit is checked before adding, so exactly MaxEntriesPerListing entries are
                // sent. truncated is set only if at least one more entry existed.
                if (total >= FsBrowseProtocol.MaxEntriesPerListing) { truncated = true; break; }

                // Conservative size estimate.
                int est = 19 + System.Text.Encoding.UTF8.GetByteCount(e.Name);
                // Only entries that carry a full path pay for it; in the shown code these are the
                // roots entries.
                if ((e.Flags & FsBrowseProtocol.EntryHasPath) != 0) est += 2 + System.Text.Encoding.UTF8.GetByteCount(e.FullPath ?? "");

                // With 49,000 estimated bytes batched and a next entry estimated at 200, the total
                // of 49,200 exceeds 49,152, so the batch is flushed before the add. The Count
                // check lets a single oversized entry still start a fresh batch.
                if (batch.Count > 0 && batchBytes + est > MaxChunkBytes)
                    Flush();

                batch.Add(e);
                batchBytes += est;
                total++;
            }
            // Sends whatever remains after the loop ends or breaks on truncation.
            Flush();
        } catch (OperationCanceledException) {
            // For example, total 1 prints "entry" and any other total prints "entries".
            _log($"[FS] LS #{reqId} cancelled at {total} entr{(total == 1 ? "y" : "ies")}.");
            EndListing(reqId, "cancelled", "");
            return;
        } catch (UnauthorizedAccessException ex) {
            _log($"[FS] LS #{reqId} DENIED: {ex.Message}");
            EndListing(reqId, "denied", "access to that folder was denied");
            return;
        } catch (DirectoryNotFoundException) {
            _log($"[FS] LS #{reqId} vanished mid-walk.");
            EndListing(reqId, "notfound", "the folder no longer exists");
            return;
        } catch (IOException ioe) {
            _log($"[FS] LS #{reqId} IO: {Describe(ioe)}");
            EndListing(reqId, "error", Describe(ioe));
            return;
        }

        // A truncated END still follows every chunk that was sent.
        if (truncated) {
            _log($"[FS] LS #{reqId} TRUNCATED at {total} entries.");
            EndListing(reqId, "truncated",
                $"only the first {total:N0} items are shown");
        } else {
            _log($"[FS] LS #{reqId} ok — {total} entr{(total == 1 ? "y" : "ies")} in {seq} chunk(s).");
            EndListing(reqId, "ok", "");
        }
    }

    /// <summary>
    /// The MKDIR reply carries 1 or 0 and the encoded message, which is empty on success.
    /// </summary>
    private void OpResult(int reqId, bool ok, string message) {
        _send($"RC_FS_OP_RESULT|{reqId}|{(ok ? 1 : 0)}|{FsBrowseProtocol.Enc(message)}");
    }

    /// <summary>
    /// The last line of every listing; it is also sent alone for refusals made before BEGIN.
    /// </summary>
    private void EndListing(int reqId, string status, string message) {
        _send($"RC_FS_LS_END|{reqId}|{status}|{FsBrowseProtocol.Enc(message)}");
    }

    // -------- enumeration --------

    /// <summary>
    /// The exception's message, or its type and HRESULT when it carries no message, so the
    /// technician never gets an empty error.
    /// </summary>
    private static string Describe(Exception ex) =>
        string.IsNullOrWhiteSpace(ex.Message)
            ? $"{ex.GetType().Name} (0x{ex.HResult:X8}) — no message"
            : ex.Message;

    /// <summary>
    /// Lists the direct children only, one entry each, without full paths. If reading an entry's
    /// attributes fails, that entry gets EntryStatDenied, and its size and time stay at 0.
    /// </summary>
    private static IEnumerable<FsEntry> EnumerateDirectory(string dir) {
        var di = new System.IO.DirectoryInfo(dir);

        foreach (var fsi in di.EnumerateFileSystemInfos("*", BrowseOptions)) {
            byte flags = 0;
            long size  = 0;
            long mtime = 0;
            try {
                var attrs = fsi.Attributes;
                if ((attrs & FileAttributes.Directory)      != 0) flags |= FsBrowseProtocol.EntryDirectory;
                if ((attrs & FileAttributes.Hidden)         != 0) flags |= FsBrowseProtocol.EntryHidden;
                if ((attrs & FileAttributes.System)         != 0) flags |= FsBrowseProtocol.EntrySystem;
                if ((attrs & FileAttributes.ReparsePoint)   != 0) flags |= FsBrowseProtocol.EntryReparse;
                if ((attrs & FileAttributes.ReadOnly)       != 0) flags |= FsBrowseProtocol.EntryReadOnly;

                // The timestamp is read as UTC and converted to milliseconds since the Unix epoch.
                mtime = new DateTimeOffset(fsi.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
                // Only files have a size; directories report 0.
                if (fsi is FileInfo fi) size = fi.Length;
            } catch {
                // Deleted/encrypted between enumeration and stat — still worth listing by name.
                flags |= FsBrowseProtocol.EntryStatDenied;
            }

            yield return new FsEntry { Name = fsi.Name, Size = size, ModifiedUnixMs = mtime, Flags = flags };
        }
    }

    /// <summary>
    /// The home-screen roots: the user's own folders first (so a user's eye goes to Desktop/
    /// Documents/Downloads, not to the OS volume), then the drives. Each root carries its real
    /// full path, so navigating INTO one needs no reconstruction.
    ///
    /// Folders that don't exist are skipped.
    ///
    /// Every drive query is wrapped: floppy/optical/network drives can throw, and one
    /// bad root must not cost the technician the whole list.
    /// </summary>
    private IEnumerable<FsEntry> EnumerateRoots() {
        BrowseUserFolders folders;
        try   { folders = _userFolders(); }
        catch (Exception ex) {
            _log($"[FS] roots — user folders unavailable ({ex.GetType().Name}); listing drives only.");
            // The default value leaves every path null, so the user-folder loop below skips them
            // all.
            folders = default;
        }

        var userFolders = new[] {
            ("This PC", ""),
            ("Desktop", folders.Desktop),
            ("Documents", folders.Documents),
            ("Downloads", folders.Downloads),
        };

        // "This PC" names the account.
        string? who = folders.UserName;
        // For a user name X the label becomes "This PC (X)", and the entry's path is replaced with
        // the profile folder.
        userFolders[0] = (who != null && who.Length > 0 ? "This PC (" + who + ")" : "This PC", folders.UserProfile);

        foreach (var (label, path) in userFolders) {
            // This also skips the null paths left by the default fallback.
            if (string.IsNullOrWhiteSpace(path)) continue;

            bool exists;
            try   { exists = System.IO.Directory.Exists(path); }
            catch { exists = false; }
            if (!exists) continue;

            yield return new FsEntry {
                Name = label, Size = 0, ModifiedUnixMs = 0,
                Flags = FsBrowseProtocol.EntryDirectory | FsBrowseProtocol.EntryHasPath,
                FullPath = path,
            };
        }

        DriveInfo[] drives;
        // If the drive query fails, only the user folders are listed.
        try   { drives = DriveInfo.GetDrives(); }
        catch { drives = Array.Empty<DriveInfo>(); }

        // Drives are sorted by name, ignoring case, so "C:\" comes before "D:\".
        foreach (var d in drives.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) {
            string name;
            long   free = 0;
            FsEntry entry;
            // Any failure while building one drive's entry, including IsReady itself, skips just
            // that drive.
            try {
                if (!d.IsReady) continue;
                // Accessing VolumeLabel on an un-ready drive throws; the earlier IsReady guard
                // covers it, but keep them apart so a flaky floppy can't abort the whole list.
                string label;
                try   { label = d.VolumeLabel; } catch { label = ""; }
                // For example, "C:\" becomes "C:".
                string drivePath = d.Name.TrimEnd('\\');
                // The result is "C:  Data" when the drive has a label, or "C:  (Fixed)" with the
                // DriveType name when it has none.
                name = string.IsNullOrWhiteSpace(label)
                    ? $"{drivePath}  ({d.DriveType})"
                    : $"{drivePath}  {label}";
                // For drive entries, the Size field carries the available free space.
                free  = d.AvailableFreeSpace;
                entry = new FsEntry {
                    Name           = name,
                    Size           = free,
                    ModifiedUnixMs = 0,
                    Flags          = FsBrowseProtocol.EntryDirectory | FsBrowseProtocol.EntryHasPath,
                    // The drive's real root.
                    FullPath       = d.RootDirectory.FullName,
                };
            } catch { continue; }

            // C# forbids yield return inside a try that has a catch, so the entry is built inside
            // the try and yielded here.
            yield return entry;
        }
    }

    /// <summary>
    /// Setting AttributesToSkip to 0 overrides the default, which would skip hidden and system
    /// entries. Inaccessible entries are dropped, "." and ".." are excluded, and "*" matches every
    /// name.
    /// </summary>
    private static readonly EnumerationOptions BrowseOptions = new() {
        AttributesToSkip         = 0,
        IgnoreInaccessible       = true,
        RecurseSubdirectories    = false,
        ReturnSpecialDirectories = false,
        MatchType                = MatchType.Simple,
    };

    /// <summary>
    /// Updated from TryHandle without a lock. NextSeq is the next chunk number expected and starts
    /// at 0.
    /// </summary>
    private sealed class PullRequest {
        public int NextSeq;
        public List<string> Paths { get; } = new();
    }
}
