using System.Drawing;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using DorriDor.Pipes;
using PriviRen.RC;
using PriviRen.RC.Shared;
using PriviRen.RC.Transfer;

namespace DorriDor;

internal partial class HeadlessContext : ApplicationContext
{
    /// <summary>
    /// Start the agent: settings and saved state first, then the tray pipes, the broker link,
    /// LAN discovery and viewer sessions, each on its own thread.
    /// </summary>
    public HeadlessContext()
    {
        _running = true;
        s_agent = this;
        Log($"[START] DDC {BuildInfo.Stamp("dev")} starting on {SafeMachineName()} (pid {System.Diagnostics.Process.GetCurrentProcess().Id}).");
        DDMMSConfig.Load(Log);
        ControllerHost = DDMMSConfig.Current.ControllerHost;
        ControllerPort = DDMMSConfig.Current.ControllerPort;
        LoadPasswordState();
        LoadXferConfig();
        StartTransfers();
        _acceptConnections = !File.Exists(RcDisabledFile);
        Log($"[START] Remote control is {(_acceptConnections ? "ON" : "OFF (turned off by the customer)")}.");
        if (s_isSafeMode) Log($"[START] Windows is in Safe Mode (SM_CLEANBOOT={s_cleanBoot}).");
        if (!LooksLikeRealInstall(RcInstallRoot() ?? ""))
            Log("[START] Not a deployed install (no DDService beside this program's folder) — no install history to seed.");
        SeedInstallHistoryAtStartup();
        DetectPrimaryScalingPct();
        Log($"[START] Primary screen scaling {_screenDpiPct}%.");
        ThreadPoolCanary.Start(Log);
        LongRunning.Start(DducCommandWriterLoop);
        LongRunning.Start(InfoPipeLoop);
        LongRunning.Start(ControlPipeLoop);
        LongRunning.Start(ClipboardSubscriberPipeLoop);
        LongRunning.Start(AudioPipeLoop);
        DDMMSConnection.Start(Log);
        LanDiscovery.Start(DDMMSConfig.Current.Serial, Log);
        StartViewerSessions();
        Log("[START] Started: tray pipes, broker link and LAN discovery are running.");
    }

    /// <summary>Stop the pipe loops and LAN discovery when the message loop ends.</summary>
    protected override void ExitThreadCore()
    {
        _running = false;
        LanDiscovery.Stop();
        Log("[EXIT] Agent stopping.");
        base.ExitThreadCore();
    }

    /// <summary>Start this process's log (module <see cref="RcModules.Client"/>, one of
    /// <see cref="RcModules.DdcLogs"/>, so a log upload takes it).</summary>
    internal static void InitLog()
    {
        AsyncFileLog.StartForModule(RcModules.Client, 100L * 1024 * 1024);
        Log($"[START] Log started: {AsyncFileLog.LogDirectory} (module {RcModules.Client}).");
    }

    /// <summary>Listen for the product's shutdown signal for the rest of the process.</summary>
    internal static void StartExitListener()
    {
        try
        {
            s_exitListener ??= new DdcExitListener();
            Log("[EXIT] Listening for the shutdown signal " + s_exitListener.EventName + ".");
        }
        catch (Exception ex) { Log($"[EXIT] Could not listen for the shutdown signal ({ex.GetType().Name}: {ex.Message})."); }
    }

    /// <summary>
    /// Write one log line. A line equal to the one before is counted instead of written; the count
    /// is written when a different line comes, or at most every <see cref="LogRepeatFlushTicks"/>
    /// while the repeats go on.
    /// </summary>
    internal static void Log(string message)
    {
        lock (_logLock)
        {
            long now = MonoClock.Ticks;
            if (message == _logLastMessage)
            {
                _logRepeatCount++;
                if (now - _logLastFlushTicks < LogRepeatFlushTicks) return;
                AsyncFileLog.Write($"[LOG] (the line above repeated {_logRepeatCount} more time(s))");
                _logRepeatCount = 0;
                _logLastFlushTicks = now;
                return;
            }
            if (_logRepeatCount > 0)
                AsyncFileLog.Write($"[LOG] (the line above repeated {_logRepeatCount} more time(s))");
            _logRepeatCount = 0;
            _logLastMessage = message;
            _logLastFlushTicks = now;
            AsyncFileLog.Write(message);
        }
    }

    /// <summary>
    /// Long-running client of the DDUserInfo pipe: read the tray's DDUC-HELLO (the customer's name
    /// and folders), keep the pipe as the channel the DDC-* commands go out on, push the state the
    /// tray starts from, and connect again when the tray goes away.
    /// </summary>
    private void InfoPipeLoop()
    {
        Log("[INFO-PIPE] Info pipe client started.");
        bool waitingSaid = false;
        while (_running)
        {
            NamedPipeClientStream? pipe = null;
            bool connected = false;
            try
            {
                // Asynchronous handle: the writer task writes while this thread reads.
                pipe = new NamedPipeClientStream(".", "DDUserInfo", PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(PipeClientLoop.ConnectTimeoutMs);
                connected = true;
                waitingSaid = false;
                byte[]? hello = PipeClientLoop.ReadFrame(pipe, 64 * 1024, "[INFO-PIPE]", Log);
                string body = hello == null ? "" : Encoding.UTF8.GetString(hello);
                if (!body.StartsWith("DDUC-HELLO/", StringComparison.OrdinalIgnoreCase))
                    Log("[INFO-PIPE] The tray did not start with DDUC-HELLO — reconnecting.");
                else
                {
                    ParseDducHello(body);
                    Log($"[INFO-PIPE] Connected to CybeRix info pipe; hello from {s_dducUsername} (downloads: {s_dducDownloads}).");
                    s_dducCommandPipe = pipe;
                    PushInitialStateToTray();
                    // The tray writes nothing after its hello; a read returns only when it goes.
                    var probe = new byte[1];
                    while (_running && pipe.Read(probe, 0, 1) > 0) { }
                    Log("[INFO-PIPE] Tray disconnected from the info pipe.");
                }
            }
            catch (Exception ex) when (!connected)
            {
                if (!waitingSaid)
                    Log($"[INFO-PIPE] \\\\.\\pipe\\DDUserInfo not available ({ex.GetType().Name}: {ex.Message}) — retrying every {PipeClientLoop.RetryDelayMs / 1000} s.");
                waitingSaid = true;
            }
            catch (Exception ex) { Log($"[INFO-PIPE] Pipe error ({ex.GetType().Name}: {ex.Message}) — reconnecting."); }
            finally
            {
                if (ReferenceEquals(s_dducCommandPipe, pipe)) s_dducCommandPipe = null;
                try { pipe?.Dispose(); } catch { }
            }
            if (_running) Thread.Sleep(PipeClientLoop.RetryDelayMs);
        }
    }

    /// <summary>What the tray shows from the moment it connects.</summary>
    private static void PushInitialStateToTray()
    {
        PushPwStateToTray();
        PushTrustListToTray();
        PushTempPwToTray();
        PushBrokerStateToTray();
        PushAcceptStateToTray();
        PushDdrIdToTray();
        OfferHeldConsentRequest(first: false);
    }

    private static void PushAcceptStateToTray() =>
        SendDducCommand($"DDC-RC-ACCEPT/1\nSTATE: {(_acceptConnections ? "on" : "off")}\n\n");

    /// <summary>
    /// Long-running client of the DDUserAudio pipe. Each frame is
    /// <c>[u32 rate][u16 channels][u16 bits][PCM16]</c> after its length; reading them keeps the
    /// tray's writer moving. The format is logged when it changes. While a session runs and
    /// <see cref="s_allowAudio"/> is on, each frame goes to the viewer whole as type 12.
    /// </summary>
    private void AudioPipeLoop()
    {
        Log("[AUDIO] Audio pipe client started.");
        PipeClientLoop.RunFramed(
            "DDUserAudio", tag: "[AUDIO]", maxFrame: 1 << 20,
            isRunning: () => _running, log: Log,
            onFrame: OnAudioFrame,
            connectedLine: "Connected to CybeRix audio pipe.",
            onDisconnect: () => s_audioFormat = "");
    }

    private static bool OnAudioFrame(byte[] frame)
    {
        if (frame.Length < 8)
        {
            Log($"[AUDIO] Frame of {frame.Length} B is shorter than its header — dropped.");
            return false;
        }
        string format = $"{BitConverter.ToInt32(frame, 0)} Hz, {BitConverter.ToUInt16(frame, 4)} ch, {BitConverter.ToUInt16(frame, 6)}-bit";
        if (format != s_audioFormat)
        {
            s_audioFormat = format;
            Log($"[AUDIO] Tray audio is {format}.");
        }
        if (s_allowAudio && _activeDdrStream != null) SendDataFrame(12, frame, frame.Length);
        return true;
    }

    /// <summary>Queue a DDC-* frame for the tray; dropped (and logged) when the queue is full.</summary>
    internal static void SendDducCommand(string cmd)
    {
        if (!s_dducCmdQueue.TryAdd(cmd))
            Log("[DDUC-CMD] Command queue full — dropping " + cmd.Split('\n')[0] + ".");
    }

    /// <summary>End the current viewer session, if any; the agent stays online.</summary>
    internal static void DisconnectActiveSession()
    {
        var stream = _activeDdrStream;
        if (stream == null)
        {
            Log("[SESSION] Disconnect asked for, but no session is running.");
            return;
        }
        SendPeerByeToDdr("customer-disconnect");
        try { stream.Close(); } catch { }
        Log("[SESSION] Session ended at the customer's request.");
    }

    /// <summary>Turn remote control on or off; the choice survives a restart
    /// (<see cref="RcDisabledFile"/>) and the tray is told.</summary>
    private static void SetAcceptConnections(bool on)
    {
        _acceptConnections = on;
        try
        {
            if (on) File.Delete(RcDisabledFile);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RcDisabledFile)!);
                File.WriteAllText(RcDisabledFile, DateTime.UtcNow.ToString("o"));
            }
        }
        catch (Exception ex) { Log($"[CTRL-PIPE] Could not save the remote-control switch ({ex.GetType().Name}: {ex.Message}) — it holds until restart."); }
        Log($"[CTRL-PIPE] Remote control is now {(on ? "ON" : "OFF")}.");
        PushAcceptStateToTray();
    }

    /// <summary>
    /// The customer's answer to the broker's log request shown by DDC-LOGREQ/1:
    /// <c>accept|decline;&lt;request id&gt;</c>. Only the request asked for is answered, once.
    /// </summary>
    private static void OnLogRequestAnswer(string arg)
    {
        string[] parts = (arg ?? "").Split(';');
        bool accept = parts[0].Trim().Equals("accept", StringComparison.OrdinalIgnoreCase);
        string id = parts.Length > 1 ? parts[1].Trim() : "";
        string note;
        lock (s_logReqLock)
        {
            if (!s_requestShape.IsMatch(id) || !string.Equals(id, s_askedRequest, StringComparison.Ordinal))
            {
                Log("[LOGUP] Answer to a log request that is not the open one — ignored.");
                return;
            }
            note = s_askedNote;
            s_askedRequest = "";
        }
        if (!accept)
        {
            Log($"[LOGUP] The customer declined log request {id}.");
            return;
        }
        StartLogUpload("answer to log request " + id, note, reportToTray: true, answersRequest: id);
    }

    /// <summary>Load the saved update state (last commit seen and when).</summary>
    private static UpdateStateRecord LoadUpdateState() =>
        PriviRen.RC.Config.HardenedConfig.TryLoad<UpdateStateRecord>(UpdateStateFile, Log, null, true)
        ?? new UpdateStateRecord(0, "", "", DateTime.MinValue);

    /// <summary>Forget the cached free space, so the next report measures again.</summary>
    private static void ResetFreeCache() => Interlocked.Exchange(ref s_freeCacheBytes, -1);

    /// <summary>The FREE and RESERVE lines of a DDC-XFER-STATE/1: free bytes on the volume the
    /// transfer lands on (measured once per transfer) and the customer's reserve.</summary>
    private static string XferSpaceTrailer(string dir, string? saveDir)
    {
        long free = Interlocked.Read(ref s_freeCacheBytes);
        if (free < 0)
        {
            try
            {
                string? at = saveDir ?? s_dducDownloads;
                string? root = string.IsNullOrEmpty(at) ? null : Path.GetPathRoot(Path.GetFullPath(at!));
                if (!string.IsNullOrEmpty(root)) free = new DriveInfo(root!).AvailableFreeSpace;
            }
            catch (Exception ex) { Log($"[CLIP] Free space unknown for the {dir} transfer ({ex.GetType().Name})."); }
            if (free >= 0) Interlocked.Exchange(ref s_freeCacheBytes, free);
        }
        return (free >= 0 ? $"FREE: {free}\n" : "") + $"RESERVE: {(long)s_xferMinFreeGb << 30}\n";
    }

    /// <summary>Send one session frame to the viewer.</summary>
    private static void SendDataFrame(byte type, byte[] payload, int len) => s_tx.Send(type, payload, len);

    private static volatile bool _running;
    private static DdcExitListener? s_exitListener;
    private static string s_audioFormat = "";
    private static readonly long LogRepeatFlushTicks = TimeSpan.FromSeconds(60).Ticks;

    /// <summary>The viewer session's socket; null while there is no session.</summary>
    internal static volatile NetworkStream? _activeDdrStream;
    private static volatile PipeStream? s_dducCommandPipe;
    private TransferSession? _xfer;

    /// <summary>A chat line's cap in base64 characters: it fits one 4096-byte control frame.</summary>
    private const int MaxChatBase64Chars = 4000;
    private static volatile int s_remoteClipCount;
    private static long s_remoteClipBytes;
    internal static volatile string? s_dducUsername, s_dducUserProfile, s_dducDownloads, s_dducDocuments, s_dducPublicDownloads;

    /// <summary>The ready-marker Apply-Update.bat looks for in the install root.</summary>
    private const string PendingUpdateMarker = "PendingUpdate.txt";
    /// <summary>The hidden file in an inbox job folder that holds its dest-folder token.</summary>
    private const string JobTokenMarkerFile = ".rc-job-token";
    /// <summary>Larger than any file we ship.</summary>
    private const long MaxUpdateFileBytes = 512L << 20;
    /// <summary>How often the customer-exit wait looks at the apply lock again.</summary>
    private const int ApplyLockPollMs = 1000;
    /// <summary>How long leaving may take: letting go of held input, flushing the log.</summary>
    private const int ExitGraceMs = 2000;
    private const int PwIterations = 100_000;

    private Rectangle _screenBounds;
    private static int s_lastEncodedW, s_lastEncodedH;
    private static volatile int s_viewerW, s_viewerH;
    private static int s_customerExitWaiting;
    private static UnattendedPwRecord? _unattendedPw;
    private static volatile bool s_tempPwReHelloPending;
    /// <summary>Whether the running session was let in by the customer's own click.</summary>
    internal static bool SessionAcceptedLocally { get; set; }
    private const string ReconnectAuthKeyPath = @"SOFTWARE\PriviRen\RC\ReconnectAuth";
    private static volatile bool s_reconnectAuthArmed;
    private static int s_reconnectTouchRunning;
    private static volatile bool s_companiesLoaded;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private const uint MONITOR_DEFAULTTOPRIMARY = 1, MONITOR_DEFAULTTONEAREST = 2;
    private const int MDT_EFFECTIVE_DPI = 0;
}
