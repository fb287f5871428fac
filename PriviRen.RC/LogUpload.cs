#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;

namespace PriviRen.RC;

/// <summary>
/// One-click log upload to the support broker (the "LOGUP" role).
///
/// This is a SHORT-LIVED, user-initiated CONNECTION: collect files → check size → zip →
/// SHA-256 → TLS with a pinned broker certificate → send header + body → wait for the
/// broker's answer → close. It is deliberately NOT a persistent session.
/// </summary>
public static class LogUpload
{
    private static readonly IReadOnlyList<string> DdcModules =
        PriviRen.RC.Shared.RcModules.DdcLogs;

    private static readonly IReadOnlyList<string> DdrModules =
        PriviRen.RC.Shared.RcModules.DdrLogs;

    // Upload stages reported to the operator UI / tray balloon.
    public const string StageZipping = "ZIPPING";
    public const string StageUploading = "UPLOADING";
    public const string StageVerified = "VERIFIED";
    public const string StageFailed = "FAILED";

    /// <summary>Hard wire cap for one upload (40 MB).</summary>
    public const int MaxUploadBytes = 40 * 1024 * 1024;

    /// <summary>Longer notes are truncated, not rejected (a chatty customer must never
    /// lose a log upload over their own text).</summary>
    public const int MaxNoteChars = 1000;

    /// <summary>Per log file: files up to 10 MB are included whole. A larger file is
    /// tail-truncated — the NEWEST bytes are what matter for "what just happened" —
    /// and the zipped file starts with a visible marker line so an operator never mistakes
    /// a partial file for a whole one.</summary>
    public const long MaxPerFileBytes = 10L * 1024 * 1024;

    /// <summary>Raw-byte budget for the whole bundle (compression usually makes the final
    /// zip far smaller). Files are taken NEWEST-first and added until the budget is spent.</summary>
    public const long MaxTotalRawBytes = 150L * 1024 * 1024;

    /// <summary>Only one upload at a time per process. The button can be clicked twice;
    /// the second click is refused.</summary>
    private static int s_busy;

    private static string? s_machineId;

    private static string LogDir() => AsyncFileLog.LogDirectory;

    /// <summary>
    /// Collect today's + yesterday's logs for this role's modules, newest first, within the
    /// size budget, into a single zip in %TEMP%. Returns the zip path, or null if there is
    /// nothing to send. A file that fails to read is skipped and logged.
    /// </summary>
    public static string? CollectLogsZip(string uploadRole, Action<string> log)
    {
        // Returning null here (and on every other failure below) means the caller has nothing to
        // upload; no zip file is left behind.
        string dir = LogDir();
        if (!Directory.Exists(dir))
        {
            log($"[LOGUP] No log directory at {dir} — nothing to upload.");
            return null;
        }

        // Today + yesterday, so an overnight session's tail still ships.
        string[] stamps =
        {
            DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };

        // Any role other than "DDR" in any letter case falls back to the DDC module list,
        // including an empty or unknown role.
        var modules = uploadRole.Equals("DDR", StringComparison.OrdinalIgnoreCase) ? DdrModules : DdcModules;
        var candidates = new List<string>();
        // "*.log*" also matches rotated names such as "x.log.1". The module name must be followed
        // by "_", so a module whose name is a prefix of another module's name does not pick up
        // that module's files.
        foreach (string path in Directory.EnumerateFiles(dir, "*.log*"))
        {
            string name = Path.GetFileName(path);
            bool moduleMatch = false;
            foreach (string m in modules)
                if (name.StartsWith(m + "_", StringComparison.OrdinalIgnoreCase)) { moduleMatch = true; break; }
            if (!moduleMatch) continue;
            bool dateMatch = false;
            foreach (string s in stamps)
                if (name.Contains(s, StringComparison.OrdinalIgnoreCase)) { dateMatch = true; break; }
            if (dateMatch) candidates.Add(path);
        }
        if (candidates.Count == 0)
        {
            log($"[LOGUP] No {uploadRole} logs for today/yesterday in {dir} — nothing to upload.");
            return null;
        }

        // Newest write first.
        candidates.Sort((a, b) =>
        {
            try
            {
                DateTime da = File.GetLastWriteTimeUtc(a), db = File.GetLastWriteTimeUtc(b);
                return db.CompareTo(da);
            }
            catch { return 0; }
        });

        // The timestamp plus a GUID gives every bundle its own name, so repeated clicks never
        // overwrite an earlier zip.
        string zipPath = Path.Combine(Path.GetTempPath(),
            $"rc-logs-{uploadRole}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip".ToLowerInvariant());

        int included = 0, skipped = 0;
        try
        {
            using var zipStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Create);
            long budget = MaxTotalRawBytes;

            foreach (string path in candidates)
            {
                try
                {
                    // The budget only ever shrinks, so once it drops below 64 KB every remaining
                    // file is skipped and logged.
                    if (budget < 64L * 1024)
                    {
                        // Log it: a silently short bundle looks like the whole story.
                        skipped++;
                        log($"[LOGUP] Skipped '{Path.GetFileName(path)}': bundle budget exhausted.");
                        continue;
                    }
                    var entry = zip.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal);
                    entry.LastWriteTime = File.GetLastWriteTime(path);
                    // The shared open lets the logger keep writing to, rotating or deleting the
                    // file while it is being zipped.
                    using var src = OpenSharedRead(path);
                    using var dst = entry.Open();
                    long length = src.Length;
                    // Example: a 25 MB file with 150 MB of budget left gives take = 10 MB, so only
                    // its last 10 MB are sent. A 2 MB file with only 1 MB of budget left gives
                    // take = 1 MB.
                    long take = Math.Min(Math.Min(length, MaxPerFileBytes), budget);
                    bool tail = take < length;
                    if (tail)
                    {
                        // After the seek, the rest of the partial first line is skipped, so
                        // slightly fewer than take bytes follow. If no newline comes after the
                        // seek point, only the marker is written.
                        src.Seek(length - take, SeekOrigin.Begin);
                        int b;
                        do { b = src.ReadByte(); } while (b != -1 && b != '\n'); // align to a full line
                        string marker = $"[PriviRen RC] TRUNCATED — original file {length / 1048576.0:F1} MB; " +
                                        $"showing the last {take / 1048576.0:F1} MB.{Environment.NewLine}";
                        byte[] mb = Encoding.UTF8.GetBytes(marker);
                        dst.Write(mb, 0, mb.Length);
                        log($"[LOGUP] '{Path.GetFileName(path)}' is {length / (1024 * 1024)} MB " +
                            $"— sending the last {take / (1024 * 1024)} MB.");
                    }
                    // This copies from the current position to the end of the stream, so bytes
                    // appended after Length was read are included too. The budget is charged with
                    // take, not with the count actually copied.
                    src.CopyTo(dst);
                    budget -= take;
                    included++;
                }
                catch (Exception ex)
                {
                    skipped++;
                    log($"[LOGUP] Skipped '{Path.GetFileName(path)}': {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            log($"[LOGUP] Zip failed: {ex.Message}");
            TryDelete(zipPath);
            return null;
        }

        // The zip exists but has no entries; it is removed rather than sent empty.
        if (included == 0)
        {
            log("[LOGUP] Every candidate log failed to read — upload aborted.");
            TryDelete(zipPath);
            return null;
        }

        // The using declarations ended with the try block, so the archive has been finalised and
        // closed before its size is read here.
        long zipSize = new FileInfo(zipPath).Length;
        log($"[LOGUP] Bundled {included} {uploadRole} log file(s)" +
            (skipped > 0 ? $" ({skipped} skipped)" : "") +
            $" → {zipSize / 1024} KB zipped.");
        return zipPath;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// This machine's stable identity: on Linux a keyed hash of /etc/machine-id, on Windows
    /// the MachineGuid, otherwise a GUID kept in a ProgramData file (or, failing that, a
    /// fresh GUID for this process).
    /// </summary>
    public static string MachineId()
    {
        // The first identity found is cached and returned unchanged for the rest of the process
        // lifetime.
        if (!string.IsNullOrEmpty(s_machineId)) return s_machineId!;
        if (OperatingSystem.IsLinux())
        {
            try
            {
                // The raw machine-id is never used as is. A malformed file falls through to the
                // other sources.
                string? linuxId = LinuxMachineId(File.ReadAllText("/etc/machine-id"));
                if (linuxId != null) return s_machineId = linuxId;
            }
            catch { }
        }
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string g && !string.IsNullOrWhiteSpace(g))
                    return s_machineId = g.Trim();
            }
            catch { }
        }
        try
        {
            // If the file cannot be created or read, this falls through to the per-process GUID
            // below.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriviRen", "RC");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "machine-id");
            if (File.Exists(path))
            {
                string id = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file is treated as absent and overwritten with a
                // fresh GUID.
                if (id.Length > 0) return s_machineId = id;
            }
            string fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, fresh);
            return s_machineId = fresh;
        }
        catch { }
        // This last resort differs on every process start, so the broker sees a new machine each
        // run.
        return s_machineId = Guid.NewGuid().ToString("N");
    }

    /// <summary>The side-effect-free Linux machine identity derivation.</summary>
    public static string? LinuxMachineId(string fileText)
    {
        // A valid machine-id is 32 hex characters, which is 16 bytes. Any other length, or any
        // non-hex character, returns null.
        string id = fileText.Trim();
        if (id.Length != 32) return null;
        byte[] machineUuid;
        try { machineUuid = Convert.FromHexString(id); }
        catch (FormatException) { return null; }
        var context = Encoding.ASCII.GetBytes("PriviRen.RC.MachineId");
        // The machine UUID is the HMAC key and the fixed context string is the message. The output
        // cannot be turned back into the machine-id.
        byte[] identity = HMACSHA256.HashData(machineUuid, context);
        // The first 16 bytes of the 32-byte MAC become 32 lowercase hex characters, giving 38
        // characters in all.
        return "linux-" + Convert.ToHexString(identity, 0, 16).ToLowerInvariant();
    }

    private static FileStream OpenSharedRead(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);

    /// <param name="updateCommit">
    /// Optional deploy correlation; an operator upload leaves it null and no such
    /// field is sent.
    /// </param>
    public static async Task<LogUploadResult> UploadAsync(
        string uploadRole,
        string host,
        int port,
        string serial,
        string note,
        Action<string> log,
        Action<LogUploadProgress>? progress = null,
        CancellationToken ct = default,
        string? updateCommit = null,
        string? updatePhase = null,
        string? answersRequest = null)
    {
        // Every failure reports the FAILED stage to the UI before returning, so a progress
        // listener never stops at ZIPPING or UPLOADING.
        LogUploadResult Fail(string customerText)
        {
            progress?.Invoke(new LogUploadProgress { Stage = StageFailed, Text = customerText });
            return new LogUploadResult { Ok = false, Message = customerText };
        }

        // A refused second call returns before the try block, so its finally never runs and the
        // flag stays owned by the running upload.
        if (Interlocked.Exchange(ref s_busy, 1) == 1)
        {
            log("[LOGUP] An upload is already running — ignoring this request.");
            return Fail("An upload is already in progress. Please wait for it to finish.");
        }

        string? zipPath = null;
        try
        {
            progress?.Invoke(new LogUploadProgress
                { Stage = StageZipping, Text = "Zipping logs." });

            // The token only stops the collection from starting; once it runs, the collection is
            // not interrupted.
            zipPath = await Task.Run(() => CollectLogsZip(uploadRole, log), ct).ConfigureAwait(false);
            if (zipPath == null)
                return Fail("There were no recent log files to send.");

            long size = new FileInfo(zipPath).Length;
            // The 40 MB cap applies to the compressed zip, not to the up to 150 MB of raw log
            // bytes.
            if (size > MaxUploadBytes)
            {
                log($"[LOGUP] Bundle is {size / (1024 * 1024)} MB — over the {MaxUploadBytes / (1024 * 1024)} MB " +
                    $"cap. Upload aborted; collect these logs by hand.");
                return Fail($"The logs are too large to send automatically ({size / (1024 * 1024)} MB).");
            }

            // Hash the zip we are about to send, so the broker can confirm the exact
            // bytes are what arrive.
            string sha;
            using (var hashStream = OpenSharedRead(zipPath))
            {
                // 32 digest bytes become a 44-character Base64 string.
                byte[] digest = await SHA256.HashDataAsync(hashStream, ct).ConfigureAwait(false);
                sha = Convert.ToBase64String(digest);
            }

            // The network part gets at most three minutes.
            using var operationTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The three minutes cover DNS, connect, TLS, sending and the reply. Zipping and
            // hashing are outside it. Expiry surfaces as OperationCanceledException.
            operationTimeout.CancelAfter(TimeSpan.FromMinutes(3));
            var operationToken = operationTimeout.Token;

            progress?.Invoke(new LogUploadProgress
                { Stage = StageUploading, Text = "Uploading logs." });

            // Connect — own TCP session, never the persistent one.
            var addrs = await Dns.GetHostAddressesAsync(host, operationToken).ConfigureAwait(false);
            if (addrs.Length == 0)
            {
                log($"[LOGUP] Could not resolve {host}.");
                return Fail("Could not reach the PriviRen server (name lookup failed).");
            }
            using var tcp = new System.Net.Sockets.TcpClient { NoDelay = true };
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(operationToken))
            {
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                // Only the first resolved address is tried, with its own 15-second limit inside
                // the three minutes.
                await tcp.ConnectAsync(addrs[0], port, connectTimeout.Token).ConfigureAwait(false);
            }
            log($"[LOGUP] Connected to {addrs[0]}:{port} — uploading {uploadRole} logs ({size / 1024} KB)…");

            // Acceptance rests solely on BrokerPin.Check; the errors argument is not consulted.
            using var ssl = new SslStream(tcp.GetStream(), false,
                (sender, certificate, chain, errors) => BrokerPin.Check(certificate, "[LOGUP]", log));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, operationToken).ConfigureAwait(false);

            // Identity + framing. ROLE is the transfer protocol; UPLOAD-ROLE is which
            // module family the logs come from — a DDR box sends UPLOAD-ROLE=DDR.
            var fields = new List<(string key, string value)>
            {
                ("ROLE", "LOGUP"),
                ("SERIAL", serial),
                ("MACHINE-ID", MachineId()),
                ("UPLOAD-ROLE", uploadRole),
                ("HOST", SafeHostName()),
                ("SIZE", size.ToString(CultureInfo.InvariantCulture)),
                ("SHA256", sha),
            };
            // A note that is empty or only whitespace sends no NOTE-B64 field at all.
            if (!string.IsNullOrWhiteSpace(note))
            {
                string trimmed = note.Trim();
                if (trimmed.Length > MaxNoteChars) trimmed = trimmed.Substring(0, MaxNoteChars);
                // Base64 keeps line breaks and any other characters the customer typed out of the
                // header text.
                fields.Add(("NOTE-B64", Convert.ToBase64String(Encoding.UTF8.GetBytes(trimmed))));
            }
            // Deploy correlation, when given.
            if (!string.IsNullOrWhiteSpace(updateCommit))
            {
                // UPDATE-PHASE is sent only together with UPDATE-COMMIT; a phase given alone is
                // dropped.
                fields.Add(("UPDATE-COMMIT", updateCommit.Trim()));
                if (!string.IsNullOrWhiteSpace(updatePhase))
                    fields.Add(("UPDATE-PHASE", updatePhase.Trim()));
            }
            // The log request this upload answers, when given.
            if (!string.IsNullOrWhiteSpace(answersRequest))
                fields.Add(("LOG-REQUEST", answersRequest.Trim()));

            // The header goes out in full before any body byte, so SIZE and SHA256 arrive ahead of
            // the data they describe.
            await SendMessageAsync(ssl, "DDMMS-HELLO/1", fields, operationToken).ConfigureAwait(false);

            // Body. The broker may answer without reading it all (over-size etc.), so a
            // write failure here is not fatal — go read the answer.
            bool writeBroke = false;
            try
            {
                using var body = OpenSharedRead(zipPath);
                await body.CopyToAsync(ssl, 64 * 1024, operationToken).ConfigureAwait(false);
                await ssl.FlushAsync(operationToken).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                // Only IOException counts as a broken write. Any other exception goes to the
                // general handler below.
                writeBroke = true;
                log($"[LOGUP] The connection broke while sending: {e.Message}");
            }

            // The broker's verdict decides what the customer sees.
            (string Header, Dictionary<string, string> Fields)? reply = null;
            try
            {
                // A read failure is tolerated only when the write already broke; otherwise it
                // reaches the general handler.
                reply = await ReadMessageAsync(ssl, operationToken).ConfigureAwait(false);
            }
            catch (IOException) when (writeBroke)
            {
                // Already logged above; fall through to the "no answer" path.
            }
            // A null reply means the stream ended without a message.
            if (reply == null)
            {
                if (writeBroke)
                {
                    log($"[LOGUP] The connection broke while sending and the broker left no answer.");
                    return Fail("Your logs could not be sent because the connection to the PriviRen server " +
                        "was lost. If you sent logs a moment ago, please wait a few minutes " +
                        "before trying again. Otherwise, check your internet connection and try again.");
                }
                log($"[LOGUP] Broker closed the connection without acknowledging the upload.");
                return Fail("The server closed the connection before confirming receipt.");
            }

            // This is a prefix match, so an ACK header carrying a version suffix is still
            // accepted.
            if (reply.Value.Header.StartsWith("DDMMS-LOG-ACK", StringComparison.OrdinalIgnoreCase))
            {
                reply.Value.Fields.TryGetValue("STORED", out var stored);
                reply.Value.Fields.TryGetValue("TICKET", out var ticket);
                reply.Value.Fields.TryGetValue("TICKET-URL", out var ticketUrl);
                // Missing ticket fields become empty strings, so callers never get null for them.
                ticket ??= "";
                ticketUrl ??= "";
                log($"[LOGUP] ✓ Upload accepted by the broker" +
                    (string.IsNullOrEmpty(stored) ? "" : $" → {stored}") +
                    (ticket.Length == 0 ? "" : $", ticket {ticket}") + ".");
                string done = ticket.Length > 0
                    ? "Verified received from the server. Ticket " + ticket + " has been created."
                    : "Verified received from the server.";
                progress?.Invoke(new LogUploadProgress
                {
                    Stage = StageVerified,
                    Text = done,
                    Ticket = ticket,
                    TicketUrl = ticketUrl,
                });
                return new LogUploadResult { Ok = true, Ticket = ticket, TicketUrl = ticketUrl, Message = done };
            }

            // Anything else is a refusal; REASON says why.
            reply.Value.Fields.TryGetValue("REASON", out var reason);
            log(($"[LOGUP] Broker refused the upload: {reply.Value.Header} {reason}").TrimEnd());
            if (string.Equals(reason, "RATE_LIMITED", StringComparison.OrdinalIgnoreCase))
            {
                reply.Value.Fields.TryGetValue("RETRY-AFTER", out var wait);
                // RETRY-AFTER is in seconds. Example: "1" reads "1 more second", "30" reads "30
                // more seconds". A missing, non-numeric or non-positive value gives the generic
                // wait text.
                return Fail(int.TryParse(wait, out int s) && s > 0
                    ? $"Your logs were sent very recently. Please wait {s} more second" +
                      $"{(s == 1 ? "" : "s")} and try again."
                    : "Your logs were sent very recently. Please wait a moment and try again.");
            }
            if (string.Equals(reason, "BAD_ROLE", StringComparison.OrdinalIgnoreCase))
                return Fail("The PriviRen server is not ready to accept logs yet. Please contact support.");
            if (string.Equals(reason, "LOG_BUDGET_SPENT", StringComparison.OrdinalIgnoreCase))
                return Fail("The server already has enough logs about this problem.");
            if (string.Equals(reason, "LOG_STORE_FULL", StringComparison.OrdinalIgnoreCase))
                return Fail("The PriviRen support server can't take logs right now. Please contact support.");
            return Fail("The server declined the upload (" + (reason ?? "no reason given") + ").");
        }
        catch (OperationCanceledException)
        {
            // This catches caller cancellation as well as the three-minute and 15-second limits;
            // all of them are shown as a timeout.
            log("[LOGUP] Upload cancelled or timed out.");
            return Fail("The upload timed out. Please check your internet connection and try again.");
        }
        catch (Exception ex)
        {
            log($"[LOGUP] Upload failed: {ex.Message}");
            return Fail("The upload failed: " + ex.Message);
        }
        finally
        {
            // The zip is deleted on every path once it exists. The busy flag is cleared last, so a
            // new upload cannot start before the cleanup.
            if (zipPath != null) TryDelete(zipPath);
            Interlocked.Exchange(ref s_busy, 0);
        }
    }

    private static string SafeHostName()
    {
        try { return Environment.MachineName; } catch { return "unknown"; }
    }

    private static Task SendMessageAsync(
        Stream s, string header, List<(string key, string value)> fields, CancellationToken ct) =>
        BrokerWire.SendMultiAsync(s, header, fields, ct, true);

    private static async Task<(string Header, Dictionary<string, string> Fields)?> ReadMessageAsync(
        Stream s, CancellationToken ct)
    {
        var m = await BrokerWire.ReadMessageAsync(s, ct).ConfigureAwait(false);
        // A null message from BrokerWire stays null, which the caller treats as the broker closing
        // without an answer.
        return m == null ? null : (m.Header, m.Fields);
    }
}
