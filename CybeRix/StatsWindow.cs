using System;
using System.Drawing;
using System.Windows.Forms;
using PriviRen.RC.Ui;

namespace CybeRix;

// ─────────────────────────────── Stats / command window ─────────────────────
//
// Shows the machine ID, the connection state, file-transfer and copy-verification
// progress, and the session action buttons. Refreshes every 250 ms while open —
// TrayUi holds the real state, this just renders a snapshot of it.
internal sealed class StatsWindow : Form
{
    private readonly TrayUi _tray;

    // Header
    private readonly Label _lblIdentity;    // "PriviRen Remote Control"
    private readonly Label _lblDdrId;       // "Your ID: 1234 5678 9012"
    // Status block
    private readonly Label _lblState;       // "● Remote session active"
    private readonly Label _lblDdc;          // "Remote Control: <status>"
    // Activity block
    private readonly Label _lblXfer;        // multi-line: direction, file count, bytes, elapsed
    private readonly ProgressBar _progress;
    // Disk-copy verification: shown under _lblXfer while the copy is being verified.
    private readonly Label _lblVerify;
    private readonly Panel _verifyDivider;
    // Connection footer
    private readonly Label _lblBroker;      // tinted banner — the "can't reach" strip
    // Action buttons
    private readonly Button _btnDisable;    // "Turn off remote control" / "Turn on remote control"
    private readonly System.Windows.Forms.Timer _refreshTimer;

    public StatsWindow(TrayUi tray)
    {
        _tray = tray;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        // Dark scrollbars and disabled text to match the dark theme.
        DarkScrollbars.ApplyAll(this);
        DarkDisabledText.ApplyAll(this);

        Text = "PriviRen RC — " + Environment.MachineName;
        StartPosition = FormStartPosition.Manual; // positioned above the tray in OnLoad
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = true;
        AppIcon.ApplyTo(this);
        MinimizeBox = false;
        MaximizeBox = false;
        BackColor = Color.FromArgb(25, 25, 25);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(440, 486);
        DoubleBuffered = true;

        var fontTitle = new Font("Segoe UI", 12, FontStyle.Bold);
        var fontReg = new Font("Segoe UI", 9);
        var fontMono = new Font("Consolas", 9);

        _lblIdentity = new Label
        {
            Text = "PriviRen Remote Control", Font = fontTitle,
            ForeColor = Color.FromArgb(80, 160, 240), Location = new Point(12, 8), AutoSize = true,
        };
        Controls.Add(_lblIdentity);
        var lblMachine = new Label
        {
            // The machine name, so the user can confirm which PC this is.
            Text = Environment.MachineName,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 220, 140),
            TextAlign = ContentAlignment.TopRight,
            Location = new Point(208, 11), Size = new Size(220, 22),
            AutoEllipsis = true,
        };
        Controls.Add(lblMachine);

        _lblDdrId = new Label
        {
            Text = "Your ID: …", Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(120, 220, 140), Location = new Point(12, 40),
            Size = new Size(416, 26), AutoSize = false,
        };
        Controls.Add(_lblDdrId);

        _lblState = new Label
        {
            Font = fontReg, Location = new Point(12, 68), Size = new Size(416, 22),
        };
        Controls.Add(_lblState);

        _lblDdc = new Label
        {
            Font = fontReg, ForeColor = Color.LightGray,
            Location = new Point(12, 92), Size = new Size(416, 22),
        };
        Controls.Add(_lblDdc);

        _lblXfer = new Label
        {
            Font = fontMono, ForeColor = Color.FromArgb(230, 180, 60),
            Location = new Point(12, 124), Size = new Size(416, 76),
        };
        Controls.Add(_lblXfer);

        _progress = new ProgressBar
        {
            Style = ProgressBarStyle.Continuous,
            Minimum = 0, Maximum = 1000, Location = new Point(12, 204), Size = new Size(416, 14),
            Visible = false,
        };
        Controls.Add(_progress);
        // Disk-copy verification status — sits between the transfer block above and the
        // session controls below, so a running verify never overlaps either.
        _verifyDivider = new Panel
        {
            BackColor = UiPalette.Border,
            Location = new Point(12, 222), Size = new Size(416, 1),
            Visible = false,
        };
        Controls.Add(_verifyDivider);
        _lblVerify = new Label
        {
            Font = fontMono, ForeColor = Color.FromArgb(90, 200, 130),
            Location = new Point(12, 228), Size = new Size(416, 22),
            Visible = false,
        };
        Controls.Add(_lblVerify);

        var btnPassword = MakeActionButton(
            text: "Show my temp password",
            bg: UiPalette.Accent,
            x: 12, y: 260, w: 250, h: 30);
        btnPassword.Click += (_, _) => ShowTempPassword();
        Controls.Add(btnPassword);

        var btnSettings = MakeActionButton(
            text: "Settings",
            bg: UiPalette.BtnBg,
            x: 272, y: 260, w: 156, h: 30);
        btnSettings.Click += (_, _) => _tray.ShowSettingsWindow();
        Controls.Add(btnSettings);

        // ── End-session section ──
        Controls.Add(new Label
        {
            Text = "End this session", Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.Gainsboro,
            Location = new Point(12, 298), Size = new Size(416, 18),
        });
        var btnDisconnect = MakeActionButton(
            text: "Disconnect",
            bg: Color.FromArgb(55, 120, 80),
            x: 12, y: 318, w: 204, h: 30);
        btnDisconnect.Click += (_, _) => _tray.RequestNormalDisconnect();
        Controls.Add(btnDisconnect);
        _btnDisable = MakeActionButton(
            text: "Turn off remote control",
            bg: Color.FromArgb(184, 120, 26),
            x: 224, y: 318, w: 204, h: 30);
        _btnDisable.Click += (_, _) => _tray.RequestToggleRemoteControl();
        Controls.Add(_btnDisable);

        // Visual separation: this button is NOT a session control (it disconnects the
        // peer, blocks it, and reports it), so it gets its own section with a warning
        // line above it rather than sitting tight against the two End-session controls.
        Controls.Add(new Panel
        {
            BackColor = UiPalette.Border,
            Location = new Point(12, 360), Size = new Size(416, 1),
        });
        Controls.Add(new Label
        {
            Text = "Only use this if you don't recognize who is connected. It disconnects them, blocks them from connecting again, and reports them to PriviRen.",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(235, 120, 120),
            Location = new Point(12, 368), Size = new Size(416, 40),
        });
        var btnEmergencyBlock = MakeActionButton(
            text: "Emergency Disconnect && Block",
            bg: Color.FromArgb(178, 48, 40),
            x: 12, y: 412, w: 416, h: 34);
        btnEmergencyBlock.Click += (_, _) => ConfirmEmergencyBlock();
        Controls.Add(btnEmergencyBlock);

        // Tinted banner spanning the full panel width along the bottom — red while
        // unreachable, amber on difficulty, green once connected. Always visible.
        _lblBroker = new Label
        {
            Font = new Font("Segoe UI", 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(0, 454), Size = new Size(440, 28), AutoEllipsis = true,
        };
        Controls.Add(_lblBroker);

        _refreshTimer = new System.Windows.Forms.Timer { Interval = 250 };
        _refreshTimer.Tick += (_, _) => RenderFromSnapshot();
        _refreshTimer.Start();

        ResumeLayout(true);
        RenderFromSnapshot();
    }

    public override void Refresh()
    {
        if (IsDisposed) return;
        RenderFromSnapshot();
        base.Refresh();
    }

    private void RenderFromSnapshot()
    {
        if (IsDisposed) return;
        var s = _tray.SnapshotForStats();

        // ── Header / state ──
        // An unreachable broker shows ahead of every tray state (Active included), so
        // "Remote session active" is never shown while the link is down.
        if (s.state != TrayState.Disabled
            && TrayUi.ClassifyBroker(s.brokerOfflineHint, s.brokerLastLiveAt, s.brokerLinked) == TrayUi.BrokerState.Unreachable)
        {
            _lblState.Text = "⚠ Waiting for PriviRen servers…";
            _lblState.ForeColor = Color.FromArgb(236, 96, 84);
        }
        else
        {
        switch (s.state)
        {
            case TrayState.TransferUp:
                _lblState.Text = "⬆ Sending files to operator";
                _lblState.ForeColor = Color.FromArgb(255, 160, 50);
                break;
            case TrayState.TransferDown:
                _lblState.Text = "⬇ Receiving files from operator";
                _lblState.ForeColor = Color.FromArgb(255, 160, 50);
                break;
            case TrayState.Active:
                _lblState.Text = "● Remote session active";
                _lblState.ForeColor = Color.FromArgb(80, 200, 110);
                break;
            case TrayState.Disabled:
                _lblState.Text = "⊘ Remote control turned off";
                _lblState.ForeColor = Color.FromArgb(232, 90, 90);
                break;
            default:
                _lblState.Text = "○ Idle — no active session";
                _lblState.ForeColor = Color.LightGray;
                break;
        }
        }

        // ── Header ──
        _lblDdrId.Text = string.IsNullOrEmpty(s.ddrId)
            ? "Your ID: (waiting…)"
            : "Your ID: " + TrayUi.FormatDdrId(s.ddrId);

        // ── Connection footer ──
        // The banner follows the tray's own broker classification.
        _lblDdc.Text = "Remote Control: " + s.ddcStatus;
        if (s.state == TrayState.Disabled)
        {
            _lblBroker.BackColor = Color.FromArgb(70, 70, 74);
            _lblBroker.ForeColor = Color.Gainsboro;
            _lblBroker.Text = "PriviRen servers: not connected — remote control is off";
        }
        else switch (TrayUi.ClassifyBroker(s.brokerOfflineHint, s.brokerLastLiveAt, s.brokerLinked))
        {
            case TrayUi.BrokerState.Ok:
                _lblBroker.BackColor = Color.FromArgb(34, 78, 48);
                _lblBroker.ForeColor = Color.FromArgb(165, 235, 185);
                _lblBroker.Text = "PriviRen servers: connected";
                break;
            case TrayUi.BrokerState.Difficulty:
                _lblBroker.BackColor = Color.FromArgb(184, 120, 26);
                _lblBroker.ForeColor = Color.White;
                _lblBroker.Text = "⚠  Difficulty reaching PriviRen servers — please wait…";
                break;
            default:
                _lblBroker.BackColor = Color.FromArgb(178, 48, 40);
                _lblBroker.ForeColor = Color.White;
                _lblBroker.Text = "⚠  PriviRen Servers are not reachable right now, please wait a few minutes…   (last seen " + TrayUi.AgoText(s.brokerLastLiveAt) + ")";
                break;
        }

        if (s.state == TrayState.TransferUp || s.state == TrayState.TransferDown)
        {
            var arrow = s.state == TrayState.TransferUp ? "↑" : "↓";
            string elapsed = "0s";
            if (s.xferStartedAt != default)
            {
                var d = DateTime.UtcNow - s.xferStartedAt;
                elapsed = d.TotalSeconds < 60
                    ? $"{d.TotalSeconds:F0}s"
                    : $"{(int)d.TotalMinutes}m{d.Seconds:00}s";
            }
            string filesPart = s.xferTotalFiles > 0
                ? $"{arrow} files: {s.xferFilesDone}/{s.xferTotalFiles}"
                : $"{arrow} files: {s.xferFilesDone}";
            string bytesPart = s.xferTotalBytes > 0
                ? $"  bytes: {FmtMB(s.xferBytesDone)} / {FmtMB(s.xferTotalBytes)}"
                : $"  bytes: {FmtMB(s.xferBytesDone)}";
            string ratePart = s.xferBytesPerSec > 0 ? $"  rate: {FmtMB(s.xferBytesPerSec)}/s" : "";
            string currentPart = string.IsNullOrEmpty(s.xferCurrentPath) ? "" : $"\ncurrent: {Trunc(s.xferCurrentPath, 50)}";
            SetText(_lblXfer, $"{filesPart}{bytesPart}{ratePart}  ({elapsed}){currentPart}{DiskLine(s.loggerFreeBytes, s.loggerReserveBytes)}");
            if (s.xferTotalBytes > 0)
            {
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Visible = true;
                // Determinate bar: fraction of the byte counter, clamped to [0, 1], so it
                // agrees with the "bytes: X / Y" line above.
                int pct = (int)(1000.0 * Math.Clamp((double)s.xferBytesDone / s.xferTotalBytes, 0.0, 1.0));
                _progress.Value = pct;
            }
            else
            {
                _progress.Style = ProgressBarStyle.Marquee;
                _progress.Visible = true;
            }
        }
        else
        {
            SetText(_lblXfer, "(no transfer in progress)" + DiskLine(s.loggerFreeBytes, s.loggerReserveBytes));
            _progress.Visible = false;
        }

        // ── Disk-copy verification ──
        if (s.xferVerifying)
        {
            // Filled = bytes verified; total = bytes to verify. Falls back to a
            // count-only line while no total is known.
            string filled = s.xferVerifyTotalBytes > 0
                ? FmtMB(s.xferVerifyFilledBytes) + " / " + FmtMB(s.xferVerifyTotalBytes)
                : FmtMB(s.xferVerifyFilledBytes);
            string rate = s.xferVerifyBytesPerSec > 0 ? $"  rate: {FmtMB(s.xferVerifyBytesPerSec)}/s" : "";
            SetText(_lblVerify, $"🛡 verifying the copy: {filled}{rate}");
            _lblVerify.Visible = true;
            _verifyDivider.Visible = true;
            _lblVerify.BringToFront(); // above the transfer block area / progress bar
        }
        else
        {
            _lblVerify.Visible = false;
            _verifyDivider.Visible = false;
        }

        if (s.state == TrayState.Disabled)
        {
            _btnDisable.Text = "Turn on remote control";
            _btnDisable.BackColor = Color.FromArgb(55, 120, 80);
        }
        else
        {
            _btnDisable.Text = "Turn off remote control";
            _btnDisable.BackColor = Color.FromArgb(184, 120, 26);
        }
    }

    // ───── Helpers ─────

    // Skip no-op writes: reassigning the same text still invalidates and repaints
    // the label on every 250ms tick.
    private static void SetText(Label lbl, string text)
    {
        if (!string.Equals(lbl.Text, text, StringComparison.Ordinal))
            lbl.Text = text;
    }

    private static string FmtMB(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024.0) return $"{kb:F1} KB";
        double mb = kb / 1024.0;
        if (mb < 1024.0) return $"{mb:F1} MB";
        double gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }

    private static string Trunc(string s, int max)
        => s.Length > max ? s.Substring(0, Math.Max(0, max - 3)) + "..." : s;

    // Free-space line under the transfer block; empty when the free space is unknown
    // (negative). With a reserve, shows what is usable above it or a disk-full warning.
    private static string DiskLine(long freeBytes, long reserveBytes)
    {
        if (freeBytes < 0) return "";
        if (reserveBytes <= 0) return "\ndisk: " + FmtMB(freeBytes) + " free";
        long usable = freeBytes - reserveBytes;
        if (usable > 0) return $"\ndisk: {FmtMB(freeBytes)} free ({FmtMB(usable)} usable here)";
        return $"\n⚠ DISK FULL — {FmtMB(freeBytes)} free, {FmtMB(reserveBytes)} reserved";
    }

    private static Button MakeActionButton(string text, Color bg, int x, int y, int w, int h)
    {
        var btn = new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(w, h),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = bg,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    private void ShowTempPassword()
    {
        _tray.ShowAccessDetails(this);
    }

    private void ConfirmEmergencyBlock()
    {
        if (MessageBox.Show(this,
            "Disconnect and block the company connected to your computer?\n\n" +
            "They will be disconnected now, blocked from connecting again, and reported to PriviRen.\n\n" +
            "Only do this if you don't recognize who is connected. You can undo it later in Settings → Trusted Computers.",
            "Emergency Disconnect & Block",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            _tray.RequestEmergencyBlock();
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Position at the bottom-right of the working area — not screen-centered —
        // on whichever screen the cursor is on.
        try
        {
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(Math.Max(area.Left, area.Right - Width - 12),
                                 Math.Max(area.Top, area.Bottom - Height - 12));
        }
        catch { /* default location is fine */ }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _refreshTimer.Stop();
        _refreshTimer.Dispose();
        base.OnFormClosed(e);
    }
}
