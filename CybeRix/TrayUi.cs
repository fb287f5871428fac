using System.Collections.Specialized;
using System.Globalization;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using PriviRen.RC;
using PriviRen.RC.Wire;

namespace CybeRix;

/// <summary>
/// The tray program's face: the notification-area icon and its menu, the state DorriDor reports
/// over the info pipe, the status and settings windows, the popups, and the customer's requests,
/// which go to DorriDor as control commands.
///
/// Threading: built on the UI thread before the message loop runs. The state setters and Show*
/// calls arrive from the pipe, instance and exit threads; state is kept under a lock and every
/// window or clipboard touch is marshalled to the UI thread.
/// </summary>
internal sealed class TrayUi : ApplicationContext
{
    /// <summary>The running tray, for the pipe dispatcher; null until built and in the headless fallback.</summary>
    public static TrayUi? Instance { get; private set; }

    /// <summary>How the PriviRen servers look from here, for the status window's banner.</summary>
    public enum BrokerState { Ok, Difficulty, Unreachable }

    /// <summary>One company on the trusted or blocked list (DDC-TRUSTLIST <c>id\tname\taddedUtc</c>).</summary>
    public sealed class TrustEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>When it was added, ISO-8601 round-trip UTC.</summary>
        public string AddedUtc { get; set; } = "";
    }

    /// <summary>Everything the status window shows, read at once.</summary>
    public struct StatsSnapshot
    {
        public TrayState state;
        public bool brokerOfflineHint;
        public DateTime brokerLastLiveAt;
        public bool brokerLinked;
        public string ddrId;
        public string ddcStatus;
        public DateTime xferStartedAt;
        public long xferTotalFiles, xferFilesDone, xferTotalBytes, xferBytesDone, xferBytesPerSec;
        public string xferCurrentPath;
        public long loggerFreeBytes, loggerReserveBytes;
        public bool xferVerifying;
        public long xferVerifyTotalBytes, xferVerifyFilledBytes, xferVerifyBytesPerSec;
    }

    private const string DisplayName = "IXRORIO Remote";
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private readonly Action<string> _log;
    private readonly UiAnchor _ui;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _miStatus;
    private readonly ToolStripMenuItem _miToggle;
    private readonly bool _watchingClipboard;
    private uint _ownClipboardSequence;
    private SettingsWindow? _settings;
    private StatsWindow? _stats;
    private ConsentPopup? _consent;
    private ChatPopup? _chat;

    private readonly object _gate = new();
    private string _ddcStatus = "not connected";
    private bool _ddcLinked;
    private bool _rcActive;
    private string _company = "";
    private bool _accept = true;
    private string _ddrId = "";
    private string _tempPw = "";
    private IReadOnlyList<TrustEntry> _trusted = Array.Empty<TrustEntry>();
    private IReadOnlyList<TrustEntry> _blocked = Array.Empty<TrustEntry>();
    private bool _unattendedSet;
    private bool _tempEnabled = true;
    private int _tempLen = 8;
    private string _charset = "alnum";
    private bool _directLane = true;
    private int _minFreeGb = 10;
    private bool _xferAllowed = true;
    private bool _brokerUp;
    private bool _brokerOffline;
    private DateTime _brokerLastLive;
    private long _freeBytes = -1, _reserveBytes = -1;
    private bool _xferActive;
    private string _xferDir = "down";
    private string _xferPath = "";
    private DateTime _xferStarted;
    private long _filesDone, _filesTotal, _bytesDone, _bytesTotal, _bytesPerSec;
    private bool _verifying;
    private long _verifyDone, _verifyTotal, _verifyPerSec;

    /// <summary>Build the icon and its menu on the calling (UI) thread and become <see cref="Instance"/>.</summary>
    public TrayUi(Action<string> log)
    {
        _log = log;
        _ui = new UiAnchor(this);
        _ = _ui.Handle; // the window that marshals to this thread must exist before other threads call in

        _miStatus = new ToolStripMenuItem("", null, (_, _) => ShowStatus()) { Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        _miToggle = new ToolStripMenuItem("", null, (_, _) => RequestToggleRemoteControl());
        var menu = new ContextMenuStrip();
        menu.Items.Add(_miStatus);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings", null, (_, _) => ShowSettingsWindow());
        menu.Items.Add("Create IT ticket…", null, (_, _) => Settings().ShowTicketsPage());
        menu.Items.Add(_miToggle);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit " + DisplayName, null, (_, _) => ConfirmExit());

        _icon = new NotifyIcon { ContextMenuStrip = menu };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowStatus(); };
        RefreshIcon();
        _icon.Visible = true;

        TrayPromotion.EnsurePromoted(Environment.ProcessPath ?? "", DisplayName, log);
        _watchingClipboard = WatchClipboard();
        Instance = this;
        log("[TRAY] Tray icon up.");
    }

    // ───── State read by the windows ─────

    public bool AcceptConnections { get { lock (_gate) return _accept; } }
    public bool RcActive { get { lock (_gate) return _rcActive; } }
    public bool DirectLaneEnabled { get { lock (_gate) return _directLane; } }
    public bool XferAllowed { get { lock (_gate) return _xferAllowed; } }
    public int XferMinFreeGb { get { lock (_gate) return _minFreeGb; } }
    public bool UnattendedPwSet { get { lock (_gate) return _unattendedSet; } }
    public bool TempPwEnabled { get { lock (_gate) return _tempEnabled; } }
    public int TempPwLength { get { lock (_gate) return _tempLen; } }
    /// <summary>"digits", "alnum" or "alnumsym".</summary>
    public string TempPwCharset { get { lock (_gate) return _charset; } }
    /// <summary>The current temp code; empty while none is known or temp passwords are off.</summary>
    public string TempPw { get { lock (_gate) return _tempPw; } }
    public IReadOnlyList<TrustEntry> TrustedCompanies { get { lock (_gate) return _trusted; } }
    public IReadOnlyList<TrustEntry> BlockedCompanies { get { lock (_gate) return _blocked; } }

    /// <summary>The state the status window renders, read at once.</summary>
    public StatsSnapshot SnapshotForStats()
    {
        lock (_gate)
        {
            return new StatsSnapshot
            {
                state = StateLocked(),
                brokerOfflineHint = _brokerOffline,
                brokerLastLiveAt = _brokerLastLive,
                brokerLinked = _ddcLinked && _brokerUp,
                ddrId = _ddrId,
                ddcStatus = _ddcStatus,
                xferStartedAt = _xferActive ? _xferStarted : default,
                xferTotalFiles = _filesTotal, xferFilesDone = _filesDone,
                xferTotalBytes = _bytesTotal, xferBytesDone = _bytesDone, xferBytesPerSec = _bytesPerSec,
                xferCurrentPath = _xferPath,
                loggerFreeBytes = _freeBytes, loggerReserveBytes = _reserveBytes,
                xferVerifying = _verifying,
                xferVerifyTotalBytes = _verifyTotal, xferVerifyFilledBytes = _verifyDone, xferVerifyBytesPerSec = _verifyPerSec,
            };
        }
    }

    private TrayState StateLocked() =>
        !_accept ? TrayState.Disabled
        : _xferActive ? (_xferDir.Equals("up", StringComparison.OrdinalIgnoreCase) ? TrayState.TransferUp : TrayState.TransferDown)
        : _rcActive ? TrayState.Active
        : TrayState.Idle;

    // ───── Static helpers the windows use ─────

    /// <summary>
    /// Classify the broker link: <paramref name="linked"/> (DorriDor is here and says the link is up) is Ok.
    /// Otherwise the silence since <paramref name="lastLiveAt"/> is judged on <see cref="HealthPolicy.LinkUi"/>
    /// (session thresholds while a remote session runs): short silence is still Ok unless DorriDor said the
    /// link is down (<paramref name="offlineHint"/>), longer is Difficulty, then Unreachable. Never seen is Unreachable.
    /// </summary>
    public static BrokerState ClassifyBroker(bool offlineHint, DateTime lastLiveAt, bool linked)
    {
        if (linked && !offlineHint) return BrokerState.Ok;
        if (lastLiveAt == default) return BrokerState.Unreachable;
        bool session = Instance?.RcActive == true;
        int degradedMs = session ? HealthPolicy.LinkUi.DegradedSessionMs : HealthPolicy.LinkUi.DegradedIdleMs;
        int unreachableMs = session ? HealthPolicy.LinkUi.UnreachableSessionMs : HealthPolicy.LinkUi.UnreachableIdleMs;
        double silentMs = (DateTime.UtcNow - lastLiveAt).TotalMilliseconds;
        if (silentMs >= unreachableMs) return BrokerState.Unreachable;
        if (silentMs >= degradedMs || offlineHint) return BrokerState.Difficulty;
        return BrokerState.Ok;
    }

    /// <summary>The ID in groups of four, as people read it out: "1234 5678 9012".</summary>
    public static string FormatDdrId(string id)
    {
        string bare = new string(id.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var grouped = new StringBuilder(bare.Length + bare.Length / 4);
        for (int i = 0; i < bare.Length; i++)
        {
            if (i > 0 && i % 4 == 0) grouped.Append(' ');
            grouped.Append(bare[i]);
        }
        return grouped.ToString();
    }

    /// <summary>How long ago <paramref name="whenUtc"/> was, in words; "never" for no time.</summary>
    public static string AgoText(DateTime whenUtc)
    {
        if (whenUtc == default) return "never";
        TimeSpan ago = DateTime.UtcNow - whenUtc;
        if (ago < TimeSpan.Zero) ago = TimeSpan.Zero;
        if (ago.TotalSeconds < 60) return $"{(int)ago.TotalSeconds} s ago";
        if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes} min ago";
        if (ago.TotalHours < 24) return $"{(int)ago.TotalHours} h {ago.Minutes} min ago";
        return $"{(int)ago.TotalDays} days ago";
    }

    /// <summary>The About box: the program's version and this computer.</summary>
    public static void ShowAbout(IWin32Window owner)
    {
        using var about = new AboutPopup();
        about.ShowDialog(owner);
    }

    // ───── State setters (the info-pipe dispatcher) ─────

    /// <summary>DorriDor's link to the tray: connected (any frame) or "not connected".</summary>
    public void SetDdcStatus(string status)
    {
        bool changed;
        lock (_gate)
        {
            changed = _ddcStatus != status;
            _ddcStatus = status;
            _ddcLinked = !status.Equals("not connected", StringComparison.OrdinalIgnoreCase);
        }
        if (changed) OnUi(RefreshIcon);
    }

    /// <summary>A remote session started or ended, and who is connected.</summary>
    public void SetRcActive(bool active, string techId, string company, string techName)
    {
        lock (_gate)
        {
            _rcActive = active;
            _company = active ? (company.Length > 0 ? company : techName) : "";
        }
        OnUi(RefreshAll);
    }

    /// <summary>Whether this computer accepts remote control (DDC-RC-ACCEPT).</summary>
    public void SetAcceptState(bool on)
    {
        lock (_gate) _accept = on;
        OnUi(RefreshAll);
    }

    /// <summary>DorriDor's answer to RC-EXIT: "accepted", "waiting" or "refused" with the reason to show.</summary>
    public void SetExitReply(string state, string reason)
    {
        OnUi(() =>
        {
            switch (state)
            {
                case "accepted":
                    ShowToastNow(DisplayName, reason.Length > 0 ? reason : DisplayName + " is closing…");
                    break;
                case "waiting":
                    ShowToastNow(DisplayName, reason.Length > 0 ? reason
                        : "An update is being installed. " + DisplayName + " will close as soon as it has finished.");
                    break;
                default:
                    using (var told = new AskPopup(DisplayName, DisplayName + " was not closed",
                               reason.Length > 0 ? reason : DisplayName + " could not be closed right now.", "OK", null))
                        told.ShowDialog();
                    break;
            }
        });
    }

    /// <summary>Open the Accept/Decline popup for a connect request; the answer goes back as RC-CONSENT.</summary>
    public void ShowConsentRequest(string company, int stars, string phone, string location, string companyId, int rcCount, bool halo)
    {
        OnUi(() =>
        {
            _consent?.Dismiss();
            _consent = new ConsentPopup(company, stars, phone, location, companyId, rcCount, halo, AnswerConsent);
            _consent.Show();
            _consent.Activate();
        });
    }

    /// <summary>The request no longer needs an answer: close the popup without one.</summary>
    public void DismissConsentRequest()
    {
        OnUi(() =>
        {
            _consent?.Dismiss();
            _consent = null;
        });
    }

    /// <summary>A short notice in the corner of the screen.</summary>
    public void ShowToast(string title, string text) => OnUi(() => ShowToastNow(title, text));

    /// <summary>The operator asks for this computer's logs; the answer goes back as LOGREQ-ANSWER.</summary>
    public void ShowLogRequest(string request, string note)
    {
        OnUi(() =>
        {
            var ask = new LogRequestPopup(note, send =>
                Send("LOGREQ-ANSWER", (send ? "accept;" : "decline;") + request));
            ask.Show();
            ask.Activate();
        });
    }

    /// <summary>How the log upload of a ticket is going, for the Help &amp; Tickets page.</summary>
    public void SetTicketProgress(string stage, string text, string ticketId, string ticketUrl) =>
        OnUi(() => _settings?.SetTicketProgress(stage, text, ticketId, ticketUrl));

    /// <summary>This computer's ID, as the operator dials it.</summary>
    public void SetDdrId(string id)
    {
        lock (_gate) _ddrId = id;
    }

    /// <summary>The current temp code; empty while temp passwords are off.</summary>
    public void SetTempPw(string pw)
    {
        lock (_gate) _tempPw = pw;
        OnUi(RefreshSettings);
    }

    /// <summary>Replace the trusted and blocked lists with DorriDor's full snapshot.</summary>
    public void SetTrustList(List<TrustEntry> trusted, List<TrustEntry> blocked)
    {
        lock (_gate)
        {
            _trusted = trusted.ToArray();
            _blocked = blocked.ToArray();
        }
        OnUi(RefreshSettings);
    }

    /// <summary>The password, temp-code, direct-lane and file-transfer settings DorriDor holds.</summary>
    public void SetPasswordState(bool unattended, bool tempEnabled, int tempLen, string charset, bool directLane, int minFreeGb, bool xferAllowed)
    {
        lock (_gate)
        {
            _unattendedSet = unattended;
            _tempEnabled = tempEnabled;
            _tempLen = tempLen;
            _charset = charset;
            _directLane = directLane;
            _minFreeGb = minFreeGb;
            _xferAllowed = xferAllowed;
        }
        OnUi(RefreshSettings);
    }

    /// <summary>Whether DorriDor's broker link is up, and when the broker was last heard from.</summary>
    public void SetBrokerState(bool up, DateTime lastSeenUtc)
    {
        lock (_gate)
        {
            _brokerUp = up;
            _brokerOffline = !up;
            if (lastSeenUtc != default) _brokerLastLive = lastSeenUtc;
            else if (up) _brokerLastLive = DateTime.UtcNow;
        }
    }

    /// <summary>Free space on the transfer's volume and the reserve kept on it (-1: unknown).</summary>
    public void SetDiskSpace(long freeBytes, long reserveBytes)
    {
        lock (_gate)
        {
            _freeBytes = freeBytes;
            _reserveBytes = reserveBytes;
        }
    }

    /// <summary>A transfer is running: "up" sends files to the operator, "down" receives them.</summary>
    public void SetTransferProgress(string dir, string curFile, long filesDone, long filesTotal, long bytesDone, long bytesTotal, long bytesPerSec)
    {
        bool started;
        lock (_gate)
        {
            started = !_xferActive || _xferDir != dir;
            if (!_xferActive) _xferStarted = DateTime.UtcNow;
            _xferActive = true;
            _verifying = false;
            _xferDir = dir;
            _xferPath = curFile;
            _filesDone = filesDone; _filesTotal = filesTotal;
            _bytesDone = bytesDone; _bytesTotal = bytesTotal; _bytesPerSec = bytesPerSec;
        }
        if (started) OnUi(RefreshIcon);
    }

    /// <summary>The transfer ended (or DorriDor left): back to the session or idle icon.</summary>
    public void SetTransferDone(bool ok, long bytes)
    {
        bool was;
        lock (_gate)
        {
            was = _xferActive || _verifying;
            _xferActive = false;
            _verifying = false;
            _xferPath = "";
            _filesDone = _filesTotal = _bytesDone = _bytesTotal = _bytesPerSec = 0;
        }
        if (was)
        {
            _log($"[TRAY] Transfer {(ok ? "finished" : "ended")} ({bytes} B).");
            OnUi(RefreshIcon);
        }
    }

    /// <summary>The received copy is being verified.</summary>
    public void SetVerifyProgress(long bytesDone, long bytesTotal, long bytesPerSec)
    {
        lock (_gate)
        {
            _verifying = true;
            _verifyDone = bytesDone;
            _verifyTotal = bytesTotal;
            _verifyPerSec = bytesPerSec;
        }
    }

    /// <summary>Put the operator's files on this computer's clipboard (as a file-drop list).</summary>
    public void SetClipboardFileDropList(List<string> paths)
    {
        OnUi(() =>
        {
            try
            {
                var list = new StringCollection();
                list.AddRange(paths.ToArray());
                Clipboard.SetFileDropList(list);
                MarkOwnClipboard();
                Program.PushClipboardSnapshot(paths, null, suppressLive: true);
                _log($"[CLIP] {paths.Count} file(s) from the operator put on the clipboard.");
            }
            catch (Exception ex) { _log("[CLIP] Setting the file list failed: " + ex.Message); }
        });
    }

    /// <summary>Put the operator's text on this computer's clipboard.</summary>
    public void SetClipboardText(string text)
    {
        OnUi(() =>
        {
            try
            {
                if (text.Length == 0) Clipboard.Clear();
                else Clipboard.SetText(text);
                MarkOwnClipboard();
                Program.PushClipboardSnapshot(null, text, suppressLive: true);
                _log($"[CLIP] Text from the operator put on the clipboard ({text.Length} chars).");
            }
            catch (Exception ex) { _log("[CLIP] Setting the text failed: " + ex.Message); }
        });
    }

    /// <summary>A chat line from the operator: shown in the chat window, which opens for it.</summary>
    public void ShowChatMessage(string text)
    {
        OnUi(() =>
        {
            if (_chat == null || _chat.IsDisposed)
                _chat = new ChatPopup(line => Send("RC-CHAT", Convert.ToBase64String(Encoding.UTF8.GetBytes(line))));
            _chat.AddIncoming(text);
            _chat.ShowAndRaise();
        });
    }

    /// <summary>The operator wants the customer's attention.</summary>
    public void RingBell()
    {
        OnUi(() =>
        {
            try { SystemSounds.Exclamation.Play(); } catch { }
            ShowToastNow("🔔 " + DisplayName, "Your IT person is trying to get your attention.");
        });
    }

    // ───── Requests to DorriDor ─────

    public void RequestRefreshTrustList() => Send("GET-TRUSTLIST");

    /// <summary>Upload this computer's logs as a ticket with <paramref name="note"/>; progress comes back as DDC-LOGUP.</summary>
    public void RequestCreateTicket(string note)
    {
        string? arg = note.Length > 0 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(note)) : null;
        if (!Send("UPLOAD-LOGS", arg))
            SetTicketProgress(LogUpload.StageFailed, DisplayName + "'s service is not running, so the ticket could not be sent.", "", "");
    }

    /// <summary>Turn remote control off when it is on, on when it is off.</summary>
    public void RequestToggleRemoteControl() => Send(AcceptConnections ? "RC-DISABLE" : "RC-ENABLE");

    public void RequestSetXferAllowed(bool on) => Send("SET-XFER-ALLOWED", on ? "1" : "0");

    /// <summary>Keep at least <paramref name="gb"/> GB free (2 to 1000).</summary>
    public void RequestSetXferMinFreeGb(int gb) =>
        Send("SET-XFER-MINFREEGB", Math.Clamp(gb, 2, 1000).ToString(CultureInfo.InvariantCulture));

    public void RequestRevokeCompany(string id) => Send("REVOKE-COMPANY", id);

    public void RequestUnblockCompany(string id) => Send("UNBLOCK-COMPANY", id);

    /// <summary>End the current session; remote control stays on.</summary>
    public void RequestNormalDisconnect() => Send("RC-DISCONNECT");

    /// <summary>Disconnect, block and report whoever is connected.</summary>
    public void RequestEmergencyBlock() => Send("RC-EMERGENCY-BLOCK");

    private void AnswerConsent(bool accept, bool trust)
    {
        _consent = null;
        Send("RC-CONSENT", (accept ? "accept;" : "decline;") + (trust ? "1" : "0"));
    }

    private bool Send(string cmd, string? arg = null) => Program.SendControlCommand(cmd, arg);

    // ───── Windows ─────

    /// <summary>Open the settings window (there is one; closing only hides it).</summary>
    public void ShowSettingsWindow() => OnUi(() => Settings().ShowOrRaise());

    /// <summary>A second launch asked this copy to show itself: open the status window.</summary>
    public void ShowStatusFromLaunch() => OnUi(ShowStatus);

    /// <summary>The ID and temp code to read out to the IT person; the code is hidden during a session.</summary>
    public void ShowAccessDetails(IWin32Window owner)
    {
        string id, code;
        bool enabled, session;
        lock (_gate) { id = _ddrId; code = _tempPw; enabled = _tempEnabled; session = _rcActive; }
        string shownId = id.Length > 0 ? FormatDdrId(id) : "(waiting…)";
        string shownCode = !enabled ? "(temp password turned off)"
            : code.Length == 0 ? "(waiting…)"
            : TempCodeRules.ForDisplay(code, session);
        using var details = new AccessDetailsPopup(shownId, shownCode);
        details.ShowDialog(owner);
    }

    /// <summary>Remove the tray icon and close the windows, from any thread, waiting at most
    /// <paramref name="timeoutMs"/>. True when done in time.</summary>
    public bool ShutdownForExit(int timeoutMs)
    {
        using var done = new ManualResetEventSlim();
        void TearDown()
        {
            try { Dispose(); }
            finally { done.Set(); }
        }
        if (!_ui.InvokeRequired) TearDown();
        else
        {
            try { _ui.BeginInvoke(TearDown); }
            catch (Exception) { return false; }
        }
        return done.Wait(timeoutMs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Instance == this) Instance = null;
            if (_watchingClipboard) { try { RemoveClipboardFormatListener(_ui.Handle); } catch { } }
            _icon.Visible = false;
            _icon.Dispose();
            _consent?.Dismiss();
            _chat?.Dispose();
            _stats?.Dispose();
            _settings?.Dispose();
            _ui.Dispose();
        }
        base.Dispose(disposing);
    }

    private SettingsWindow Settings()
    {
        if (_settings == null || _settings.IsDisposed) _settings = new SettingsWindow(this, _log);
        return _settings;
    }

    private void ShowStatus()
    {
        if (_stats == null || _stats.IsDisposed) _stats = new StatsWindow(this);
        if (!_stats.Visible) _stats.Show();
        if (_stats.WindowState == FormWindowState.Minimized) _stats.WindowState = FormWindowState.Normal;
        _stats.Activate();
    }

    private void ConfirmExit()
    {
        ExitWarning warning;
        lock (_gate) warning = _xferActive ? ExitWarning.Transfer : _rcActive ? ExitWarning.Session : ExitWarning.None;
        string text = warning switch
        {
            ExitWarning.Transfer => "A file transfer is running. Exiting stops it and ends the remote session.",
            ExitWarning.Session => "Someone is connected to this computer right now. Exiting ends their session.",
            _ => "Nobody will be able to connect to this computer until " + DisplayName + " starts again.",
        };
        using var ask = new AskPopup(DisplayName, "Exit " + DisplayName + "?", text, "Exit", "Cancel");
        if (ask.ShowDialog() != DialogResult.Yes) return;
        _log($"[EXIT] Customer chose Exit (warned: {warning}).");
        if (!Send("RC-EXIT", warning.ToString()))
            ShowToastNow(DisplayName, DisplayName + "'s service is not answering, so it cannot be closed from here right now.");
    }

    private static void ShowToastNow(string title, string text) => new ToastPopup(title, text).Show();

    // ───── UI-thread upkeep ─────

    private void OnUi(Action work)
    {
        if (_ui.IsDisposed) return;
        if (!_ui.InvokeRequired) { work(); return; }
        try { _ui.BeginInvoke(work); }
        catch (InvalidOperationException) { /* torn down */ }
    }

    private void RefreshAll()
    {
        RefreshIcon();
        RefreshSettings();
    }

    private void RefreshSettings()
    {
        if (_settings != null && !_settings.IsDisposed) _settings.RefreshFromTray();
    }

    private void RefreshIcon()
    {
        TrayState state;
        string company;
        bool accept;
        lock (_gate) { state = StateLocked(); company = _company; accept = _accept; }
        string line = state switch
        {
            TrayState.Active => company.Length > 0 ? "Remote session active — " + company : "Remote session active",
            TrayState.TransferUp => "Sending files to operator",
            TrayState.TransferDown => "Receiving files from operator",
            TrayState.Disabled => "Remote control turned off",
            _ => "Idle — no active session",
        };
        _miStatus.Text = line;
        _miToggle.Text = accept ? "Turn off remote control" : "Turn on remote control";
        _icon.Icon = AppIcon.ForState(state);
        string tip = DisplayName + " — " + line;
        _icon.Text = tip.Length <= 63 ? tip : tip.Substring(0, 62) + "…";
    }

    // ───── Clipboard watch ─────

    private bool WatchClipboard()
    {
        try
        {
            if (AddClipboardFormatListener(_ui.Handle))
            {
                _log("[CLIP] Watching the clipboard.");
                return true;
            }
            _log($"[CLIP] Clipboard watch refused (error {Marshal.GetLastWin32Error()}).");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _log("[CLIP] Clipboard watch unavailable here (" + ex.Message + ").");
        }
        return false;
    }

    private void MarkOwnClipboard()
    {
        if (_watchingClipboard) _ownClipboardSequence = GetClipboardSequenceNumber();
    }

    /// <summary>The clipboard changed: mirror its files and text to DorriDor, unless the change was our own.</summary>
    private void OnClipboardChanged()
    {
        if (GetClipboardSequenceNumber() == _ownClipboardSequence) return;
        try
        {
            List<string>? paths = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToList() : null;
            string? text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            Program.PushClipboardSnapshot(paths, text);
        }
        catch (ExternalException ex)
        {
            _log("[CLIP] Reading the clipboard failed: " + ex.Message);
        }
    }

    /// <summary>The hidden window owning the UI thread: marshals calls to it and hears clipboard updates.</summary>
    private sealed class UiAnchor : Control
    {
        private readonly TrayUi _tray;
        public UiAnchor(TrayUi tray) { _tray = tray; Visible = false; }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE) _tray.OnClipboardChanged();
            base.WndProc(ref m);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
}
