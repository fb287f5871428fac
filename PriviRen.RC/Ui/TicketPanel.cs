using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PriviRen.RC.Ui;

/// <summary>
/// "Create an IT ticket": a note box and a button that sends the note (with this computer's
/// logs) to the customer's IT person, then the upload's progress as it reports back — the
/// stage, the ticket number and a link to the ticket.
/// </summary>
internal sealed class TicketPanel : TableLayoutPanel
{
    private readonly Action<string> _onSubmitNote;
    private readonly Action<string>? _openUrl;
    private readonly Action<string> _log;
    private readonly TextBox _note;
    private readonly Button _send;
    private readonly Label _status;
    private readonly LinkLabel _link;
    private string _url = "";

    /// <summary>A panel <paramref name="width"/> wide. <paramref name="onSubmitNote"/> gets the note when the
    /// customer sends it; <paramref name="openUrl"/> opens the ticket link (null: the system's browser).</summary>
    public TicketPanel(int width, Action<string> onSubmitNote, Action<string>? openUrl, Action<string> log)
    {
        _onSubmitNote = onSubmitNote;
        _openUrl = openUrl;
        _log = log;
        ColumnCount = 1;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0);
        BackColor = Color.Transparent;
        int inner = width - 24;

        Controls.Add(new Label
        {
            Text = "Something wrong? Describe it below and send it with this computer's logs to your IT person as a ticket.",
            AutoSize = true, MaximumSize = new Size(inner, 0), Margin = new Padding(0, 2, 0, 8),
            ForeColor = UiPalette.DimText, Font = new Font("Segoe UI", 8.5F),
        });
        _note = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical, Width = inner, Height = 96,
            MaxLength = PriviRen.RC.LogUpload.MaxNoteChars, Margin = new Padding(0, 0, 0, 8),
            BackColor = Color.FromArgb(22, 22, 26), ForeColor = UiPalette.Text, BorderStyle = BorderStyle.FixedSingle,
        };
        Controls.Add(_note);
        _send = new Button
        {
            Text = "Create ticket", Width = 140, Height = 28, FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White, BackColor = UiPalette.Accent, Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8), Cursor = Cursors.Hand,
        };
        _send.Click += (_, _) => Submit();
        Controls.Add(_send);
        _status = new Label
        {
            AutoSize = true, MaximumSize = new Size(inner, 0), Margin = new Padding(0, 0, 0, 4),
            ForeColor = UiPalette.DimText, Font = new Font("Segoe UI", 9F),
        };
        Controls.Add(_status);
        _link = new LinkLabel
        {
            AutoSize = true, Visible = false, Margin = new Padding(0), Font = new Font("Segoe UI", 9F),
            LinkColor = Color.FromArgb(110, 180, 240), ActiveLinkColor = Color.White,
        };
        _link.LinkClicked += (_, _) => OpenTicket();
        Controls.Add(_link);
    }

    /// <summary>Put the cursor in the note box.</summary>
    public void FocusNote() => _note.Focus();

    /// <summary>Show how the upload is going: <paramref name="stage"/> is one of LogUpload's stages
    /// (ZIPPING, UPLOADING, VERIFIED, FAILED); a ticket and its link show once the broker has made one.</summary>
    public void ReportProgress(string stage, string text, string ticket, string ticketUrl)
    {
        bool done = stage is PriviRen.RC.LogUpload.StageVerified or PriviRen.RC.LogUpload.StageFailed;
        _send.Enabled = done;
        string line = text.Length > 0 ? text : stage switch
        {
            PriviRen.RC.LogUpload.StageZipping => "Collecting the logs…",
            PriviRen.RC.LogUpload.StageUploading => "Sending…",
            PriviRen.RC.LogUpload.StageVerified => "Sent.",
            PriviRen.RC.LogUpload.StageFailed => "The ticket could not be sent.",
            _ => stage,
        };
        if (ticket.Length > 0) line += "\nTicket: " + ticket;
        _status.Text = line;
        _status.ForeColor = stage switch
        {
            PriviRen.RC.LogUpload.StageFailed => Color.FromArgb(235, 120, 120),
            PriviRen.RC.LogUpload.StageVerified => Color.FromArgb(120, 200, 140),
            _ => UiPalette.DimText,
        };
        _url = ticketUrl;
        _link.Text = ticketUrl;
        _link.Visible = ticketUrl.Length > 0;
        if (stage == PriviRen.RC.LogUpload.StageVerified) _note.Clear();
    }

    private void Submit()
    {
        if (!_send.Enabled) return;
        string note = _note.Text.Trim();
        _send.Enabled = false;
        _status.ForeColor = UiPalette.DimText;
        _status.Text = "Sending your logs…";
        _link.Visible = false;
        _log($"[TICKET] Ticket requested ({(note.Length > 0 ? note.Length + "-char note" : "no note")}).");
        _onSubmitNote(note);
    }

    private void OpenTicket()
    {
        if (_url.Length == 0) return;
        try
        {
            if (_openUrl != null) _openUrl(_url);
            else Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { _log("[TICKET] Could not open the ticket link: " + ex.Message); }
    }
}
