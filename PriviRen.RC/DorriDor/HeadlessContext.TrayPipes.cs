using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using PriviRen.RC;
using PriviRen.RC.Shared;
using DorriDor.Pipes;
using PriviRen.RC.Transfer;

namespace DorriDor
{
    internal partial class HeadlessContext : ApplicationContext
    {
        private static void DducCommandWriterLoop()
        {
            Log("[DDUC-CMD] Writer task started.");
            foreach (var cmd in s_dducCmdQueue.GetConsumingEnumerable())
            {
                var pipe = s_dducCommandPipe;
                if (pipe == null || !pipe.IsConnected) continue;
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes(cmd);
                    byte[] len  = BitConverter.GetBytes(body.Length);
                    pipe.Write(len, 0, 4);
                    pipe.Write(body, 0, body.Length);
                }
                catch (Exception ex)
                {
                    Log($"[DDUC-CMD] write failed ({ex.GetType().Name}: {ex.Message}); dropping pipe ref.");
                    s_dducCommandPipe = null;
                }
            }
        }

        private static void StartLogUpload(string trigger, string note = null,
                                            bool reportToTray = false, string answersRequest = null)
        {
            var s = DDMMSConfig.Current;
            Log($"[LOGUP] Log upload requested ({trigger})" +
                (string.IsNullOrWhiteSpace(note) ? "" : ", note: " + note.Replace('\n', ' ')) + ".");
            // launcher = "DDC": the customer-side launcher.
            LogUpload.UploadAsync(
                "DDC",
                s.DDMMSHost, s.DDMMSPort, s.Serial,
                note,
                Log,
                reportToTray ? PushLogUploadProgress : null,
                answersRequest: answersRequest);
        }

        /// <summary>
        /// Relay a log upload's progress/result to the DDC-Log window as a
        /// DDC-LOGUP/1 command on the DDUC command pipe.
        /// </summary>
        private static void PushLogUploadProgress(LogUploadProgress p)
        {
            string esc(string? s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ');
            SendDducCommand(
                "DDC-LOGUP/1\n" +
                $"STAGE: {p.Stage}\n" +
                $"TEXT: {esc(p.Text)}\n" +
                $"TICKET: {p.Ticket}\n" +
                $"URL: {p.TicketUrl}\n" +
                "\n");
        }

        /// <summary>
        /// Long-running pipe client for the DDUserControl control pipe; each
        /// frame is dispatched by <see cref="HandleControlFrame"/>.
        /// </summary>
        private void ControlPipeLoop()
        {
            Log("[CTRL-PIPE] Control pipe client started.");

            PipeClientLoop.RunFramed(
                "DDUserControl", tag: "[CTRL-PIPE]", maxFrame: 4096,
                isRunning: () => _running, log: Log,
                onFrame: HandleControlFrame,
                connectedLine: "Connected to CybeRix control pipe.");
        }

        /// <summary>
        /// Dispatch one control frame received from the DDUserControl pipe.
        /// </summary>
        private bool HandleControlFrame(byte[] body)
        {
            string cmd = ParseControlCmd(Encoding.UTF8.GetString(body), out string arg);

            if (cmd.Equals("REGEN-ID", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] REGEN-ID received — requesting a new DDR ID.");
                DDMMSConnection.RequestNewId();
            }
            else if (cmd.Equals("RC-DISABLE", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] RC-DISABLE received — turning remote control OFF.");
                SetAcceptConnections(false);
            }
            else if (cmd.Equals("RC-ENABLE", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] RC-ENABLE received — turning remote control ON.");
                SetAcceptConnections(true);
            }
            else if (cmd.Equals("RC-EXIT", StringComparison.OrdinalIgnoreCase))
            {
                HandleCustomerExit(arg);
            }
            else if (cmd.Equals("RC-DISCONNECT", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] RC-DISCONNECT received — dropping the active session, staying online.");
                DisconnectActiveSession();
            }
            else if (cmd.Equals("RC-EMERGENCY-BLOCK", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] RC-EMERGENCY-BLOCK received.");
                EmergencyBlockCurrent();
            }
            else if (cmd.Equals("REVOKE-COMPANY", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] REVOKE-COMPANY received ({arg}).");
                RemoveTrustedCompany(arg);
            }
            else if (cmd.Equals("UNBLOCK-COMPANY", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] UNBLOCK-COMPANY received ({arg}).");
                RemoveBlockedCompany(arg);
            }
            else if (cmd.Equals("UPLOAD-LOGS", StringComparison.OrdinalIgnoreCase))
            {
                // Customer-initiated ticket: the optional note arrives base64-encoded.
                string note = "";
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    try { note = Encoding.UTF8.GetString(Convert.FromBase64String(arg)); }
                    catch { note = ""; }
                }
                Log($"[CTRL-PIPE] UPLOAD-LOGS received ({(note.Length > 0 ? $"{note.Length}-char note" : "no note")}).");
                StartLogUpload("customer ticket from Settings", note, reportToTray: true);
            }
            else if (cmd.Equals("LOGREQ-ANSWER", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] LOGREQ-ANSWER received ({arg}).");
                OnLogRequestAnswer(arg);
            }
            else if (cmd.Equals("GET-TRUSTLIST", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] GET-TRUSTLIST received — pushing current lists.");
                PushTrustListToTray();
            }
            else if (cmd.Equals("SET-UNATTENDED-PW", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] SET-UNATTENDED-PW received.");
                SetUnattendedPw(arg);
            }
            else if (cmd.Equals("CLEAR-UNATTENDED-PW", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] CLEAR-UNATTENDED-PW received.");
                ClearUnattendedPw();
            }
            else if (cmd.Equals("SET-TEMPPW-CFG", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] SET-TEMPPW-CFG received ({arg}).");
                ApplyTempPwConfig(arg);
            }
            else if (cmd.Equals("SET-DIRECT-LANE", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] SET-DIRECT-LANE received ({arg}).");
                ApplyDirectLaneConfig(arg == "1");
            }
            else if (cmd.Equals("SET-XFER-MINFREEGB", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] SET-XFER-MINFREEGB received ({arg}).");
                if (int.TryParse(arg, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 out int xferMinFreeGb))
                    ApplyXferMinFreeGb(xferMinFreeGb);
                else
                    Log("[CTRL-PIPE] SET-XFER-MINFREEGB ignored — not a number; reserve unchanged.");
            }
            else if (cmd.Equals("SET-XFER-ALLOWED", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CTRL-PIPE] SET-XFER-ALLOWED received ({arg}).");
                bool on = arg == "1";
                // Turning transfers back on mid-session is refused; turning
                // them off is always allowed.
                if (on && !s_xferAllowed && _activeDdrStream != null)
                {
                    Log("[CTRL-PIPE] SET-XFER-ALLOWED(on) REFUSED — a remote-control session is in progress. File transfers can only be turned back on between sessions.");
                    PushPwStateToTray();
                    return false;
                }
                ApplyXferAllowed(on);
            }
            else if (cmd.Equals("REGEN-TEMPPW", StringComparison.OrdinalIgnoreCase))
            {
                Log("[CTRL-PIPE] REGEN-TEMPPW received.");
                if (_activeDdrStream != null)
                {
                    Log("[CTRL-PIPE] REGEN-TEMPPW REFUSED — a remote-control session is in progress.");
                }
                else
                {
                    DDMMSConnection.RequestReHello(forceNewPassword: true);
                }
            }
            else if (cmd.Equals("RC-CONSENT", StringComparison.OrdinalIgnoreCase))
            {
                // CMD: RC-CONSENT, ARG: "accept;1"
                string[] parts = (arg ?? "").Split(';');
                string action = parts.Length > 0 && parts[0].Length > 0
                                ? parts[0].ToLowerInvariant() : "decline";
                bool trust = parts.Length > 1 && parts[1] == "1";
                Log($"[CTRL-PIPE] RC-CONSENT received: {action} (trust={trust}).");
                SignalConsentResult(action, trust);
            }
            else if (cmd.Equals("RC-CHAT", StringComparison.OrdinalIgnoreCase))
            {
                // CMD: RC-CHAT, ARG: <base64-utf8> — a chat line from the
                // customer, relayed to DDR.
                string b64 = arg ?? "";
                if (b64.Length == 0)
                {
                    Log("[CHAT] RC-CHAT with empty payload; ignoring.");
                }
                else if (b64.Length > MaxChatBase64Chars)
                {
                    Log($"[CHAT] RC-CHAT — {b64.Length} b64-chars exceeds cap; dropping.");
                }
                else if (ForwardChatToDdr(b64))
                {
                    Log($"[CHAT] RC-CHAT relayed to DDR ({b64.Length} b64-chars).");
                }
                else
                {
                    Log("[CHAT] RC-CHAT dropped — no DDR attached.");
                }
            }
            else if (cmd.Length > 0)
            {
                Log($"[CTRL-PIPE] Unknown control command '{cmd}' — ignoring (forward compat).");
            }
            return true;
        }

        /// <summary>
        /// Parse a control-pipe frame body: a DDUC-CONTROL/ header line, then
        /// CMD/ARG lines in any order; unknown lines are ignored (forward compat).
        /// </summary>
        private static string ParseControlCmd(string body, out string arg)
        {
            string cmd = "";
            string? cmdValue = null;
            arg = "";
            foreach (string raw in body.Split('\n'))
            {
                string line = raw.Trim('\r', ' ');
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    if (cmd.Length == 0) cmd = line;
                    continue;
                }
                string key = line.Substring(0, colon).Trim();
                string val = line.Substring(colon + 1).Trim();
                if (key.Equals("CMD", StringComparison.OrdinalIgnoreCase)) cmdValue = val;
                else if (key.Equals("ARG", StringComparison.OrdinalIgnoreCase)) arg = val;
            }
            if (!cmd.StartsWith("DDUC-CONTROL/", StringComparison.OrdinalIgnoreCase)) return "";
            return cmdValue ?? "";
        }

        /// <summary>
        /// Long-running pipe client that subscribes to DDC's CybeRix
        /// clipboard pipe and forwards the customer's clipboard (file names
        /// and text) to DDR.
        /// </summary>
        private void ClipboardSubscriberPipeLoop()
        {
            Log("[CLIP-PIPE] Clipboard subscriber started.");

            PipeClientLoop.RunFramed(
                "DDUserClipboard", tag: "[CLIP-PIPE]", maxFrame: 1 << 20,
                isRunning: () => _running, log: Log,
                onFrame: body => { ApplyRemoteClipboardFrame(Encoding.UTF8.GetString(body)); return true; },
                connectedLine: "Connected to CybeRix clipboard pipe.",
                onDisconnect: () =>
                {
                    // Stale manifest after DDUC exit — DDR's DDC-Files
                    // window would promise files no peer can serve.
                    s_remoteClipPaths = Array.Empty<string>();
                    s_remoteClipCount = 0;
                    Interlocked.Exchange(ref s_remoteClipBytes, 0L);
                });
        }

        /// <summary>Apply a clipboard-pipe frame body from DDUC.</summary>
        private void ApplyRemoteClipboardFrame(string body)
        {
            string cmd   = "";
            bool   hasFiles = false;
            long   totalBytes = 0;
            int    hdrCount   = 0;
            var    paths  = new List<string>(16);
            bool   hasText = false;
            string? textB64 = null;
            int    textLen = 0;

            foreach (string raw in body.Split('\n'))
            {
                string line = raw.Trim('\r', ' ');
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    if (cmd.Length == 0) cmd = line;
                    continue;
                }
                string key = line.Substring(0, colon).Trim();
                string val = line.Substring(colon + 1).Trim();
                switch (key.ToUpperInvariant())
                {
                    case "HAS-FILES":
                        hasFiles = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "COUNT":
                        int.TryParse(val, out hdrCount);
                        break;
                    case "TOTAL-BYTES":
                        long.TryParse(val, out totalBytes);
                        break;
                    case "PATH":
                        if (!string.IsNullOrEmpty(val)) paths.Add(val);
                        break;
                    case "HAS-TEXT":
                        hasText = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "TEXT-LEN":
                        int.TryParse(val, out textLen);
                        break;
                    case "TEXT":
                        textB64 = val;
                        break;
                }
            }

            if (!cmd.StartsWith("DDUC-CLIPBOARD/", StringComparison.OrdinalIgnoreCase))
            {
                Log($"[CLIP-PIPE] Ignoring frame with unknown command '{cmd}'.");
                return;
            }

            if (!hasFiles || paths.Count == 0)
            {
                int previous = s_remoteClipCount;
                s_remoteClipPaths = Array.Empty<string>();
                s_remoteClipCount = 0;
                Interlocked.Exchange(ref s_remoteClipBytes, 0L);
                if (previous != 0) Log("[CLIP-PIPE] Customer clipboard: no files.");
            }
            else
            {
                int count = paths.Count;
                s_remoteClipPaths = paths;
                s_remoteClipCount = count;
                Interlocked.Exchange(ref s_remoteClipBytes, totalBytes);
                Log($"[CLIP-PIPE] Customer clipboard: {count} entries, {totalBytes} B "
                    + $"(hdr-count={hdrCount}).");
            }

            // Forward the manifest to DDR — names only.
            ForwardClipManifestToDdr(s_remoteClipPaths);

            // Forward the text clipboard, if any.
            if (hasText && !string.IsNullOrEmpty(textB64))
            {
                // Oversized clipboard text is dropped rather than forwarded.
                const int MaxAcceptedB64 = 349541;
                if (textB64.Length > MaxAcceptedB64)
                {
                    Log($"[CLIP-PIPE] Customer text {textB64.Length} b64-chars exceeds cap — dropping.");
                    return;
                }
                if (ForwardClipTextToDdr(textB64))
                    Log($"[CLIP-PIPE] Customer text: {textLen} UTF-8 bytes → DDR.");
            }
        }

        /// <summary>
        /// Forward an RC_CLIPTEXT message to DDR.
        /// </summary>
        private bool ForwardClipTextToDdr(string base64)
        {
            return s_tx.SendCommand("RC_CLIPTEXT|" + base64);
        }

        /// <summary>
        /// Forward an RC_CHAT message to DDR.
        /// </summary>
        private bool ForwardChatToDdr(string base64)
        {
            return s_tx.SendCommand("RC_CHAT|" + base64);
        }

        /// <summary>
        /// Build an RC_RCLIP_MANIFEST: a newline-separated list of leaf file
        /// names, base64-encoded into the command payload. One leaf name
        /// per line so the DDR-side parser reads them back cleanly.
        /// Returns true on a successful send.
        /// </summary>
        private bool ForwardClipManifestToDdr(IReadOnlyList<string> paths)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                int n = Math.Min(paths.Count, 200);    // sanity cap for the wire
                for (int i = 0; i < n; i++)
                {
                    string leaf;
                    try { leaf = Path.GetFileName(paths[i].TrimEnd('\\', '/')); }
                    catch { leaf = paths[i]; }
                    if (string.IsNullOrEmpty(leaf)) leaf = paths[i];
                    if (i > 0) sb.Append('\n');
                    sb.Append(leaf);
                }
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
                return s_tx.SendCommand("RC_RCLIP_MANIFEST|" + b64);
            }
            catch (Exception ex) { Log($"[CLIP-PIPE] Build manifest for DDR failed: {ex.Message}"); return false; }
        }

        // Send RC_PULL_NONE to DDR, preceded by an RC_PULL_NONE_WHY line that
        // carries the code and the reason.
        private bool SendPullNoneToDdr(string code, string why)
        {
            try { s_tx.SendCommand("RC_PULL_NONE_WHY|" + code + "|" + (why ?? "").Replace('|', '/')); }
            catch { }
            return s_tx.SendCommand("RC_PULL_NONE");
        }

        /// <summary>
        /// Capture the customer's identity and folder paths from a DDUC hello
        /// body (KEY: value lines; unknown keys ignored).
        /// </summary>
        private static void ParseDducHello(string body)
        {
            foreach (string raw in body.Split('\n'))
            {
                string line = raw.Trim('\r', ' ');
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                string val = line.Substring(colon + 1).Trim();
                switch (key.ToUpperInvariant())
                {
                    case "USERNAME":
                        s_dducUsername = val;
                        break;
                    case "USER-PROFILE":
                        s_dducUserProfile = val;
                        break;
                    case "DOWNLOADS":
                        s_dducDownloads = val;
                        break;
                    case "DOCUMENTS":
                        s_dducDocuments = val;
                        break;
                    case "PUBLIC-DOWNLOADS":
                        s_dducPublicDownloads = val;
                        break;
                }
            }
        }

        // The install root: the parent of the folder this executable runs from.
        private static string? RcInstallRoot()
        {
            try
            {
                string? exeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
                if (string.IsNullOrEmpty(exeDir)) return null;
                string? root = Path.GetDirectoryName(exeDir);
                return string.IsNullOrEmpty(root) ? null : root;
            }
            catch { return null; }
        }

        private static bool LooksLikeRealInstall(string root)
        {
            try { return File.Exists(Path.Combine(root, "DDService", "DDService.exe")); }
            catch { return false; }
        }

        /// <summary>
        /// Staging folder for an update payload: &lt;install root&gt;\&lt;commit&gt;.
        /// Null when the token is not a commit id, this is not a deployed
        /// install, the path would leave the install root, or that commit is
        /// already sealed in the version store.
        /// </summary>
        private static string? ResolveUpdateStagingRoot(string commitId)
        {
            if (!TransferProtocol.IsCommitToken(commitId)) return null;
            string? root = RcInstallRoot();
            if (root == null) return null;
            if (!LooksLikeRealInstall(root))
            {
                Log("[CLIP] update payload offered but this is not a deployed install — staging to the normal inbox instead.");
                return null;
            }
            string staging = Path.GetFullPath(Path.Combine(root, commitId));
            if (!PathSafety.IsInside(Path.GetFullPath(root), staging))
            {
                Log("[CLIP] update staging path escaped the install root — refusing.");
                return null;
            }
            if (VersionStore.IsSealed(staging))
            {
                Log("[CLIP] commit " + commitId + " is ALREADY in the version store and sealed — refusing to overwrite it. If this really is a different build, it needs a different commit (commit your changes, or delete the folder to replace it).");
                return null;
            }
            return staging;
        }

        /// <summary>
        /// Pick the folder an incoming transfer lands in: the update staging
        /// folder (sender flag 0x80), the operator's chosen folder (sender flag
        /// 0x100), or the clipboard inbox.
        /// </summary>
        private static string? ResolveReceiveRoot(string destFolderToken, int senderFlags, out string? updateCommit)
        {
            updateCommit = null;
            if ((senderFlags & 0x80) != 0 && !string.IsNullOrEmpty(destFolderToken))
            {
                string? staging = ResolveUpdateStagingRoot(destFolderToken);
                if (staging != null)
                {
                    updateCommit = destFolderToken;
                    ClearPendingUpdateMarker();
                    Log($"[CLIP] RC UPDATE payload for commit {destFolderToken} — staging at {staging}.");
                    return staging;
                }
            }
            if ((senderFlags & 0x100) != 0 && !string.IsNullOrEmpty(destFolderToken))
            {
                string? chosen = PathSafety.NormalizeRooted(destFolderToken);
                if (chosen != null && Directory.Exists(chosen))
                {
                    Log("[CLIP] destination chosen by the operator: " + chosen);
                    return chosen;
                }
                Log("[CLIP] operator's destination '" + destFolderToken + "' is unusable (gone, or not a real folder) — falling back to the normal inbox.");
                return ResolveClipboardInboxRoot(null);
            }
            return ResolveClipboardInboxRoot(destFolderToken);
        }

        private static void ClearPendingUpdateMarker()
        {
            try
            {
                string? root = RcInstallRoot();
                if (root == null) return;
                string marker = Path.Combine(root, PendingUpdateMarker);
                if (File.Exists(marker))
                {
                    File.Delete(marker);
                    Log("[CLIP] previous update ready-marker withdrawn.");
                }
            }
            catch (Exception ex) { Log("[CLIP] could not withdraw the previous ready-marker (" + ex.GetType().Name + ")."); }
        }

        private static bool VerifyStagedUpdate(string stagedDir, string commitId)
            => VerifyStagedUpdate(stagedDir, commitId, out _, out _);

        /// <summary>
        /// Check every signable binary in a staged update against the pinned
        /// signing key, then seal the folder in the version store.
        /// <paramref name="couldNotCheck"/> tells a check that could not run
        /// apart from one that failed; <paramref name="why"/> says why it did not pass.
        /// </summary>
        private static bool VerifyStagedUpdate(string stagedDir, string commitId, out bool couldNotCheck, out string why)
        {
            couldNotCheck = false;
            why = "";
            try
            {
                var files = new List<string>(CodeSignature.SignableFiles(stagedDir));
                if (!CodeSignature.VerifyAll(files, out why, out couldNotCheck))
                {
                    if (couldNotCheck)
                    {
                        Log("[CLIP] update " + commitId + " — the signature check could not be RUN: " + why);
                        Log("[CLIP] the staged files remain at " + stagedDir + " and are NOT marked ready. Nothing has been judged: this is a fault on this machine, not a verdict on the build.");
                        Log("[CLIP] " + DotNetRuntime.PinReport());
                        return false;
                    }
                    Log("[CLIP] update " + commitId + " REFUSED — signature check FAILED: " + why);
                    Log("[CLIP] the staged files remain at " + stagedDir + " but are NOT marked ready, so nothing will install them. This is what a tampered or foreign build looks like.");
                    return false;
                }
                Log($"[CLIP] update {commitId} — {files.Count} binaries verified against the pinned signing key.");
                if (VersionStore.Seal(stagedDir, out string sealWhy))
                    Log("[CLIP] update " + commitId + " sealed — the store can now detect if it is altered.");
                else
                    Log($"[CLIP] update {commitId} could NOT be sealed ({sealWhy}) — it will install, "
                        + "but will not be usable as a rollback target.");
                return true;
            }
            catch (Exception ex)
            {
                couldNotCheck = true;
                why = ex.GetType().Name + ": " + ex.Message;
                Log($"[CLIP] update {commitId} — signature check ERROR ({ex.GetType().Name}: {(string.IsNullOrEmpty(ex.Message) ? "(no message)" : ex.Message)}). "
                    + "Nothing was staged and nothing was judged.");
                return false;
            }
        }

        private static void WritePendingUpdateMarker(string commitId)
        {
            try
            {
                string? root = RcInstallRoot();
                if (root == null) return;
                File.WriteAllText(Path.Combine(root, PendingUpdateMarker), commitId + Environment.NewLine);
                Log("[CLIP] update " + commitId + " staged and marked READY — run Apply-Update.bat on this machine to install it.");
            }
            catch (Exception ex)
            {
                Log($"[CLIP] update {commitId} staged but the ready-marker could not be written "
                    + $"({ex.GetType().Name}) — Apply-Update.bat will NOT see it.");
            }
        }

        // ═══ DDC-INBOX FOLDER-TOKEN RESOLUTION ═══
        // Incoming clipboard data is filed into a job subfolder named from DDC's
        // dest-folder token: a fresh token mints a NEW timestamp folder; the SAME
        // token on a later batch lands in the SAME folder, so a multi-batch drop
        // collects into one folder.
        //
        // Lookup order: the in-process token->folder map, then the marker file
        // (JobTokenMarkerFile) left in each job folder, so a token still resolves
        // after this process restarts. A token longer than 64 chars or holding
        // characters other than ASCII letters, digits, '-' and '_' is ignored.
        private static string? ResolveClipboardInboxRoot(string? destFolderToken = null)
        {
            // Validate the token before it can become part of a path.
            if (!string.IsNullOrEmpty(destFolderToken))
            {
                bool ok = destFolderToken!.Length <= 64;
                if (ok)
                    foreach (char c in destFolderToken)
                        if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) { ok = false; break; }
                if (!ok)
                {
                    Log($"[CLIP] ignoring malformed dest-folder token ({destFolderToken!.Length} chars).");
                    destFolderToken = null;
                }
            }

            if (!string.IsNullOrEmpty(destFolderToken))
            {
                // (1) Process map, then (2) the marker files on disk.
                if (s_inboxFolderByToken.TryGetValue(destFolderToken!, out var remembered)
                    && Directory.Exists(remembered))
                    return remembered;

                string? onDisk = FindInboxFolderByToken(destFolderToken);
                if (onDisk != null)
                {
                    s_inboxFolderByToken[destFolderToken] = onDisk;
                    Log($"[CLIP] continuing job into existing folder: {onDisk}");
                    return onDisk;
                }
            }

            // No valid token, or its folder is gone: mint a new folder, and mark
            // the token into it so a later batch resumes it.
            string folder = MintClipboardInboxRoot();
            if (!string.IsNullOrEmpty(destFolderToken))
            {
                s_inboxFolderByToken[destFolderToken!] = folder;
                try
                {
                    Directory.CreateDirectory(folder);
                    // Hidden, so it doesn't show up as a file in the download folder.
                    File.WriteAllText(Path.Combine(folder, JobTokenMarkerFile), destFolderToken!);
                    try { File.SetAttributes(Path.Combine(folder, JobTokenMarkerFile), FileAttributes.Hidden); }
                    catch { /* cosmetic — do not fail the create over it */ }
                }
                catch (Exception ex) { Log($"[CLIP] could not write job marker ({ex.GetType().Name}) — a resume may land in a new folder."); }
            }
            return folder;
        }

        /// <summary>
        /// Scan the inbox roots for a folder whose token marker matches, newest
        /// first, looking at the 50 most recently written subfolders per root.
        /// </summary>
        private static string? FindInboxFolderByToken(string token)
        {
            foreach (string baseDir in CandidateInboxBases())
            {
                try
                {
                    if (!Directory.Exists(baseDir)) continue;
                    var newestFirst = new DirectoryInfo(baseDir).GetDirectories()
                        .OrderByDescending(d => d.LastWriteTimeUtc).Take(50);
                    foreach (var d in newestFirst)
                    {
                        string marker = Path.Combine(d.FullName, JobTokenMarkerFile);
                        if (!File.Exists(marker)) continue;
                        if (string.Equals(File.ReadAllText(marker).Trim(), token, StringComparison.Ordinal))
                            return d.FullName;
                    }
                }
                catch (Exception) { /* an unreadable root just does not contribute */ }
            }
            return null;
        }

        /// <summary>Inbox base roots, in the order <see cref="MintClipboardInboxRoot"/>
        /// prefers them: the customer's Downloads folder, then the fixed fallback folder.</summary>
        private static IEnumerable<string> CandidateInboxBases()
        {
            var dl = s_dducDownloads;
            if (!string.IsNullOrEmpty(dl)) yield return Path.Combine(dl!, "PriviRen", "RC");
            yield return @"C:\PriviRen\DDC-Inbox";
        }

        // A timestamped job folder under the customer's Downloads, or under the
        // fixed fallback root when DDUC has not reported a Downloads folder.
        private static string MintClipboardInboxRoot()
        {
            string ts  = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string dl  = s_dducDownloads;
            string dir;
            if (!string.IsNullOrEmpty(dl))
                dir = Path.Combine(dl!, "PriviRen", "RC", ts);
            else
                dir = Path.Combine(@"C:\PriviRen\DDC-Inbox", ts);
            return UniqueInboxDir(dir);
        }

        /// <summary>
        /// Return <paramref name="dir"/>, or dir_2, dir_3, … — the first name not
        /// already taken, so two transfers starting in the same second do not
        /// share a folder.
        /// </summary>
        private static string UniqueInboxDir(string dir)
        {
            if (!Directory.Exists(dir)) return dir;
            for (int n = 2; ; n++)
            {
                string candidate = $"{dir}_{n}";
                if (!Directory.Exists(candidate)) return candidate;
            }
        }

        /// <summary>
        /// SNAPSHOT (0x0B) for a peer below protocol 3, SNAPSHOT_FLAGS (0x0E)
        /// for a protocol-3+ peer.
        /// </summary>
        private static byte SnapshotPacketType()
            => s_ddrCaps.Protocol < 3
                ? RcPacket.SnapshotLegacy
                : RcPacket.Snapshot;

        private void SendSnapshot(Bitmap bmp)
        {
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            byte[] png = ms.ToArray();

            int payload = 4 + png.Length;
            byte[] packet = new byte[payload];
            BitConverter.GetBytes((ushort)bmp.Width).CopyTo(packet, 0);
            BitConverter.GetBytes((ushort)bmp.Height).CopyTo(packet, 2);
            Buffer.BlockCopy(png, 0, packet, 4, png.Length);
            byte pktType = SnapshotPacketType();
            SendDataFrame(pktType, packet, payload);
            Log($"[SNAPSHOT] sent type-{pktType} {bmp.Width}x{bmp.Height} {png.Length}B PNG");
        }

        /// <summary>
        /// If the viewer reported dimensions, return an aspect-preserving,
        /// mod-16 sized downscale that fits them.
        ///
        /// Returns the input bitmap unchanged if no viewer dims are known,
        /// the captured image already fits, the saving would be small, or a
        /// downscale would be tiny. Caller is responsible for disposing both
        /// the original and any new bitmap. `scale` is set to the downscale
        /// ratio applied (or 1.0 if none).
        /// </summary>
        private Bitmap MaybeResizeForViewer(Bitmap bmp, out double scale)
        {
            scale = 1.0;
            int srcW = bmp.Width, srcH = bmp.Height;

            // Refresh the native screen bounds (used to scale input) and the
            // encoded-dims cache on EVERY call, before any early return, so a
            // mid-session display resolution change is picked up.
            int prevNatW = _screenBounds.Width;
            int prevNatH = _screenBounds.Height;
            if (srcW > 0 && srcH > 0 && (srcW != prevNatW || srcH != prevNatH))
            {
                Log($"[RESOLUTION] Native screen {_screenBounds.Width}x{_screenBounds.Height} -> {srcW}x{srcH}; refreshing input-scale bounds (was stale across the change).");
                _screenBounds = new Rectangle(_screenBounds.Left, _screenBounds.Top, srcW, srcH);
            }
            s_lastEncodedW = srcW;
            s_lastEncodedH = srcH;

            int vw = s_viewerW, vh = s_viewerH;

            Bitmap output = bmp;
            if (vw > 0 && vh > 0 && srcW > 0 && srcH > 0)
            {
                // If the source is already at or below the viewer's reported
                // size, no useful downscale — the viewer's canvas is at least
                // as big.
                if (vw < srcW || vh < srcH)
                {
                    double srcAspect = (double)srcW / srcH;
                    int dstW = Math.Min(srcW, vw);
                    int dstH = (int)Math.Round(dstW / srcAspect);
                    // Clamp the second axis too — if the height-driven shape
                    // is taller than the viewer, re-scale from there.
                    if (dstH > vh) {
                        dstH = vh;
                        dstW = (int)Math.Round(dstH * srcAspect);
                    }
                    // Codecs need mod-16 for clean MB alignment; shave down
                    // a couple px rather than introduce blur seams at the
                    // right/bottom edges.
                    dstW &= ~15;
                    dstH &= ~15;

                    // Only resize if we'd actually save meaningful area, and
                    // skip pathologically tiny captures.
                    if ((srcW - dstW) > 16 || (srcH - dstH) > 16)
                    {
                        if (dstW >= 64 && dstH >= 64)
                        {
                            scale = (double)dstW / srcW;
                            s_lastEncodedW = dstW;
                            s_lastEncodedH = dstH;

                            var scaled = new Bitmap(dstW, dstH, PixelFormat.Format32bppArgb);
                            using (var g = Graphics.FromImage(scaled))
                            {
                                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                                g.DrawImage(bmp, new Rectangle(0, 0, dstW, dstH));
                            }

                            output = scaled;
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Parse the RC_SHARPEN env var: a sharpening amount clamped to
        /// 0..100; 50 when unset or not a number.
        /// </summary>
        private static int ParseSharpenEnv()
        {
            string? raw = Environment.GetEnvironmentVariable("RC_SHARPEN");

            if (!int.TryParse(raw, out int v)) return 50;
            if (v < 0) return 0;
            if (v > 100) return 100;
            return v;
        }
    }  // class HeadlessContext
}  // namespace DorriDor
