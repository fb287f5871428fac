using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PriviRen.RC;
using PriviRen.RC.Pipes;
using PriviRen.RC.Runtime;
using PriviRen.RC.Shared;
using PriviRen.RC.Ui;
using CybeRix.Output;

namespace CybeRix;

static class Program
{
    // Named pipe where we push PCM frames for the DorriDor audio player.
    // DorriDor connects at startup; one writer per active session.
    private const string AudioPipeName = "DDUserAudio";
    private static int _wroteAudio;

    // Named pipe carrying the user-context info (user name, profile
    // folders) to DorriDor. DorriDor connects, we write HELLO, then read
    // length-prefixed DDC-* commands on the same channel until it
    // disconnects.
    private const string InfoPipeName = "DDUserInfo";

    // Control pipe — outbound DalriMex → DorriDor. DorriDor connects,
    // we accept, then send tray-driven control commands (SHOW-HISTORY,
    // QUIT-RECEIVER, …) so the tray can bring the DorriDor window
    // forward and exit the receiver.
    private const string ControlPipeName = "DDUserControl";

    // Clipboard-mirror pipe — outbound DalriMex → DorriDor. Same
    // server direction as DDUserControl. A snapshot is pushed whenever
    // the tray reports a clipboard change. DorriDor only READS this
    // stream.
    private const string ClipboardPipeName = "DDUserClipboard";

    // ── Transfer progress log state ──────────────────────────────────
    // DorriDor (the sender) logs the per-file progress. We log the
    // aggregate transfer only: START (first progress message), END
    // (ok/fail + totals + throughput), driven by the DDC-XFER-STATE/1
    // info-pipe commands.
    private static bool s_xferActive;
    private static long s_xferStartTicks;
    private static long s_xferFilesTotal;
    private static long s_xferBytesTotal;
    private static string s_xferDir = "";

    private const int UOI_NAME = 2;

    // Currently-connected control pipe stream. NamedPipeServerStream is NOT
    // thread-safe — concurrent writes interleave framing and produce
    // garbled headers on the receiver side. We gate writes with a
    // dedicated lock inside the helper.
    private static readonly object s_controlWriteLock = new();
    private static volatile NamedPipeServerStream? s_currentControlPipe;

    // Clipboard-mirror pipe state. Last snapshot is cached so a freshly
    // connected client renders the existing Windows clipboard
    // immediately instead of waiting for the next change. Initialised
    // to the header-only empty frame.
    private static volatile string s_lastClipboardFrame =
        "DDUC-CLIPBOARD/1\nHAS-FILES: 0\nCOUNT: 0\nTOTAL-BYTES: 0\nHAS-TEXT: 0\n\n";
    private static readonly object s_clipboardWriteLock = new();
    private static volatile NamedPipeServerStream? s_currentClipboardPipe;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserObjectInformation(
        nint hObj, int nIndex, nint pvInfo, uint nLength, out uint lpnLengthNeeded);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint GetThreadDesktop(uint dwThreadId);

    // Last-logged RC-state value, used by the info-pipe handler to
    // suppress redundant log lines (we can receive DDC-RC-STATE frames
    // from DorriDor more than once per session transition).
    private static bool? s_lastLoggedRcActive;

    // Graceful-exit listeners (shutdown and recycle). Held as fields so
    // the listeners stay alive for the process lifetime. Created at boot;
    // see Main().
    private static ExitSignalParticipant? s_exitListener;
    private static ExitSignalParticipant? s_recycleListener;

    /// <summary>Exit listener — graceful exit removes the tray icon, flushes
    /// the log, then exits the process.</summary>
    private sealed class DducExitListener : ExitSignalParticipant
    {
        public DducExitListener(string eventName) : base(eventName) { }

        protected override void ExitGracefully()
        {
            Log("[EXIT] Shutdown requested — removing the tray icon and exiting.");
            bool torn = false;
            try { torn = TrayUi.Instance?.ShutdownForExit(1500) ?? false; }
            catch (Exception e) { Log("[EXIT] Tray teardown failed: " + e.Message); }
            Log(torn ? "[EXIT] Tray icon removed cleanly." : "[EXIT] Tray icon may not have been removed before the timeout.");
            try { AsyncFileLog.Shutdown(2000); } catch { }
            Environment.Exit(0);
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        InitLog();
        if (args.Length == 1 && string.Equals(args[0], RcServiceStart.ElevatedSwitch, StringComparison.Ordinal))
        {
            Log("IXRORIO Remote - elevated start helper (--start-service)");
            int rc = RcServiceStart.RunElevated(Log);
            AsyncFileLog.Shutdown(2000);
            Environment.Exit(rc);
            return;
        }

        ProcessPriorityBoost.ApplyCapture(Log);

        Log("====================================================");
        Log("IXRORIO Remote - BOOT");
        Log("Build: " + BuildInfo.Stamp("(unknown)"));
        Log($"Session ID: {Process.GetCurrentProcess().SessionId}");
        Log("====================================================");
        // Warm the runtime up before the WinForms message loop and the
        // pipe servers start.
        DotNetRuntime.WarmUp(Log);

        PerformAudit();

        // Self-guard: we must run in the logged-in user's session, never as
        // SYSTEM. Bow out and let the genuine user-session instance own
        // \\.\pipe\DDUserInfo and its siblings.
        if (WindowsIdentity.GetCurrent().Name.Equals(
                "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase))
        {
            Log("[SELF-GUARD] Running as NT AUTHORITY\\SYSTEM — CybeRix is "
              + "user-only. Exiting so the real user-session instance owns "
              + "\\\\.\\pipe\\DDUserInfo (and siblings).");
            AsyncFileLog.Shutdown(2000);
            Environment.Exit(2);
            return;
        }

        Log("[ENV] " + DotNetRuntime.Summary());

        // Set the DPI awareness before any window is created.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Apply the dark grayscale menu renderer to every ToolStrip
        // submenu in the process. WinForms ToolStripRenderer setter is
        // an ambient static — assigning here once is enough; every
        // ContextMenuStrip / ToolStripDropDownMenu created downstream
        // picks up the renderer without further configuration.
        ToolStripManager.Renderer = new DarkMenuRenderer();

        // Refuse the tray where it cannot run (e.g. a session without a
        // window station).
        if (!RcServiceStart.MayRunAsTray(Log))
        {
            AsyncFileLog.Shutdown(2000);
            return;
        }

        // Single-instance: if another CybeRix.exe is already running, ask
        // it to surface its tray status popup and exit this second instance.
        if (!TrayInstance.Claim(Log))
        {
            TrayInstance.AskRunningCopyToShow(Log);
            AsyncFileLog.Shutdown(2000);
            return;
        }

        // Create the tray UI up-front but DEFER Application.Run() until the
        // pipe servers are running.
        TrayUi? tray = null;
        try
        {
            tray = new TrayUi(Log);
        }
        catch (Exception ex)
        {
            Log($"[BOOT] Tray UI construction failed: {ex.Message}. Running headless.");
        }

        // When a second launch finds us already running, it asks us to
        // surface THIS running copy's tray status panel. Guarded for the
        // headless fallback (tray == null).
        if (tray is not null)
        {
            TrayInstance.ListenForShow(() => tray.ShowStatusFromLaunch(), Log);
        }

        ThreadPoolCanary.Start(Log);

        s_exitListener = new DducExitListener(ExitSignal.ShutdownEvent);
        s_recycleListener = new DducExitListener("Global\\PriviRen_RC_Recycle_9f3c71d4-2b8e-4a16-9d55-c0ab7e41f2aa");

        // The four pipe servers are lifetime listeners.
        LongRunning.Start(RunInfoPipeServer);
        LongRunning.Start(RunAudioPipeServer);
        LongRunning.Start(RunClipboardPipeServer);
        LongRunning.Start(RunControlPipeServer);

        // Keep RUNNING while the tray icon is alive, even if the info pipe
        // has no client.
        if (tray is not null)
        {
            try
            {
                Application.Run(tray);
            }
            catch (Exception ex)
            {
                // Tray UI died. Keep the process alive on the background pipe
                // server threads so the receiver still gets data even without
                // the tray icon.
                Log($"[BOOT] Tray UI fatal: {ex.Message}. Falling back to headless run.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
        else
        {
            Thread.Sleep(Timeout.Infinite);
        }

        AsyncFileLog.Shutdown(2000);
    }

    // ── Info pipe (DalriMex ↔ DorriDor) ─────────────────────────────

    /// <summary>
    /// Server side of the DDUserInfo named pipe. DorriDor connects at
    /// its startup; once connected, we send a single HELLO frame with
    /// the active user's identity + well-known folders, then read
    /// length-prefixed DDC-* commands until DorriDor disconnects.
    /// </summary>
    private static void RunInfoPipeServer()
    {
        // Outer loop handles reconnects — if DorriDor restarts, its
        // pipe client object goes away; we need to accept a new
        // connection rather than dying with the first one.
        while (true)
        {
            try
            {
                using var pipe = NamedPipeServerStreamAcl.Create(
                    InfoPipeName, PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.None,
                    inBufferSize: 4096, outBufferSize: 4096,
                    pipeSecurity: DducPipe.Security());

                Log($"[INFO-PIPE] Waiting for DorriDor on \\\\.\\pipe\\DDUserInfo (DACL=SYSTEM+self)...");
                pipe.WaitForConnection();
                Log("[INFO-PIPE] DorriDor connected.");

                // Build the HELLO payload from this process's user context.
                try
                {
                    var who = WindowsIdentity.GetCurrent().Name ?? "(unknown)";
                    var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // Downloads is composed as Profile\Downloads.
                    var downloads  = SafeKnownFolder(profile, "Downloads");
                    var docs       = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var publicDownloads = SafeKnownFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Replace("\\ProgramData", "\\Users\\Public", StringComparison.OrdinalIgnoreCase), "Downloads");

                    // HELLO frame: every value is plain UTF-8, one
                    // "Key: Value" per line — no JSON needed at this
                    // size, and the wire format is trivial to debug from
                    // a hex dump.
                    var hello = new StringBuilder(512);
                    hello.Append("DDUC-HELLO/1\n");
                    hello.Append("USERNAME: ").Append(who).Append('\n');
                    hello.Append("USER-PROFILE: ").Append(profile).Append('\n');
                    hello.Append("DOWNLOADS: ").Append(downloads).Append('\n');
                    hello.Append("DOCUMENTS: ").Append(docs).Append('\n');
                    hello.Append("PUBLIC-DOWNLOADS: ").Append(publicDownloads).Append('\n');
                    hello.Append('\n');
                    var bytes = Encoding.UTF8.GetBytes(hello.ToString());
                    // Length-prefixed (DWORD LE) matches the audio pipe
                    // convention.
                    var lenP = BitConverter.GetBytes(bytes.Length);
                    pipe.Write(lenP, 0, 4);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                    Log($"[INFO-PIPE] HELLO sent ({bytes.Length} B; user={who}).");

                    // We're connected — flip the tray's DDC status from
                    // "not connected" to connected.
                    TrayUi.Instance?.SetDdcStatus("connected to the PriviRen network");

                    // Now keep reading until DorriDor disconnects. Each
                    // command is prefixed with a DWORD LE byte length;
                    // the dispatcher below decides which tray state to
                    // update.
                    var lenBuf = new byte[4];
                    while (pipe.IsConnected)
                    {
                        // Read the 4-byte length prefix. The read loop
                        // tolerates short reads and stops on disconnect.
                        int got = 0;
                        while (got < 4)
                        {
                            int n;
                            try { n = pipe.Read(lenBuf, got, 4 - got); } catch { n = 0; }
                            if (n <= 0) { got = -1; break; }
                            got += n;
                        }
                        if (got < 0) break;
                        int frameLen = BitConverter.ToInt32(lenBuf, 0);
                        if (frameLen <= 0 || frameLen > (1 << 20))
                        {
                            Log($"[INFO-PIPE] Bad inbound frame length {frameLen} — closing.");
                            break;
                        }
                        var body = new byte[frameLen];
                        int read = 0;
                        while (read < frameLen)
                        {
                            int n;
                            try { n = pipe.Read(body, read, frameLen - read); } catch { n = 0; }
                            if (n <= 0) { read = -1; break; }
                            read += n;
                        }
                        if (read < 0) break;

                        var text = Encoding.UTF8.GetString(body);

                        // Any inbound frame from DorriDor proves the pipe is live;
                        // re-assert the "connected" status.
                        TrayUi.Instance?.SetDdcStatus("connected to the PriviRen network");

                        try { DispatchDdcCommand(text); }
                        catch (Exception ex) { Log($"[INFO-PIPE] Dispatch error: {ex.Message}"); }
                    }
                }
                catch (Exception ex)
                {
                    Log($"[INFO-PIPE] Session error: {ex.Message}");
                }

                // Departed DorriDor must not leave a stale downloading icon.
                if (s_xferActive)
                    LogXferEnd(false, s_xferDir, 0, 0);
                TrayUi.Instance?.SetDdcStatus("not connected");
                TrayUi.Instance?.SetRcActive(false, "", "", "");
                TrayUi.Instance?.SetTransferDone(false, 0);
                Log("[INFO-PIPE] DorriDor disconnected.");
            }
            catch (Exception ex)
            {
                Log($"[INFO-PIPE] Accept loop error: {ex.Message}");
                Thread.Sleep(1000); // back off before retry
            }
        }
    }

    /// <summary>
    /// Control channel — DalriMex → DorriDor. We are the server on
    /// \\.\pipe\DDUserControl; DorriDor connects as the client. Once it
    /// is connected, the tray writes commands (SHOW-HISTORY,
    /// QUIT-RECEIVER) through SendControlCommand so the tray menu can
    /// bring DorriDor forward and exit the receiver process.
    ///
    /// Frame format: same DWORD-LE-length-prefix pattern as the info
    /// pipe.
    /// </summary>
    private static void RunControlPipeServer()
    {
        while (true)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create(
                    ControlPipeName, PipeDirection.Out,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.None,
                    inBufferSize: 256, outBufferSize: 1024,
                    pipeSecurity: DducPipe.Security());

                Log($"[CTRL-PIPE] Waiting for DorriDor on \\\\.\\pipe\\DDUserControl...");
                pipe.WaitForConnection();
                Log("[CTRL-PIPE] DorriDor connected.");
                s_currentControlPipe = pipe;

                // Sit in a quiet hold until DorriDor disconnects.
                // SendControlCommand() writes synchronously from its
                // caller's thread — we don't pump messages here.
                while (pipe.IsConnected)
                {
                    Thread.Sleep(500);
                }
                Log("[CTRL-PIPE] DorriDor disconnected.");
            }
            catch (Exception ex)
            {
                Log($"[CTRL-PIPE] Accept loop error: {ex.Message}");
                Thread.Sleep(1000);
            }
            finally
            {
                s_currentControlPipe = null;
                try { pipe?.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Send a tray-driven control command to DorriDor over the
    /// DDUserControl pipe. No-op if DorriDor isn't connected.
    /// </summary>
    internal static bool SendControlCommand(string cmd) => SendControlCommand(cmd, null);

    // ── Clipboard mirror (DalriMex → DorriDor, outbound only) ──────

    /// <summary>
    /// Server side of \\.\pipe\DDUserClipboard. Same server/accept/hold
    /// skeleton as RunControlPipeServer but carries clipboard-mirror
    /// snapshots rather than control commands. Writes the last cached
    /// snapshot on connect so DorriDor shows the current Windows
    /// clipboard contents right away.
    /// </summary>
    private static void RunClipboardPipeServer()
    {
        while (true)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = NamedPipeServerStreamAcl.Create(
                    ClipboardPipeName, PipeDirection.Out,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.None,
                    inBufferSize: 256, outBufferSize: 65536,
                    pipeSecurity: DducPipe.Security());

                Log($"[CLIP-PIPE] Waiting for DorriDor on \\\\.\\pipe\\DDUserClipboard...");
                pipe.WaitForConnection();
                Log("[CLIP-PIPE] DorriDor connected.");
                s_currentClipboardPipe = pipe;

                // Push the last cached snapshot so DorriDor's panel
                // renders immediately instead of waiting for the next
                // clipboard change.
                try { WriteClipboardFrameInternal(pipe, s_lastClipboardFrame); }
                catch (Exception ex) { Log($"[CLIP-PIPE] Baseline write failed: {ex.Message}"); }

                while (pipe.IsConnected)
                {
                    Thread.Sleep(500);
                }
                Log("[CLIP-PIPE] DorriDor disconnected.");
            }
            catch (Exception ex)
            {
                Log($"[CLIP-PIPE] Accept loop error: {ex.Message}");
                Thread.Sleep(1000);
            }
            finally
            {
                s_currentClipboardPipe = null;
                try { pipe?.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// Cache the clipboard snapshot and, unless suppressLive is set and
    /// DorriDor is connected, push it right away. The cached snapshot is
    /// written on the next DorriDor connect.
    /// </summary>
    internal static void PushClipboardSnapshot(IReadOnlyList<string>? paths, string? text = null, bool suppressLive = false)
    {
        var frame = BuildClipboardFrame(paths, text);
        s_lastClipboardFrame = frame;
        if (suppressLive) return;
        var p = s_currentClipboardPipe;
        if (p is not null && p.IsConnected)
        {
            try { WriteClipboardFrameInternal(p, frame); }
            catch (Exception ex)
            {
                Log($"[CLIP-PIPE] Write failed ({ex.GetType().Name}: {ex.Message}); dropping pipe ref.");
                s_currentClipboardPipe = null;
            }
        }
    }

    /// <summary>
    /// Build a clipboard-mirror frame for the given paths. Writes
    /// fixed-width COUNT / TOTAL-BYTES fields and overlays the real
    /// values once the paths are counted. Missing paths are skipped
    /// silently — COUNT reflects what we actually wrote.
    /// </summary>
    private static string BuildClipboardFrame(IReadOnlyList<string>? paths, string? text)
    {
        bool hasText = !string.IsNullOrEmpty(text);
        if ((paths is null || paths.Count == 0) && !hasText)
        {
            return "DDUC-CLIPBOARD/1\nHAS-FILES: 0\nCOUNT: 0\nTOTAL-BYTES: 0\nHAS-TEXT: 0\n\n";
        }

        var sb = new StringBuilder(256 + (paths?.Count ?? 0) * 96 + (text?.Length ?? 0) * 2);
        sb.Append("DDUC-CLIPBOARD/1\n");

        if (paths is null || paths.Count == 0)
        {
            sb.Append("HAS-FILES: 0\nCOUNT: 0\nTOTAL-BYTES: 0\n");
        }
        else
        {
            sb.Append("HAS-FILES: 1\n");
            var countStart = sb.Length + "COUNT: ".Length;
            sb.Append("COUNT: 0          \n");
            var totalStart = sb.Length + "TOTAL-BYTES: ".Length;
            sb.Append("TOTAL-BYTES: 0                    \n");

            long totalBytes = 0;
            int kept = 0;
            foreach (var p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                bool isFile = false, isDir = false;
                try { isFile = File.Exists(p); } catch { }
                try { isDir = Directory.Exists(p); } catch { }
                if (!isFile && !isDir) continue;
                long bytes = 0;
                if (isFile) { try { bytes = new FileInfo(p).Length; } catch { } }
                totalBytes += bytes;
                kept++;
                sb.Append("PATH: ").Append(p).Append('\n');
            }
            if (kept == 0)
            {
                // All paths vanished between change-event and snapshot.
                // Send an empty-files frame (but preserve text, if any).
                var emptySb = new StringBuilder(256);
                emptySb.Append("DDUC-CLIPBOARD/1\nHAS-FILES: 0\nCOUNT: 0\nTOTAL-BYTES: 0\n");
                AppendTextBlock(emptySb, text);
                emptySb.Append('\n');
                return emptySb.ToString();
            }
            OverlayDecimal(sb, countStart, kept);
            OverlayDecimal(sb, totalStart, totalBytes);
        }

        AppendTextBlock(sb, text);
        sb.Append('\n');
        return sb.ToString();
    }

    private static void AppendTextBlock(StringBuilder sb, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            sb.Append("HAS-TEXT: 0\n");
            return;
        }
        var utf8 = Encoding.UTF8.GetBytes(text);
        var b64 = Convert.ToBase64String(utf8);
        sb.Append("HAS-TEXT: 1\n");
        sb.Append("TEXT-LEN: ").Append(utf8.Length).Append('\n');
        sb.Append("TEXT: ").Append(b64).Append('\n');
    }

    private static void OverlayDecimal(StringBuilder sb, int startIndex, long value)
    {
        var s = value.ToString();
        for (int i = 0; i < s.Length; i++) sb[startIndex + i] = s[i];
    }

    private static void WriteClipboardFrameInternal(NamedPipeServerStream pipe, string frame)
    {
        var body = Encoding.UTF8.GetBytes(frame);
        var lenPrefix = BitConverter.GetBytes(body.Length);
        lock (s_clipboardWriteLock)
        {
            pipe.Write(lenPrefix, 0, 4);
            pipe.Write(body, 0, body.Length);
        }
    }

    /// <summary>
    /// Write a control frame on s_currentControlPipe.
    ///
    /// NamedPipeServerStream is NOT thread-safe for concurrent writes.
    /// Concurrent callers could interleave bytes inside a single frame,
    /// producing "bad length" at the receiver. The lock covers the whole
    /// length-prefix-plus-payload pair so no two writes interleave.
    /// </summary>
    internal static bool SendControlCommand(string cmd, string? arg)
    {
        var pipe = s_currentControlPipe;
        if (pipe is null || !pipe.IsConnected)
        {
            Log($"[CTRL-PIPE] '{cmd}' dropped — DorriDor not connected.");
            return false;
        }
        try
        {
            var sb = new StringBuilder(64);
            sb.Append("DDUC-CONTROL/1\n");
            sb.Append("CMD: ").Append(cmd).Append('\n');
            if (!string.IsNullOrEmpty(arg))
                sb.Append("ARG: ").Append(arg).Append('\n');
            sb.Append('\n');
            var body = Encoding.UTF8.GetBytes(sb.ToString());
            var lenPrefix = BitConverter.GetBytes(body.Length);
            lock (s_controlWriteLock)
            {
                pipe.Write(lenPrefix, 0, 4);
                pipe.Write(body, 0, body.Length);
            }
            Log($"[CTRL-PIPE] Sent '{cmd}' to DorriDor.");
            return true;
        }
        catch (Exception ex)
        {
            Log($"[CTRL-PIPE] Send '{cmd}' failed: {ex.Message}");
            s_currentControlPipe = null;
            return false;
        }
    }

    // ── Transfer progress log lines ──────────────────────────────────

    /// <summary>Emit the terminal transfer line, with throughput, and
    /// reset session state. Driven by DDC-XFER-STATE/1.</summary>
    private static void LogXferEnd(bool ok, string dir, long files, long bytes,
                                   long freeBytes = -1, long reserveBytes = -1)
    {
        string disk = freeBytes >= 0 ? $" — disk free {FmtBytes(freeBytes)}" : "";
        if (freeBytes >= 0 && reserveBytes > 0 && freeBytes - reserveBytes <= 0)
            disk += $" (FULL: {FmtBytes(reserveBytes)} reserved)";
        if (s_xferActive)
        {
            const double FloorSecs = 0.001;
            double rawSecs = PriviRen.RC.MonoClock.Since(s_xferStartTicks).TotalSeconds;
            double secs = Math.Max(FloorSecs, rawSecs);
            long bps = (long)(bytes / secs);
            Log($"[XFER] END {(ok ? "OK" : "FAIL")} {dir} {files} files / " +
                $"{FmtBytes(bytes)} in {secs:F1}s ({FmtBytes(bps)}/s){disk}");
        }
        else
        {
            Log($"[XFER] END {(ok ? "OK" : "FAIL")} {dir} {files} files / " +
                $"{FmtBytes(bytes)}{disk}");
        }
        s_xferActive = false;
        s_xferDir = "";
        s_xferFilesTotal = 0;
        s_xferBytesTotal = 0;
    }

    private static string FmtBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double k = bytes / 1024.0;
        if (k < 1024) return $"{k:F1} KB";
        double m = k / 1024.0;
        if (m < 1024) return $"{m:F1} MB";
        double g = m / 1024.0;
        return $"{g:F2} GB";
    }

    /// <summary>Known folder with safe fall-back. Returns empty string when the path
    /// can't be constructed (e.g. no profile path).</summary>
    private static string SafeKnownFolder(string parent, string name)
    {
        try
        {
            if (string.IsNullOrEmpty(parent)) return string.Empty;
            return Path.Combine(parent, name);
        }
        catch { return string.Empty; }
    }

    /// <summary>Parse the body of a DDC-TRUSTLIST/1 frame's repeated TRUSTED / BLOCKED lines
    /// into TrustEntry objects. Each raw line is "id\tname\taddedUtc"; we split on tabs
    /// and skip empty IDs.</summary>
    private static List<TrayUi.TrustEntry> ParseTrustEntries(List<string> raw)
    {
        var entries = new List<TrayUi.TrustEntry>(raw.Count);
        foreach (var line in raw)
        {
            var parts = line.Split('\t');
            string id = parts.Length >= 1 ? parts[0] : "";
            if (id.Length == 0) continue;
            entries.Add(new TrayUi.TrustEntry
            {
                Id = id,
                Name = parts.Length >= 2 ? parts[1] : "",
                AddedUtc = parts.Length >= 3 ? parts[2] : "",
            });
        }
        return entries;
    }

    /// <summary>Parse one inbound DDC command and update tray state accordingly.
    /// Frame format: header "DDC-<COMMAND>/<VERSION>\n" + "Key: Value\n" lines + blank line.
    /// Unknown commands are logged and ignored (forward-compat).</summary>
    private static void DispatchDdcCommand(string body)
    {
        var headerLine = "";
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        // Trust-sync frames put the full id\tname\taddedUtc tuple on the same line as
        // the TRUSTED/BLOCKED keyword. Repeated lines accumulate; the tray renders
        // them as separate entries.
        var trustedLines = new List<string>();
        var blockedLines = new List<string>();

        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim('\r', ' ');
            if (line.Length == 0) continue;
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                if (headerLine.Length == 0) headerLine = line;
                continue;
            }
            var key = line.Substring(0, colon).Trim();
            var val = line.Substring(colon + 1).Trim();
            if (key.Equals("PATH", StringComparison.OrdinalIgnoreCase))
                paths.Add(val);
            else if (key.Equals("TRUSTED", StringComparison.OrdinalIgnoreCase))
                trustedLines.Add(val);   // full id\tname\taddedUtc tuple
            else if (key.Equals("BLOCKED", StringComparison.OrdinalIgnoreCase))
                blockedLines.Add(val);
            else
                headers[key] = val;
        }

        // The command header is matched case-insensitively.
        var normalized = headerLine.ToUpperInvariant();
        switch (normalized)
        {
            case "DDC-RC-STATE/1":
            {
                bool active = headers.TryGetValue("STATE", out var state)
                              && state.Equals("active", StringComparison.OrdinalIgnoreCase);
                headers.TryGetValue("TECH-ID", out var tid);
                headers.TryGetValue("COMPANY", out var co);
                headers.TryGetValue("TECH-NAME", out var tn);
                TrayUi.Instance?.SetRcActive(active, tid ?? "", co ?? "", tn ?? "");
                // Log only when the state changes.
                if (active != s_lastLoggedRcActive)
                {
                    s_lastLoggedRcActive = active;
                    Log($"[INFO-PIPE] DDC-RC-STATE active={active}");
                }
                break;
            }
            case "DDC-RC-ACCEPT/1":
            {
                bool on = headers.TryGetValue("STATE", out var st)
                          && st.Equals("on", StringComparison.OrdinalIgnoreCase);
                TrayUi.Instance?.SetAcceptState(on);
                Log($"[INFO-PIPE] DDC-RC-ACCEPT accept={on}");
                break;
            }
            case "DDC-EXIT/1":
            {
                // Reply from DorriDor to an exit request; the tray decides
                // what to do with it.
                var state = headers.GetValueOrDefault("STATE", "").Trim().ToLowerInvariant();
                var reason = headers.GetValueOrDefault("REASON", "");
                Log($"[INFO-PIPE] DDC-EXIT/1 {state}{(reason.Length > 0 ? ": " + reason : "")}");
                TrayUi.Instance?.SetExitReply(state, reason);
                break;
            }
            case "DDC-RC-REQUEST/1":
            {
                // Incoming remote-control request — show the Accept/Decline
                // popup with the requester's details.
                string company = headers.GetValueOrDefault("COMPANY", "Unknown company");
                int stars = int.TryParse(headers.GetValueOrDefault("STARS", "0"), out var s) ? s : 0;
                string phone = headers.GetValueOrDefault("PHONE", "");
                string location = headers.GetValueOrDefault("LOCATION", "");
                string companyId = headers.GetValueOrDefault("COMPANYID", "");
                int rcCount = int.TryParse(headers.GetValueOrDefault("RCCOUNT", "0"), out var rc) ? rc : 0;
                bool halo = headers.GetValueOrDefault("HALO", "0") == "1";
                TrayUi.Instance?.ShowConsentRequest(company, stars, phone, location, companyId, rcCount, halo);
                Log($"[INFO-PIPE] DDC-RC-REQUEST — showing Accept/Decline popup.");
                break;
            }
            case "DDC-RC-REQUEST-CLOSE/1":
            {
                // Sent by DorriDor when the request no longer needs a
                // prompt — just dismiss.
                TrayUi.Instance?.DismissConsentRequest();
                break;
            }
            case "DDC-TOAST/1":
            {
                var title = headers.GetValueOrDefault("TITLE", "PriviRen Remote Control");
                var text = headers.GetValueOrDefault("TEXT", "");
                if (text.Length > 0)
                    TrayUi.Instance?.ShowToast(title, text);
                Log($"[INFO-PIPE] DDC-TOAST: {text}");
                break;
            }
            case "DDC-LOGREQ/1":
            {
                var request = headers.GetValueOrDefault("REQUEST", "");
                var note = headers.GetValueOrDefault("NOTE", "");
                TrayUi.Instance?.ShowLogRequest(request, note);
                Log("[INFO-PIPE] DDC-LOGREQ");
                break;
            }
            case "DDC-LOGUP/1":
            {
                var stage = headers.GetValueOrDefault("STAGE", "");
                var text = headers.GetValueOrDefault("TEXT", "");
                var ticketId = headers.GetValueOrDefault("TICKET", "");
                var ticketUrl = headers.GetValueOrDefault("URL", "");
                TrayUi.Instance?.SetTicketProgress(stage, text, ticketId, ticketUrl);
                Log($"[INFO-PIPE] DDC-LOGUP {stage}: {text}{(ticketId.Length > 0 ? " (ticket " + ticketId + ")" : "")}");
                break;
            }
            case "DDC-DDRID/1":
            {
                var id = headers.GetValueOrDefault("ID", "");
                TrayUi.Instance?.SetDdrId(id);
                Log($"[INFO-PIPE] DDC-DDRID {id}");
                break;
            }
            case "DDC-TEMPPW/1":
            {
                bool enabled = headers.GetValueOrDefault("ENABLED", "1") == "1";
                var pw = enabled ? headers.GetValueOrDefault("PW", "") : "";
                TrayUi.Instance?.SetTempPw(pw);
                Log($"[INFO-PIPE] DDC-TEMPPW (enabled={enabled})");
                break;
            }
            case "DDC-TRUSTLIST/1":
            {
                // Trust sync from DorriDor for the tray's trusted / blocked
                // listing. Replace-all semantics: every DDC-TRUSTLIST is a
                // full snapshot, never a delta.
                var trusted = ParseTrustEntries(trustedLines);
                var blocked = ParseTrustEntries(blockedLines);
                TrayUi.Instance?.SetTrustList(trusted, blocked);
                Log($"[INFO-PIPE] DDC-TRUSTLIST trusted={trusted.Count} blocked={blocked.Count}");
                break;
            }
            case "DDC-PW-STATE/1":
            {
                bool unattended = headers.GetValueOrDefault("STATE", "unset")
                                         .Equals("set", StringComparison.OrdinalIgnoreCase);
                bool tempEnabled = headers.GetValueOrDefault("TEMP-ENABLED", "1") == "1";
                int.TryParse(headers.GetValueOrDefault("TEMP-LEN", "6"), out int tempLen);
                string charset = headers.GetValueOrDefault("TEMP-CHARSET", "alnum");
                bool directLane = headers.GetValueOrDefault("DIRECT-LANE", "1") == "1";
                // Transfer safety: default 10 GB free-space floor if DorriDor
                // omits it; the allow flag defaults to allowed.
                if (!int.TryParse(headers.GetValueOrDefault("XFER-MINFREE-GB", ""), out var minGb) || minGb <= 0)
                    minGb = 10;
                bool xferAllowed = headers.GetValueOrDefault("XFER-ALLOWED", "1") != "0";
                TrayUi.Instance?.SetPasswordState(unattended, tempEnabled, tempLen, charset, directLane, minGb, xferAllowed);
                Log($"[INFO-PIPE] DDC-PW-STATE unattended={unattended} tempEnabled={tempEnabled} len={tempLen} set={charset} directLane={directLane} minFreeGb={minGb} xferAllowed={xferAllowed}");
                break;
            }
            case "DDC-BROKER/1":
            {
                // Broker reachability: UP flag + last-seen time (Unix ms).
                bool up = headers.GetValueOrDefault("UP", "1") == "1";
                long.TryParse(headers.GetValueOrDefault("LASTSEEN", "0"), out long lastSeenMs);
                DateTime lastSeen = lastSeenMs <= 0
                    ? default
                    : DateTimeOffset.FromUnixTimeMilliseconds(lastSeenMs).UtcDateTime;
                TrayUi.Instance?.SetBrokerState(up, lastSeen);
                break;
            }
            case "DDC-XFER-STATE/1":
            {
                // Coarse transfer-activity updates from DorriDor so the tray
                // can show a file transfer in flight.
                // PHASE: progress | done | fail | verify.
                var phase = headers.GetValueOrDefault("PHASE", "progress");
                var dir = headers.GetValueOrDefault("DIR", "down");
                var curFile = headers.GetValueOrDefault("CUR-FILE", "");
                long filesDone = long.TryParse(headers.GetValueOrDefault("FILES-DONE", "0"), out var fd) ? fd : 0;
                long filesTotal = long.TryParse(headers.GetValueOrDefault("FILES-TOTAL", "0"), out var ft) ? ft : 0;
                long bytesDone = long.TryParse(headers.GetValueOrDefault("BYTES-DONE", "0"), out var bd) ? bd : 0;
                long bytesTotal = long.TryParse(headers.GetValueOrDefault("BYTES-TOTAL", "0"), out var bt) ? bt : 0;
                long bytesPerSec = long.TryParse(headers.GetValueOrDefault("BYTES-PER-SEC", "0"), out var bs) ? bs : 0;
                // DorriDor reports the free space (and its reserve) on the
                // transfer's volume; pass it on whenever present.
                long freeBytes = long.TryParse(headers.GetValueOrDefault("FREE", ""), out var fr) ? fr : -1;
                long reserveBytes = long.TryParse(headers.GetValueOrDefault("RESERVE", ""), out var rs) ? rs : -1;
                if (freeBytes >= 0) TrayUi.Instance?.SetDiskSpace(freeBytes, reserveBytes);

                // The terminal per-transfer line: START/END with the
                // direction, file+byte totals and throughput. DorriDor logs
                // the per-file progress lines.
                if (phase.Equals("done", StringComparison.OrdinalIgnoreCase))
                {
                    LogXferEnd(true, dir, filesDone, bytesDone, freeBytes, reserveBytes);
                    TrayUi.Instance?.SetTransferDone(true, bytesDone);
                }
                else if (phase.Equals("fail", StringComparison.OrdinalIgnoreCase))
                {
                    LogXferEnd(false, dir, filesDone, bytesDone, freeBytes, reserveBytes);
                    TrayUi.Instance?.SetTransferDone(false, bytesDone);
                }
                else if (phase.Equals("verify", StringComparison.OrdinalIgnoreCase))
                {
                    // Verification after the transfer — no START/END line,
                    // only the tray's verify progress.
                    TrayUi.Instance?.SetVerifyProgress(bytesDone, bytesTotal, bytesPerSec);
                }
                else
                {
                    if (!s_xferActive)
                    {
                        s_xferActive = true;
                        s_xferStartTicks = PriviRen.RC.MonoClock.Ticks;
                        s_xferDir = dir;
                        s_xferFilesTotal = filesTotal;
                        s_xferBytesTotal = bytesTotal;
                        Log($"[XFER] START {dir} {filesTotal} files / {FmtBytes(bytesTotal)}");
                    }
                    TrayUi.Instance?.SetTransferProgress(dir, curFile, filesDone, filesTotal, bytesDone, bytesTotal, bytesPerSec);
                }
                break;
            }
            case "DDC-SET-CLIPBOARD-FILEDROP/1":
            {
                if (paths.Count == 0)
                {
                    Log($"[INFO-PIPE] SET-CLIPBOARD-FILEDROP with no PATH lines.");
                    break;
                }
                TrayUi.Instance?.SetClipboardFileDropList(paths);
                break;
            }
            case "DDC-SET-CLIPBOARD-TEXT/1":
            {
                // Text mirror — base64(UTF-8) in the TEXT header.
                if (!headers.TryGetValue("TEXT", out var b64text) || string.IsNullOrEmpty(b64text))
                {
                    Log($"[INFO-PIPE] SET-CLIPBOARD-TEXT with no TEXT header.");
                    break;
                }
                string decoded;
                try
                {
                    var utf8 = Convert.FromBase64String(b64text);
                    decoded = Encoding.UTF8.GetString(utf8);
                }
                catch (Exception ex)
                {
                    Log($"[INFO-PIPE] SET-CLIPBOARD-TEXT decode failed: {ex.Message}");
                    break;
                }
                TrayUi.Instance?.SetClipboardText(decoded);
                break;
            }
            case "DDC-CHAT/1":
            {
                // DDC-CHAT/1 — live chat line from DD Connect.
                // base64(UTF-8) in the TEXT header so the message can hold
                // LF bytes (operator text with newlines) without breaking
                // the line-delimited inbound parser.
                if (!headers.TryGetValue("TEXT", out var b64chat) || string.IsNullOrEmpty(b64chat))
                {
                    Log("[CHAT] DDC-CHAT with no TEXT header.");
                    break;
                }
                string chatText;
                try
                {
                    chatText = Encoding.UTF8.GetString(Convert.FromBase64String(b64chat));
                }
                catch (Exception ex)
                {
                    Log("[CHAT] DDC-CHAT decode failed: " + ex.Message);
                    break;
                }
                if (chatText.Length > 0)
                {
                    TrayUi.Instance?.ShowChatMessage(chatText);
                    Log($"[CHAT] DDC-CHAT received ({chatText.Length} chars).");
                }
                break;
            }
            case "DDC-BELL/1":
            {
                // DDC-BELL/1 — get the user's attention; the tray rings
                // the bell.
                TrayUi.Instance?.RingBell();
                Log("[BELL] DDC-BELL received.");
                break;
            }
            case "DDC-PING/1":
                // Heartbeat / health check from DorriDor — no tray state change.
                break;

            default:
                Log($"[INFO-PIPE] Unknown command '{headerLine}' — ignoring (forward compat).");
                break;
        }
    }

    // ── Audio pipe (CybeRix → DorriDor, sample stream) ──────

    /// <summary>
    /// Server side of the DDUserAudio named pipe.  Waits for DorriDor
    /// to connect; for each connected session it spins up a fresh
    /// AudioLoopbackCapture and writes the interleaved PCM frame stream
    /// until either side disconnects. Outer loop handles reconnects so
    /// DorriDor can come and go without restarting the capture process.
    ///
    /// Wire format on the pipe is a simple framed protocol —
    ///     [DWORD frameBytes (8 + payload)][DWORD sampleRate]
    ///     [WORD channels][WORD bits][PCM16 payload]
    /// </summary>
    private static void RunAudioPipeServer()
    {
        while (true)
        {
            try
            {
                using var pipe = NamedPipeServerStreamAcl.Create(
                    AudioPipeName, PipeDirection.Out,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.None,
                    inBufferSize: 0, outBufferSize: 0,
                    pipeSecurity: DducPipe.Security());

                Log($"[AUDIO] Waiting for DorriDor on \\\\.\\pipe\\DDUserAudio (DACL=SYSTEM+self)...");
                pipe.WaitForConnection();
                Log("[AUDIO] DorriDor connected — bringing loopback up.");

                var loopback = new AudioLoopbackCapture(Log);
                if (!loopback.Start())
                {
                    loopback.Dispose();
                    Log("[AUDIO] Loopback init failed — idling until disconnect.");
                    while (pipe.IsConnected) Thread.Sleep(500);
                    Log("[AUDIO] DorriDor disconnected (idle).");
                    continue;
                }
                try
                {
                    var header = new byte[8]; // sampleRate(4) + channels(2) + bits(2)
                    while (pipe.IsConnected)
                    {
                        var bytes = loopback.Drain();
                        if (bytes is null || bytes.Length == 0)
                        {
                            Thread.Sleep(10);
                            continue;
                        }
                        try
                        {
                            var frameTotal = 8 + bytes.Length;
                            BitConverter.GetBytes(loopback.SampleRate).CopyTo(header, 0);
                            BitConverter.GetBytes((ushort)loopback.Channels).CopyTo(header, 4);
                            BitConverter.GetBytes((ushort)16).CopyTo(header, 6);
                            pipe.Write(BitConverter.GetBytes(frameTotal), 0, 4);
                            pipe.Write(header, 0, 8);
                            pipe.Write(bytes, 0, bytes.Length);
                            pipe.Flush();
                            var wrote = ++_wroteAudio;
                            if (wrote == 1 || wrote % 200 == 0)
                            {
                                Log($"[AUDIO] wrote #{wrote} ({loopback.SampleRate}Hz {loopback.Channels}ch, {bytes.Length}B PCM16)");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"[AUDIO] Write failed: {ex.Message}");
                            break;
                        }
                    }
                }
                finally
                {
                    loopback.Dispose();
                }
                Log("[AUDIO] DorriDor disconnected — loopback torn down.");
            }
            catch (Exception ex)
            {
                Log($"[AUDIO] Server error: {ex.Message}. Restarting in 2 s...");
                Thread.Sleep(2000);
            }
        }
    }

    // ── Audit / lifecycle helpers ──────────────────────────────────

    private static void PerformAudit()
    {
        Log("--- AUDIT ---");
        try
        {
            var identity = WindowsIdentity.GetCurrent().Name;
            bool isSystem = identity.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
            int sessionId = Process.GetCurrentProcess().SessionId;

            Log($"[AUDIT] Identity : {identity}");
            Log($"[AUDIT] Is SYSTEM: {isSystem} {(isSystem ? "✗ — should be the logged-in user" : "✓ — user context")}");
            Log($"[AUDIT] Session  : {sessionId} {(sessionId > 0 ? "✓" : "✗ — Session 0, unusable")}");

            string desktopName = QueryThreadDesktopName();
            bool onDefault = desktopName.Equals("Default", StringComparison.OrdinalIgnoreCase);
            Log($"[AUDIT] Desktop  : {desktopName} {(onDefault ? "✓" : "✗ — should be Default")}");
        }
        catch (Exception ex)
        {
            Log($"[AUDIT] Exception: {ex.Message}");
        }
        Log("--- AUDIT COMPLETE ---");
    }

    private static string QueryThreadDesktopName()
    {
        var hDesktop = GetThreadDesktop(GetCurrentThreadId());
        if (hDesktop == IntPtr.Zero) return "(null)";
        GetUserObjectInformation(hDesktop, UOI_NAME, IntPtr.Zero, 0, out var needed);
        if (needed == 0) return "(unknown)";
        var buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!GetUserObjectInformation(hDesktop, UOI_NAME, buf, needed, out _))
                return "(failed)";
            return Marshal.PtrToStringUni(buf) ?? "(null)";
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // Log delegates to the shared AsyncFileLog.
    private static void Log(string message) => AsyncFileLog.Write(message);

    /// <summary>
    /// Open the module log (100 MB size limit).
    /// </summary>
    private static void InitLog()
    {
        AsyncFileLog.StartForModule(RcModules.UserCapture, 100L * 1024 * 1024);
    }
}
