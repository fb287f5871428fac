/*
 * Implements a settings window that keeps no settings of its own: widgets are filled from the
 * TrayUi snapshot by RefreshFromTray, and each user change goes back out as a TrayUi request or a
 * Program.SendControlCommand call. The constructor builds seven stacked pages in a
 * VerticalTabHost, and OnShown sizes the window once from their measured content. Closing by the
 * user only hides the form, so ShowOrRaise can bring the same instance back, restarting a
 * ten-second countdown before the unattended-password boxes unlock. ApplyEnabledState is the
 * single place that decides what is editable, combining the countdown with TrayUi.RcActive so that
 * most settings lock while a remote-control session is live.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CybeRix
{
    /// <summary>
    /// Every control field is created in BuildUi from the constructor, so all public methods assume
    /// construction has finished before they touch the widgets.
    /// </summary>
    internal sealed class SettingsWindow : Form
    {
        /// <summary>
        /// Both the source of every displayed value (AcceptConnections, XferAllowed, TempPw and so
        /// on) and the receiver of most change requests.
        /// </summary>
        private readonly TrayUi _tray;
        /// <summary>
        /// Line logger used for password and temp-code actions; it is also passed to the ticket
        /// panel.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// Lays out the whole form up front; nothing is shown until ShowOrRaise, and the final
        /// window size is set later in OnShown.
        /// </summary>
        public SettingsWindow(TrayUi tray, Action<string> log)
        {
            _tray = tray;
            _log = log;

            // Layout is suspended while the page tree is built and resumed with a full layout pass
            // afterwards, so the controls are not laid out once per control added.
            SuspendLayout();
            // Declares the design baseline as 96 DPI, so Dpi auto-scaling multiplies sizes by the
            // current DPI divided by 96, for example by 1.5 at 144 DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            PriviRen.RC.Ui.DarkScrollbars.ApplyAll(this);
            PriviRen.RC.Ui.DarkDisabledText.ApplyAll(this);
            Text = "PriviRen RC — Settings";
            BackColor = BgForm;
            ForeColor = FgText;
            Font = new Font("Segoe UI", 9F);
            AutoSize = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            CybeRix.AppIcon.ApplyTo(this);
            // BuildUi runs while layout is suspended; it must come before any method that reads
            // the control fields.
            BuildUi();
            ResumeLayout(true);

            // One-second ticks drive the countdown; the timer is only started by StartCountdown,
            // so it stays idle until the window is first shown.
            _countdown = new Timer { Interval = 1000 };
            _countdown.Tick += (s, e) => CountdownTick();
        }

        // -------- Public --------

        public void ShowOrRaise()
        {
            // The countdown restarts on every show, so the password boxes are locked for
            // UnlockSeconds each time the window is opened, not only the first time.
            StartCountdown();
            // Asks the tray to refresh the trust list, then repaints right away from whatever
            // snapshot the tray already holds; RebuildTrustRows inside RefreshFromTray draws the
            // rows from that snapshot.
            _tray.RequestRefreshTrustList();
            RefreshFromTray();
            if (!Visible)
            {
                Show();
            }
            // Show alone does not restore a minimized window, so the state is reset before the
            // window is raised and focused.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Cancelling the close keeps the form and all of its controls alive, which is what lets
        /// ShowOrRaise and ShowTicketsPage reuse a single instance.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Hide rather than close so it reopens instantly.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                // The countdown is stopped here and restarted from UnlockSeconds by ShowOrRaise,
                // so hiding never leaves a partly elapsed countdown behind.
                _countdown.Stop();
                // A free-space value still waiting on its 700 ms debounce is sent now; without
                // this, an edit made just before closing would be sent only if the timer later
                // ticked on the hidden form.
                FlushXferChange();
                Hide();
                return;
            }
            // Any close reason other than the user closing the window goes through the normal path
            // and really closes the form.
            base.OnFormClosing(e);
        }

        // -------- Tabbed content --------
        // Seven pages on the left; only the selected one shows. The window's
        // client size is set once from the measured content.

        private PriviRen.RC.Ui.VerticalTabHost _tabs;
        /// <summary>
        /// Guards OnShown so measuring and resizing happen only once; later shows keep whatever
        /// size the user has chosen.
        /// </summary>
        private bool _sized;
        private PriviRen.RC.Ui.TicketPanel _ticketPanel; // Help & Tickets page
        /// <summary>
        /// Stays -1 until BuildUi assigns it, and ShowTicketsPage checks for that before selecting
        /// the page.
        /// </summary>
        private int _ticketPageIndex = -1;

        /// <summary>
        /// Adds the pages in a fixed order; the index of each AddPage call is the value
        /// SelectedIndex must use to reach that page.
        /// </summary>
        private void BuildUi()
        {
            _tabs = new PriviRen.RC.Ui.VerticalTabHost { Dock = DockStyle.Fill };
            AddPage("CONNECTIONS", BuildConnectionsContent());                 // 0
            AddPage("FILE TRANSFERS", BuildFileTransferContent());             // 1
            AddPage("TRUSTED COMPUTERS", BuildTrustedContent());               // 2
            // Each index is assigned just before its AddPage call so it matches the position the
            // page receives; OfferPasswordLockout and ShowTicketsPage jump to pages through these
            // values.
            UnattendedPageIndex = 3;
            AddPage("UNATTENDED PASSWORD", BuildUnattendedContent());          // 3
            TempPwPageIndex = 4;
            AddPage("TEMP PASSWORD", BuildTempPwContent());                    // 4
            _ticketPageIndex = 5;
            AddPage("HELP & TICKETS", BuildHelpTicketsContent());              // 5
            AddPage("ABOUT", BuildAboutContent());                             // 6
            Controls.Add(_tabs);
            // Starts on the Connections page each time the form is constructed; later shows keep
            // whichever page was last selected.
            _tabs.SelectedIndex = 0;

            // Called after every page has been added, so the complete control tree exists when
            // this form is passed in.
            PriviRen.RC.Ui.WheelGuard.ProtectTree(this);
        }

        /// <summary>
        /// These initial values equal the ones BuildUi assigns; if the AddPage order changes, both
        /// places must change together.
        /// </summary>
        private int UnattendedPageIndex = 3;
        private int TempPwPageIndex = 4;

        /// <summary>
        /// Each page is given the panel background and a minimum width of ContentWidth, so narrow
        /// pages are still measured at the shared width.
        /// </summary>
        private void AddPage(string title, Control content)
        {
            // Overrides the transparent background set by ContentTable for the root panel of each
            // page.
            content.BackColor = BgGroup;
            content.MinimumSize = new Size(ContentWidth, 0);
            _tabs.AddPage(title).Controls.Add(content);
        }

        /// <summary>Once shown: measure every page and size the window to fit.</summary>
        protected override void OnShown(EventArgs e)
        {
            // The base call comes first so Shown subscribers run before any resizing; the _sized
            // flag makes the rest happen once only.
            base.OnShown(e);
            if (_sized)
            {
                return;
            }
            _sized = true;

            // Sizing example: working area 1040 px tall, chrome height 39, 96 DPI. maxClientH is
            // max(200, 936 - 39) = 897. A content height of 600 plus the 12 px margin wants 612,
            // which fits, so the client height is 612. A content height of 950 would be cut to
            // 897, with scrolling left to the tab host.
            Size content = _tabs.MeasureContent();
            Rectangle work = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
            // The chrome size is the gap between the outer and client sizes, measured before
            // ClientSize is changed; it turns the working-area limits into client-area limits.
            int chromeW = Width - ClientSize.Width;
            int chromeH = Height - ClientSize.Height;
            int margin = LogicalToDeviceUnits(12);
            int maxClientH = Math.Max(200, (int)(work.Height * 0.90) - chromeH);
            int wantClientH = content.Height + margin;
            int clientH = wantClientH <= maxClientH ? wantClientH : maxClientH;
            // Room for a vertical scrollbar is added to the width in every case, so content that
            // gets cut to 90% height still fits its full width beside the scrollbar.
            int wantClientW = content.Width + SystemInformation.VerticalScrollBarWidth;
            wantClientW = Math.Min(wantClientW, work.Width - chromeW);
            ClientSize = new Size(wantClientW, clientH);
            // The minimum width is pinned to the width just set, so the window can shrink only in
            // height, down to about 200 px of client area or its current height if that is
            // smaller.
            MinimumSize = new Size(Width, Math.Min(Height, chromeH + 200));

            // Centering inside the working area; Math.Max(0, …) keeps the top-left corner on
            // screen when the window is as large as the area.
            Rectangle wa = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
            Location = new Point(
                wa.X + Math.Max(0, (wa.Width - Width) / 2),
                wa.Y + Math.Max(0, (wa.Height - Height) / 2));
        }

        /// <summary>One tab page's content: padded, top-anchored rows.</summary>
        private static TableLayoutPanel ContentTable(int rows)
        {
            // The 12 px left and right padding is why MakeRowHost uses ContentWidth - 24 for the
            // row width.
            return new TableLayoutPanel
            {
                ColumnCount = 1,
                RowCount = rows,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 4, 12, 10),
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
        }

        private Control BuildHelpTicketsContent()
        {
            TableLayoutPanel root = ContentTable(1);
            // The panel receives the content width, a callback that passes the typed note on to
            // the tray's ticket request, a null third argument and the logger; progress comes back
            // through SetTicketProgress.
            _ticketPanel = new PriviRen.RC.Ui.TicketPanel(ContentWidth, note => _tray.RequestCreateTicket(note), null, _log);
            root.Controls.Add(_ticketPanel);
            return root;
        }

        private Control BuildAboutContent()
        {
            TableLayoutPanel root = ContentTable(2);
            root.Controls.Add(new Label
            {
                Text = "Version, build and update history for this IXRORIO Remote.",
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 10),
                ForeColor = FgText,
                Font = new Font("Segoe UI", 9F)
            });
            // Fixed width 170 instead of MakeButton's default 120 so the longer caption fits.
            Button about = MakeButton("About IXRORIO Remote", PriviRen.RC.Ui.UiPalette.Accent);
            about.Width = 170;
            // The about dialog is opened by TrayUi with this form passed as the owner.
            about.Click += (s, e) => TrayUi.ShowAbout(this);
            root.Controls.Add(about);
            return root;
        }

        /// <summary>Jump to the Help &amp; Tickets page (tray "Create IT ticket…").</summary>
        public void ShowTicketsPage()
        {
            // ShowOrRaise runs first so the window is visible and refreshed before the page switch
            // and note focus.
            ShowOrRaise();
            if (_ticketPageIndex >= 0)
            {
                _tabs.SelectedIndex = _ticketPageIndex;
            }
            // Focus is given after the page is selected, so the note box is on the visible page
            // when it receives focus.
            _ticketPanel?.FocusNote();
        }

        /// <summary>Progress/result from the running client (nudge + ticket worker).</summary>
        public void SetTicketProgress(string stage, string text, string ticket, string ticketUrl)
        {
            // Null-conditional, so a call that arrives before BuildUi has created the panel does
            // nothing instead of throwing.
            _ticketPanel?.ReportProgress(stage, text, ticket, ticketUrl);
        }

        /// <summary>
        /// Fixed 120 x 28 flat button with the shared bold font; callers change Width or switch to
        /// AutoSize where the caption needs more room.
        /// </summary>
        private static Button MakeButton(string text, Color bg)
        {
            return new Button
            {
                Text = text,
                AutoSize = false,
                Height = 28,
                Width = 120,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = bg,
                Font = ButtonFont,
                Cursor = Cursors.Hand
            };
        }

        // -------- Tab pages --------

        private Control BuildConnectionsContent()
        {
            // Four rows: state label, toggle button, direct-lane checkbox and its note.
            TableLayoutPanel root = ContentTable(4);

            _lblRcState = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 6),
                ForeColor = FgText,
                Font = new Font("Segoe UI", 9F)
            };
            root.Controls.Add(_lblRcState);

            // The caption and colour set here are placeholders; RefreshFromTray rewrites both from
            // AcceptConnections.
            _btnToggleRc = MakeButton("Disable", Color.FromArgb(150, 70, 70));
            _btnToggleRc.Margin = new Padding(0, 0, 0, 10);
            // The button does not flip its own caption; the new state shows only after the tray
            // changes and RefreshFromTray runs.
            _btnToggleRc.Click += (s, e) => _tray.RequestToggleRemoteControl();
            root.Controls.Add(_btnToggleRc);

            // In WinForms a single & marks a mnemonic, so the doubled && shows one literal
            // ampersand in the caption.
            _chkDirectLane = new CheckBox
            {
                Text = "Allow direct screen && file transfer (faster)",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgText,
                Font = new Font("Segoe UI", 9F)
            };
            _chkDirectLane.CheckedChanged += (s, e) =>
            {
                // RefreshFromTray sets this flag while copying the tray's value into the box, so
                // that sync does not send the same value back as a new command.
                if (_suppressDirectLaneEvent) return;
                // Sent as a control command with payload "1" or "0"; the checkbox stays as clicked
                // even if the receiver does not apply the change.
                Program.SendControlCommand("SET-DIRECT-LANE", _chkDirectLane.Checked ? "1" : "0");
            };
            root.Controls.Add(_chkDirectLane);
            root.Controls.Add(new Label
            {
                Text = "Your keyboard, mouse and all controls always go through PriviRen.",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.5F)
            });

            return root;
        }

        private Control BuildFileTransferContent()
        {
            // Four rows are declared, but five controls are added below; the table is AutoSize, so
            // the extra control still gets laid out.
            TableLayoutPanel root = ContentTable(4);

            root.Controls.Add(new Label
            {
                Text = "When your IT person sends you files, they go into your Downloads folder.",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 2, 0, 10),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.5F)
            });

            // ---- Allow / don't-allow file transfers at all ----
            _chkXferAllowed = new CheckBox
            {
                Text = "Allow technicians to copy files to and from this computer",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgText,
                Font = new Font("Segoe UI", 9F)
            };
            // A user click sends the new setting and then updates the free-space box, which
            // depends on this checkbox.
            _chkXferAllowed.CheckedChanged += (s, e) =>
            {
                // Set by RefreshFromTray so that copying the tray's value does not echo a request
                // back.
                if (_suppressXferAllowedEvent) return;
                _tray.RequestSetXferAllowed(_chkXferAllowed.Checked);
                UpdateXferEnabled();
            };
            root.Controls.Add(_chkXferAllowed);
            root.Controls.Add(new Label
            {
                Text = "When off, nothing can be copied either way — including files sent to you. PriviRen updates to this software are not affected.",
                AutoSize = true,
                MaximumSize = new Size(430, 0),
                Margin = new Padding(18, 0, 0, 8),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.25F)
            });

            // Initial value 10 sits inside the 2–1000 range and is replaced by the tray's value on
            // the first RefreshFromTray, unless the box has focus at that moment.
            _numXferMinFree = new NumericUpDown
            {
                Width = 72,
                Minimum = XferMinFreeGbMin,
                Maximum = XferMinFreeGbMax,
                Value = 10,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = HorizontalAlignment.Right,
                BackColor = Color.FromArgb(22, 22, 26),
                ForeColor = FgText
            };
            // Debounce: each change restarts a 700 ms timer, and only the value present when it
            // finally fires is sent. Typing 1, 5, 0 quickly sends 150 once instead of 1, 15 and
            // 150.
            _xferDebounce = new Timer { Interval = 700 };
            _xferDebounce.Tick += (s, e) =>
            {
                // Stopped before sending, so the tick acts once per burst of edits;
                // FlushXferChange also treats the timer's Enabled state as its "change pending"
                // flag.
                _xferDebounce.Stop();
                _tray.RequestSetXferMinFreeGb((int)_numXferMinFree.Value);
            };
            _numXferMinFree.ValueChanged += (s, e) =>
            {
                // Values written by RefreshFromTray do not start the timer, so the tray's own
                // value is never sent back.
                if (_suppressXferEvent) return;
                _xferDebounce.Stop();
                _xferDebounce.Start();
            };
            // Leaving the box sends a pending value at once instead of waiting out the debounce.
            _numXferMinFree.Leave += (s, e) => FlushXferChange();
            root.Controls.Add(new Label
            {
                Text = "Always keep this much free space on this computer (GB)",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
                ForeColor = FgText,
                Font = new Font("Segoe UI", 9F)
            });
            root.Controls.Add(_numXferMinFree);

            root.Controls.Add(new Label
            {
                Text = "If a file would fill your drive past this point it is skipped, and the rest of the transfer carries on — so a big batch onto a small drive still delivers what fits. Skipped files aren't lost: free up room and your IT person can send just those. Their computer keeps its own separate reserve, and nothing they do can lower yours.",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.5F)
            });

            return root;
        }

        /// <summary>
        /// Uses the debounce timer itself as the pending marker: if it is not running, nothing was
        /// edited since the last send, so repeat calls from Leave and from closing send at most
        /// once.
        /// </summary>
        private void FlushXferChange()
        {
            // Tab away right after typing: don't make them wait out the
            // debounce to make the change stick. Only sends when a change is
            // still pending.
            if (!_xferDebounce.Enabled)
            {
                return;
            }
            _xferDebounce.Stop();
            _tray.RequestSetXferMinFreeGb((int)_numXferMinFree.Value);
        }

        // -------- Trusted Computers tab (list + revoke) --------

        private Control BuildTrustedContent()
        {
            // Six rows: intro, two heading and list pairs, and the Refresh button.
            TableLayoutPanel root = ContentTable(6);

            root.Controls.Add(new Label
            {
                Text = "Companies you've allowed to connect without a password, and any you've blocked.",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 2, 0, 8),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.5F)
            });

            root.Controls.Add(new Label
            {
                Text = "Trusted companies", AutoSize = true, Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgText, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            });
            // Both lists start empty and are filled by RebuildTrustRows on each RefreshFromTray.
            _trustedRows = MakeRowHost();
            root.Controls.Add(_trustedRows);

            root.Controls.Add(new Label
            {
                Text = "Blocked companies", AutoSize = true, Margin = new Padding(0, 12, 0, 2),
                ForeColor = FgText, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            });
            _blockedRows = MakeRowHost();
            root.Controls.Add(_blockedRows);

            Button btnRefresh = MakeButton("Refresh", Color.FromArgb(80, 80, 110));
            btnRefresh.Margin = new Padding(0, 12, 0, 0);
            // Only asks the tray to reload; the rows redraw when RefreshFromTray runs again after
            // that.
            btnRefresh.Click += (s, e) => _tray.RequestRefreshTrustList();
            root.Controls.Add(btnRefresh);
            return root;
        }

        /// <summary>
        /// The minimum width 452 - 24 = 428 equals ContentWidth less the 12 px left and right
        /// padding of ContentTable, so the rows span the page's inner width.
        /// </summary>
        private static FlowLayoutPanel MakeRowHost()
        {
            // Each company row fills the panel's width; the panel is
            // AutoSize + TopDown so rows grow downward and the window sizes
            // to the whole list.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent,
                MinimumSize = new Size(ContentWidth - 24, 0)
            };
        }

        /// <summary>
        /// Returns early until BuildTrustedContent has created both hosts, so an early refresh
        /// cannot dereference null panels.
        /// </summary>
        private void RebuildTrustRows()
        {
            if (_trustedRows == null || _blockedRows == null) return;
            // Both lists are read from the tray's latest snapshot each time, so the rows always
            // mirror the tray and never keep edits of their own.
            PopulateRows(_trustedRows, _tray.TrustedCompanies, isBlocked: false);
            PopulateRows(_blockedRows, _tray.BlockedCompanies, isBlocked: true);
        }

        /// <summary>
        /// Replaces all rows of one list: old controls are disposed, then either a single
        /// placeholder label or one row per entry is added, all inside one suspended layout pass.
        /// </summary>
        private void PopulateRows(FlowLayoutPanel host, IReadOnlyList<TrayUi.TrustEntry> entries, bool isBlocked)
        {
            host.SuspendLayout();
            // Disposing a child removes it from host.Controls, so work from a copy.
            List<Control> oldRows = new List<Control>();
            foreach (Control old in host.Controls)
            {
                oldRows.Add(old);
            }
            foreach (Control old in oldRows)
            {
                old.Dispose();
            }
            // Clears anything still listed after the disposals, so the host always starts empty
            // before new rows are added.
            host.Controls.Clear();

            // An empty list shows a dim placeholder instead of nothing, so the heading never sits
            // above a blank space.
            if (entries.Count == 0)
            {
                host.Controls.Add(new Label
                {
                    Text = isBlocked ? "(none)" : "(none yet)",
                    AutoSize = true,
                    ForeColor = FgDim,
                    Font = NormalFont,
                    Margin = new Padding(2, 2, 0, 2)
                });
            }
            else
            {
                foreach (TrayUi.TrustEntry e in entries)
                {
                    Control row = MakeCompanyRow(e, isBlocked);
                    // Each row gets the host's minimum width, which pushes the Revoke or Unblock
                    // button to the right edge of the page.
                    row.MinimumSize = new Size(host.MinimumSize.Width, 0);
                    host.Controls.Add(row);
                }
            }
            // Layout resumes with a full pass, so the AutoSize host grows or shrinks to the new
            // number of rows.
            host.ResumeLayout(true);
        }

        /// <summary>
        /// One company row: [ Company name / status ]  [ Revoke / Unblock ].
        /// A plain two-column table — the name (wrapping if it must) takes the
        /// space on the left, the button sits anchored at the right.
        /// </summary>
        private Control MakeCompanyRow(TrayUi.TrustEntry entry, bool isBlocked)
        {
            // Two columns: the first takes 100% of the leftover width for the label, and the
            // second is AutoSize for the button.
            TableLayoutPanel row = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 1, 0, 1),
                BackColor = BgForm
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // A blank or whitespace-only name shows as "(unnamed company)", and this same text is
            // used in the confirm dialogs.
            string name = string.IsNullOrWhiteSpace(entry.Name) ? "(unnamed company)" : entry.Name;
            string status = isBlocked ? "Blocked" : "Trusted";
            DateTime added;
            // The date is optional: an empty or unparseable AddedUtc just leaves the status as
            // "Trusted" or "Blocked". RoundtripKind keeps a trailing Z as UTC, so ToLocalTime
            // shifts the value to the local zone before it is formatted.
            if (!string.IsNullOrEmpty(entry.AddedUtc) &&
                DateTime.TryParse(entry.AddedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out added))
            {
                status += " since " + added.ToLocalTime().ToString("MMM d, yyyy");
            }

            // Name/status column: wraps within it instead of pushing the
            // button off-screen.
            Label lbl = new Label
            {
                Text = name + "\n" + status,
                AutoSize = true,
                MaximumSize = new Size(LogicalToDeviceUnits(320), 0),
                ForeColor = FgText,
                Font = NormalFont,
                Margin = DevicePadding(2, 4, 12, 4)
            };
            row.Controls.Add(lbl, 0, 0);

            // Blocked rows get an accent Unblock button, and trusted rows get a red Revoke button.
            Button btnRevoke = MakeButton(isBlocked ? "Unblock" : "Revoke",
                isBlocked ? PriviRen.RC.Ui.UiPalette.Accent : Color.FromArgb(150, 70, 70));
            btnRevoke.AutoSize = true;                 // grow to fit the text, never clip it
            btnRevoke.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btnRevoke.Padding = DevicePadding(12, 3, 12, 3);
            btnRevoke.Margin = DevicePadding(0, 4, 0, 4);
            btnRevoke.Anchor = AnchorStyles.Right;

            // Copied into locals so that each row's click handler keeps its own id and display
            // name.
            string id = entry.Id;
            string shownName = name;
            btnRevoke.Click += (s, e) =>
            {
                // Both actions ask for confirmation; on No, nothing is sent.
                if (isBlocked)
                {
                    DialogResult r = MessageBox.Show(this,
                        $"Unblock {shownName}?\n\nThey'll be able to ask to connect again.",
                        "Unblock company", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes)
                    {
                        _tray.RequestUnblockCompany(id);
                    }
                }
                else
                {
                    DialogResult r = MessageBox.Show(this,
                        $"Stop trusting {shownName}?\n\nNext time they'll need you to click Accept.",
                        "Revoke trust", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes)
                    {
                        _tray.RequestRevokeCompany(id);
                        // Only revoking leads on to the password prompt; unblocking does not.
                        OfferPasswordLockout(shownName);
                    }
                }
            };
            // To the right of the name, not stacked underneath it.
            row.Controls.Add(btnRevoke, 1, 0);
            return row;
        }

        /// <summary>
        /// After revoking someone's trust, point out that their password may
        /// still let them back in and offer to make a new one. Nothing is
        /// changed for you — this only opens the settings the user already
        /// knows.
        /// </summary>
        private void OfferPasswordLockout(string companyName)
        {
            // Both flags come from the tray snapshot; if neither password exists, revoking trust
            // already blocks a passwordless reconnect, so no prompt is shown.
            bool hasUnattended = _tray.UnattendedPwSet;
            bool hasTemp = _tray.TempPwEnabled;
            if (!hasUnattended && !hasTemp)
            {
                return;
            }

            System.Text.StringBuilder body = new System.Text.StringBuilder();
            body.Append($"{companyName} is no longer trusted.\n\n");
            body.Append("They can still connect if they know one of your passwords. ");
            body.Append("If you don't want them to connect again, also:\n\n");
            // One bullet is listed for each kind of password that is active, so a user with both
            // sees both steps.
            if (hasUnattended)
            {
                body.Append("•  Unattended Password — delete it\n");
            }
            if (hasTemp)
            {
                body.Append("•  Temp Password — make a new one, or turn temp passwords off\n");
            }
            // When both passwords exist, the jump goes to the Unattended page; the temp page is
            // chosen only when it is the sole password set.
            string targetName = hasUnattended ? "Unattended Password" : "Temp Password";
            body.Append($"\nGo to {targetName} now?");

            DialogResult go = MessageBox.Show(this, body.ToString(), "Revoke trust",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (go == DialogResult.Yes)
            {
                // This only switches pages; no password is changed.
                _tabs.SelectedIndex = hasUnattended ? UnattendedPageIndex : TempPwPageIndex;
            }
        }

        /// <summary>Control.LogicalToDeviceUnits (.NET Framework 4.7+), which Mono lacks: the same scaling
        /// from the display's DPI (the process is system-DPI aware).</summary>
        private new int LogicalToDeviceUnits(int value)
        {
            using Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            // Worked value: 12 logical units at 144 DPI gives round(12 × 144 / 96) = 18 px. The
            // new modifier means calls in this class, including OnShown's margin, use this version
            // instead of the base one.
            return (int)Math.Round(value * g.DpiX / 96f);
        }

        /// <summary>
        /// Scales each side separately through LogicalToDeviceUnits; used for the company row label
        /// and button spacing.
        /// </summary>
        private Padding DevicePadding(int left, int top, int right, int bottom)
        {
            return new Padding(
                LogicalToDeviceUnits(left),
                LogicalToDeviceUnits(top),
                LogicalToDeviceUnits(right),
                LogicalToDeviceUnits(bottom));
        }

        private Control BuildUnattendedContent()
        {
            TableLayoutPanel root = ContentTable(8);

            root.Controls.Add(new Label
            {
                Text = "⚠ This password grants UNATTENDED access to this machine.\nOnly give it to people you fully trust.",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 2, 0, 6),
                ForeColor = Warn,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            });

            // The text of this banner is written only by ApplyEnabledState: countdown, lock notice
            // or empty.
            _lblCountdown = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 9F)
            };
            root.Controls.Add(_lblCountdown);

            _lblEnterCaption = new Label
            {
                Text = "Enter password:",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 9F)
            };
            // Created disabled; ApplyEnabledState enables it once the countdown has reached zero
            // and no session is live.
            _txtUnattended = new TextBox
            {
                Width = 230,
                UseSystemPasswordChar = true,
                Enabled = false,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = Color.FromArgb(22, 22, 26),
                ForeColor = FgText,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Typing in the first box also decides whether the verify box is shown.
            _txtUnattended.TextChanged += (s, e) => OnPwTyped();
            _lblVerifyCaption = new Label
            {
                Text = "Verify password:",
                AutoSize = true,
                Visible = false,
                Margin = new Padding(0, 0, 0, 2),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 9F)
            };
            // Hidden until OnPwTyped sees text in the first box.
            _txtVerify = new TextBox
            {
                Width = 230,
                UseSystemPasswordChar = true,
                Visible = false,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = Color.FromArgb(22, 22, 26),
                ForeColor = FgText,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Typing in the verify box only recomputes the hint and the Set button.
            _txtVerify.TextChanged += (s, e) => UpdatePwUiState();
            root.Controls.Add(_lblEnterCaption);
            root.Controls.Add(_txtUnattended);
            root.Controls.Add(_lblVerifyCaption);
            root.Controls.Add(_txtVerify);
            _lblPwHint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 4),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.5F)
            };
            root.Controls.Add(_lblPwHint);

            FlowLayoutPanel btnRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 4),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            // Set starts out enabled; ApplyEnabledState, through UpdatePwUiState, disables it
            // until both boxes hold matching text of at least MinPwLength characters.
            _btnSetPw = MakeButton("Set", Color.FromArgb(55, 120, 80));
            _btnSetPw.Margin = new Padding(0, 0, 8, 0);
            _btnSetPw.Click += (s, e) => OnSetUnattended();
            // Clear is not tied to the countdown, only to the session lock, as ApplyEnabledState
            // shows.
            _btnClearPw = MakeButton("Clear", Color.FromArgb(110, 70, 70));
            _btnClearPw.Margin = new Padding(0, 0, 0, 0);
            _btnClearPw.Click += (s, e) => OnClearUnattended();
            btnRow.Controls.Add(_btnSetPw);
            btnRow.Controls.Add(_btnClearPw);
            root.Controls.Add(btnRow);

            _lblPwState = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 2),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 9F)
            };
            root.Controls.Add(_lblPwState);

            return root;
        }

        /// <summary>
        /// Reached from every change in the first box, including the Clear call after a successful
        /// Set, which hides and empties the verify box again.
        /// </summary>
        private void OnPwTyped()
        {
            // Reveal the verify box once anything is typed, like an install
            // wizard asking "re-enter to confirm" on demand.
            bool typed = _txtUnattended.Text.Length > 0;
            // Visibility changes only when the box goes from empty to non-empty or back. Emptying
            // the first box also clears the verify box, so stale text cannot match a new password.
            if (typed != _txtVerify.Visible)
            {
                _lblVerifyCaption.Visible = typed;
                _txtVerify.Visible = typed;
                if (!typed)
                {
                    _txtVerify.Clear();
                }
            }
            UpdatePwUiState();
        }

        /// <summary>Set button and the match hint, from the two boxes + state.</summary>
        private void UpdatePwUiState()
        {
            // Example with MinPwLength 8: "abc" gives "At least 8 characters (3 so far).";
            // "abcdefgh" with an empty verify box asks for confirmation; "abcdefgh" against
            // "abcdefgX" reports a mismatch in Warn colour; equal strings show "Passwords match."
            // and Set is enabled only if no session is live and the countdown has ended.
            string a = _txtUnattended.Text;
            string b = _txtVerify.Text;
            // Set depends on the same lock and countdown as the text boxes, which is why
            // ApplyEnabledState calls this method again.
            bool allowed = !_tray.RcActive && _countdownLeft <= 0;
            bool longEnough = a.Length >= MinPwLength;
            bool match = a.Length > 0 && a == b;

            _btnSetPw.Enabled = allowed && longEnough && match;

            if (a.Length == 0)
            {
                _lblPwHint.Text = "";
            }
            else if (!longEnough)
            {
                _lblPwHint.Text = $"At least {MinPwLength} characters ({a.Length} so far).";
            }
            else if (b.Length == 0)
            {
                _lblPwHint.Text = "Type it again to confirm.";
            }
            else if (!match)
            {
                _lblPwHint.Text = "The two passwords don't match.";
            }
            else
            {
                _lblPwHint.Text = "Passwords match.";
            }
            // Warn colour is used only when both boxes hold text that differs; the other hints
            // stay dim.
            _lblPwHint.ForeColor = (a.Length > 0 && b.Length > 0 && !match) ? Warn : FgDim;
        }

        private Control BuildTempPwContent()
        {
            // Five rows: intro text, enable checkbox, length and charset row, code preview and
            // buttons.
            TableLayoutPanel root = ContentTable(5);

            root.Controls.Add(new Label
            {
                Text = "Read this code out to your IT person when they ask.",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 2, 0, 6),
                ForeColor = FgDim,
                Font = new Font("Segoe UI", 8.5F)
            });

            // Checked = true and the length and charset values below are defaults that
            // RefreshFromTray replaces with the tray's settings.
            _chkTempEnabled = new CheckBox
            {
                Text = "Enable temp password",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
                ForeColor = FgText,
                Font = new Font("Segoe UI", 9F)
            };
            root.Controls.Add(_chkTempEnabled);

            FlowLayoutPanel cfgRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 8),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            Label lenLbl = new Label { Text = "Length:", AutoSize = true, Margin = new Padding(0, 6, 6, 0), ForeColor = FgDim, Font = new Font("Segoe UI", 9F) };
            cfgRow.Controls.Add(lenLbl);
            // The 4–10 range is also assumed by ApplyEnabledState, which clamps the session
            // minimum to it.
            _numTempLen = new NumericUpDown
            {
                Width = 56,
                Minimum = 4,
                Maximum = 10,
                Value = 8,
                Margin = new Padding(0, 2, 14, 0),
                BackColor = Color.FromArgb(22, 22, 26),
                ForeColor = FgText
            };
            cfgRow.Controls.Add(_numTempLen);
            Label chLbl = new Label { Text = "Characters:", AutoSize = true, Margin = new Padding(0, 6, 6, 0), ForeColor = FgDim, Font = new Font("Segoe UI", 9F) };
            cfgRow.Controls.Add(chLbl);
            _cboCharset = new ComboBox
            {
                Width = 190,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 2, 0, 0),
                BackColor = Color.FromArgb(22, 22, 26),
                ForeColor = FgText,
                FlatStyle = FlatStyle.Flat
            };
            _cboCharset.Items.AddRange(new object[]
            {
                "Digits only (0–9)",
                "Letters + digits",
                "Letters + digits + symbols"
            });
            // Index 1 matches the fallback "alnum" in both the RefreshFromTray and OnApplyTemp
            // mappings.
            _cboCharset.SelectedIndex = 1;
            // During a session a choice below the current charset's rank snaps back. For example,
            // if TempCodeRules.CharsetRank returns 1 for the current charset, picking index 0
            // resets the combo to 1, while index 2 is kept.
            _cboCharset.SelectedIndexChanged += (s, e) =>
            {
                // During a session the charset can't drop below the current one.
                int keep = PriviRen.RC.TempCodeRules.CharsetRank(_tray.TempPwCharset);
                // The SelectedIndex >= 0 check skips the cleared state; setting SelectedIndex
                // inside its own handler raises the event again, and that second pass no longer
                // meets the condition.
                if (_tray.RcActive && _cboCharset.SelectedIndex >= 0 && _cboCharset.SelectedIndex < keep)
                {
                    _cboCharset.SelectedIndex = keep;
                }
            };
            cfgRow.Controls.Add(_cboCharset);
            root.Controls.Add(cfgRow);

            // The text and colour are set by RefreshFromTray: green normally, amber while a
            // session is live.
            _lblTempPreview = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                ForeColor = Color.FromArgb(120, 200, 140),
                Font = new Font("Consolas", 12F, FontStyle.Bold)
            };
            root.Controls.Add(_lblTempPreview);

            FlowLayoutPanel btnRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            _btnApplyTemp = MakeButton("Apply", PriviRen.RC.Ui.UiPalette.Accent);
            _btnApplyTemp.Margin = new Padding(0, 0, 8, 0);
            _btnApplyTemp.Click += (s, e) => OnApplyTemp();
            _btnRegenTemp = MakeButton("New code", Color.FromArgb(80, 80, 110));
            _btnRegenTemp.Margin = new Padding(0, 0, 0, 0);
            // Sends a bare REGEN-TEMPPW command; the preview updates only when the tray reports
            // the new code and RefreshFromTray runs.
            _btnRegenTemp.Click += (s, e) => Program.SendControlCommand("REGEN-TEMPPW");
            btnRow.Controls.Add(_btnApplyTemp);
            btnRow.Controls.Add(_btnRegenTemp);
            root.Controls.Add(btnRow);

            return root;
        }

        /// <summary>
        /// Resets the counter to UnlockSeconds (10) and applies the locked state at once, so the
        /// boxes are disabled before the first tick arrives a second later.
        /// </summary>
        private void StartCountdown()
        {
            _countdownLeft = UnlockSeconds;
            _countdown.Start();
            ApplyEnabledState();
        }

        /// <summary>
        /// Runs after the checkbox changes; ApplyEnabledState applies the same rule, so both paths
        /// give the box the same enabled state.
        /// </summary>
        private void UpdateXferEnabled()
        {
            // The "always keep free" number is meaningless while transfers are
            // off, so grey it out together with the checkbox state.
            _numXferMinFree.Enabled = _chkXferAllowed.Checked && !_tray.RcActive;
        }

        /// <summary>
        /// Example: starting from 10, ten ticks bring the counter to 0; the timer then stops and
        /// the password boxes unlock. Clamping to 0 keeps the "&lt;= 0" checks stable even if an
        /// extra tick arrives.
        /// </summary>
        private void CountdownTick()
        {
            _countdownLeft--;
            if (_countdownLeft <= 0)
            {
                _countdownLeft = 0;
                _countdown.Stop();
            }
            ApplyEnabledState();
        }

        /// <summary>Pull the latest snapshot from TrayUi into the widgets.</summary>
        public void RefreshFromTray()
        {
            // A disposed form has no controls to update, so the call does nothing.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke can throw, for example when the window handle does not exist yet or
                // has been destroyed; the exception is swallowed and the refresh is dropped.
                try { BeginInvoke(new Action(RefreshFromTray)); } catch { }
                return;
            }

            // Connections page
            bool rcOn = _tray.AcceptConnections;
            _lblRcState.Text = rcOn ? "Remote control is ENABLED." : "Remote control is DISABLED.";
            _lblRcState.ForeColor = rcOn ? Color.FromArgb(120, 200, 140) : Warn;
            _btnToggleRc.Text = rcOn ? "Disable" : "Enable";
            _btnToggleRc.BackColor = rcOn ? Color.FromArgb(150, 70, 70) : Color.FromArgb(55, 120, 80);
            // The suppress flag is raised only around the assignment, so the CheckedChanged
            // handler sees a change made in code and does not send it back as a command.
            _suppressDirectLaneEvent = true;
            _chkDirectLane.Checked = _tray.DirectLaneEnabled;
            _suppressDirectLaneEvent = false;

            // File transfers page
            _suppressXferAllowedEvent = true;
            _chkXferAllowed.Checked = _tray.XferAllowed;
            _suppressXferAllowedEvent = false;
            // Called after the checkbox is synced so the number box follows the new allowed state;
            // ApplyEnabledState later also applies the session lock.
            UpdateXferEnabled();
            // Don't clobber an in-progress edit of the number box.
            if (!_numXferMinFree.Focused)
            {
                _suppressXferEvent = true;
                // Clamped into the box's 2–1000 range, because NumericUpDown throws for values
                // outside Minimum..Maximum: a tray value of 1 shows as 2, and 5000 shows as 1000.
                _numXferMinFree.Value = Math.Min(_numXferMinFree.Maximum, Math.Max(_numXferMinFree.Minimum, _tray.XferMinFreeGb));
                _suppressXferEvent = false;
            }

            // Unattended password page
            _lblPwState.Text = _tray.UnattendedPwSet ? "A password is set." : "No password set.";
            _lblPwState.ForeColor = _tray.UnattendedPwSet ? Color.FromArgb(120, 200, 140) : FgDim;

            // Temp Password page
            _chkTempEnabled.Checked = _tray.TempPwEnabled;
            // Clamped to the box's current Minimum and Maximum; the Minimum may have been raised
            // by ApplyEnabledState during a session.
            _numTempLen.Value = Math.Min(_numTempLen.Maximum, Math.Max(_numTempLen.Minimum, _tray.TempPwLength));
            // Maps the tray's charset string to a combo index: "digits" is 0, "alnumsym" is 2, and
            // any other value, including "alnum", is 1. OnApplyTemp uses the reverse mapping.
            _cboCharset.SelectedIndex = _tray.TempPwCharset switch { "digits" => 0, "alnumsym" => 2, _ => 1 };
            // Three states: disabled, enabled with no code yet ("waiting…"), or the code formatted
            // by TempCodeRules.ForDisplay, which also receives the session flag.
            _lblTempPreview.Text = _tray.TempPwEnabled
                ? (_tray.TempPw.Length > 0
                    ? "Current code:  " + PriviRen.RC.TempCodeRules.ForDisplay(_tray.TempPw, _tray.RcActive)
                    : "Current code:  (waiting…)")
                : "(temp password disabled)";
            _lblTempPreview.ForeColor = _tray.RcActive ? LockAmber : Color.FromArgb(120, 200, 140);

            // Trust page — rebuild company rows from the last snapshot.
            RebuildTrustRows();

            // Runs last so the session lock and countdown override any enabled states set above,
            // such as the one from UpdateXferEnabled.
            ApplyEnabledState();
        }

        /// <summary>
        /// The one place that decides what is editable. A live session locks nearly everything, the
        /// countdown also gates the password text boxes, and temp-code length and charset stay
        /// editable during a session only while temp codes are on.
        /// </summary>
        private void ApplyEnabledState()
        {
            bool lockedBySession = _tray.RcActive;
            bool pastCountdown = _countdownLeft <= 0;

            // Countdown banner — amber + larger when locked by a remote-control
            // session, since that's also a warning this changes.
            if (lockedBySession)
            {
                _lblCountdown.Text = "🔒 LOCKED — settings can't change during a remote-control session.";
                _lblCountdown.ForeColor = LockAmber;
                _lblCountdown.Font = LockFont;
            }
            else if (!pastCountdown)
            {
                // Singular or plural wording: 1 gives "In 1 second…", and 2 or more give
                // "seconds".
                _lblCountdown.Text = $"In {_countdownLeft} second{(_countdownLeft == 1 ? "" : "s")} you can enter a password…";
                _lblCountdown.ForeColor = FgDim;
                _lblCountdown.Font = NormalFont;
            }
            else
            {
                _lblCountdown.Text = "";
                _lblCountdown.ForeColor = FgDim;
                _lblCountdown.Font = NormalFont;
            }

            // Unattended password
            _txtUnattended.Enabled = !lockedBySession && pastCountdown;
            _txtVerify.Enabled = !lockedBySession && pastCountdown;
            _btnClearPw.Enabled = !lockedBySession;
            UpdatePwUiState(); // also governs Set — needs the session flag re-read

            // Temp Password: while a session is live the length can only go
            // up, and only while temp passwords are on.
            bool tempSessionOk = lockedBySession && _tray.TempPwEnabled;
            _numTempLen.Minimum = lockedBySession
                ? Math.Clamp(_tray.TempPwLength, 4, (int)_numTempLen.Maximum)
                : 4;
            // Turning temp codes on or off and making a new code both need no session, while
            // length, charset and Apply stay open during a session when temp codes are enabled.
            _chkTempEnabled.Enabled = !lockedBySession;
            _numTempLen.Enabled = !lockedBySession || tempSessionOk;
            _cboCharset.Enabled = !lockedBySession || tempSessionOk;
            _btnApplyTemp.Enabled = !lockedBySession || tempSessionOk;
            _btnRegenTemp.Enabled = !lockedBySession;

            _chkDirectLane.Enabled = !lockedBySession;

            // File-transfer settings are locked during a live session.
            _chkXferAllowed.Enabled = !lockedBySession;
            // Repeats the UpdateXferEnabled rule so the number box stays tied to the checkbox
            // under both paths.
            _numXferMinFree.Enabled = !lockedBySession && _chkXferAllowed.Checked;
        }

        // -------- Actions --------

        private void OnSetUnattended()
        {
            // Length and match are checked again here, with a dialog, even though the Set button
            // is enabled only when both already pass.
            string pw = _txtUnattended.Text;
            string again = _txtVerify.Text;
            if (pw.Length < MinPwLength)
            {
                MessageBox.Show(this,
                    $"The password must be at least {MinPwLength} characters.",
                    "Unattended password",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (pw != again)
            {
                MessageBox.Show(this,
                    "The two passwords don't match.",
                    "Unattended password",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // On a mismatch the verify box is focused and its text selected, so the user can
                // retype just that box.
                _txtVerify.Focus();
                _txtVerify.SelectAll();
                return;
            }
            // The password is sent as the command payload. Clearing the first box then runs
            // OnPwTyped, which also hides and empties the verify box.
            Program.SendControlCommand("SET-UNATTENDED-PW", pw);
            _txtUnattended.Clear();
            _log("[SETTINGS] Unattended password set requested.");
        }

        private void OnClearUnattended()
        {
            // Nothing is sent unless the user confirms with Yes.
            if (MessageBox.Show(this,
                "Remove the unattended password?",
                "Unattended password",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            Program.SendControlCommand("CLEAR-UNATTENDED-PW");
            _log("[SETTINGS] Unattended password clear requested.");
        }

        private void OnApplyTemp()
        {
            // Reverse of the mapping in RefreshFromTray: index 0 is "digits", 2 is "alnumsym", and
            // anything else is "alnum".
            string cs = _cboCharset.SelectedIndex switch
            {
                0 => "digits",
                2 => "alnumsym",
                _ => "alnum"
            };
            bool en = _chkTempEnabled.Checked;
            int len = (int)_numTempLen.Value;

            // Checking here gives the message and skips sending the change.
            bool sessionLive = _tray.RcActive;
            // During a session, TempCodeRules.RefuseDuringSession compares the tray's current
            // config with the requested one; a non-null string is the refusal message.
            if (sessionLive)
            {
                string refusal = PriviRen.RC.TempCodeRules.RefuseDuringSession(
                    _tray.TempPwEnabled, _tray.TempPwLength, _tray.TempPwCharset,
                    en, len, cs);
                if (refusal != null)
                {
                    MessageBox.Show(this, refusal, "Temp password",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // After a refusal the widgets are reset to the tray's values, so the refused
                    // settings do not stay on screen.
                    RefreshFromTray();
                    return;
                }
            }

            // Payload is enabled flag, length and charset joined by semicolons; for example
            // enabled, length 8, letters and digits gives "1;8;alnum".
            string payload = $"{(en ? 1 : 0)};{len};{cs}";
            Program.SendControlCommand("SET-TEMPPW-CFG", payload);
            _log($"[SETTINGS] Temp-PW config applied ({payload}){(sessionLive ? " during a session" : "")}.");
            // After a change accepted during a session, a dialog tells the user when the new code
            // will be made.
            if (sessionLive)
            {
                MessageBox.Show(this,
                    "Saved. Your new code will be made when the remote-control session ends.",
                    "Temp password",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // -------- State --------

        private static readonly Color BgForm = PriviRen.RC.Ui.UiPalette.FormBg;
        private static readonly Color BgGroup = PriviRen.RC.Ui.UiPalette.PanelBg;
        private static readonly Color FgText = PriviRen.RC.Ui.UiPalette.Text;
        private static readonly Color FgDim = PriviRen.RC.Ui.UiPalette.DimText;
        /// <summary>
        /// Shared by the password warning, the mismatch hint and the disabled-state label.
        /// </summary>
        private static readonly Color Warn = Color.FromArgb(235, 120, 120);
        /// <summary>
        /// Used for the lock banner and the temp-code preview while a session is live.
        /// </summary>
        private static readonly Color LockAmber = Color.FromArgb(255, 196, 60);
        /// <summary>
        /// Static fonts are shared by every instance and assigned directly, so ApplyEnabledState
        /// can switch the banner font without allocating a new one.
        /// </summary>
        private static readonly Font LockFont = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        private static readonly Font NormalFont = new Font("Segoe UI", 9F);
        private static readonly Font ButtonFont = new Font("Segoe UI", 9F, FontStyle.Bold);

        // Connections page
        private Button _btnToggleRc;
        private Label _lblRcState;
        private CheckBox _chkDirectLane;   // "Direct screen & file lane" opt-in

        // File Transfers page
        private CheckBox _chkXferAllowed;
        private bool _suppressXferAllowedEvent;
        private NumericUpDown _numXferMinFree;               // keep-free GB number box
        private Timer _xferDebounce;                         // idle-ms → submit the value
        private bool _suppressXferEvent;                     // true while syncing the box from the tray's value
        /// <summary>
        /// The 2–1000 GB range is applied to the number box and used again when clamping the tray's
        /// value in RefreshFromTray.
        /// </summary>
        private const int XferMinFreeGbMin = 2;
        private const int XferMinFreeGbMax = 1000;

        // Unattended password page
        private TextBox _txtUnattended;
        private TextBox _txtVerify;
        private Label _lblEnterCaption;
        private Label _lblVerifyCaption;
        private Label _lblPwHint;
        private Label _lblCountdown;
        private Button _btnSetPw;
        private Button _btnClearPw;
        private Label _lblPwState;
        /// <summary>
        /// Used by UpdatePwUiState for the Set button and hint, and again by OnSetUnattended as a
        /// final check.
        /// </summary>
        private const int MinPwLength = 8;

        // Countdown
        private const int UnlockSeconds = 10;
        /// <summary>
        /// Runs only between StartCountdown and either reaching zero or the form being hidden.
        /// </summary>
        private Timer _countdown;
        /// <summary>
        /// Counts down from UnlockSeconds; zero or less means the password boxes may be used when
        /// no session is live.
        /// </summary>
        private int _countdownLeft;

        // Temp Password page
        private CheckBox _chkTempEnabled;
        private NumericUpDown _numTempLen;
        private ComboBox _cboCharset;
        private Label _lblTempPreview;
        private Button _btnApplyTemp;
        private Button _btnRegenTemp;

        /// <summary>
        /// Logical width of every page, 452; MakeRowHost subtracts the 24 px of ContentTable
        /// padding from it.
        /// </summary>
        private const int ContentWidth = 452;

        // Trust page — rows rebuilt by RebuildTrustRows() from the tray's
        // latest trusted/blocked lists.

        private bool _suppressDirectLaneEvent;   // true while syncing the checkbox FROM a value already in TrayUi (avoids echo loops)
        private FlowLayoutPanel _trustedRows;    // Trusted Computers page — list of trusted companies
        private FlowLayoutPanel _blockedRows;    // Trusted Computers page — list of blocked companies
    }
}
