using System.Drawing;
using System.Windows.Forms;
using PriviRen.RC;
using PriviRen.RC.Ui;

namespace CybeRix;

// The tray's popups, in the status and settings windows' dark style: a heading, lines of text
// and a row of buttons, sized to their content.

/// <summary>Base of the popups: a small dark window that grows to its content, buttons at the bottom right.</summary>
internal class TrayPopup : Form
{
    /// <summary>Width of the text column.</summary>
    protected const int TextWidth = 380;

    private readonly TableLayoutPanel _root;
    private readonly FlowLayoutPanel _buttons;

    /// <summary>A popup titled <paramref name="title"/> with <paramref name="heading"/> on top (none when empty).</summary>
    protected TrayPopup(string title, string heading)
    {
        Text = title;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = UiPalette.FormBg;
        ForeColor = UiPalette.Text;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AppIcon.ApplyTo(this);
        DarkScrollbars.ApplyAll(this);
        DarkDisabledText.ApplyAll(this);

        _root = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16, 14, 16, 12), BackColor = Color.Transparent,
        };
        _buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0), BackColor = Color.Transparent,
        };
        Controls.Add(_root);
        if (heading.Length > 0) AddText(heading, UiPalette.Text, 11F, FontStyle.Bold);
    }

    protected override void OnLoad(EventArgs e)
    {
        if (_buttons.Controls.Count > 0 && _buttons.Parent == null) _root.Controls.Add(_buttons);
        base.OnLoad(e);
    }

    /// <summary>Add a line (wrapping at the column width).</summary>
    protected Label AddText(string text, Color color, float size = 9F, FontStyle style = FontStyle.Regular)
    {
        var label = new Label
        {
            Text = text, AutoSize = true, MaximumSize = new Size(TextWidth, 0), Margin = new Padding(0, 0, 0, 6),
            ForeColor = color, Font = new Font("Segoe UI", size, style),
        };
        _root.Controls.Add(label);
        return label;
    }

    /// <summary>Add a control to the column.</summary>
    protected T AddControl<T>(T control) where T : Control
    {
        _root.Controls.Add(control);
        return control;
    }

    /// <summary>Add a button to the bottom row (the first added sits rightmost).</summary>
    protected Button AddButton(string text, Color back, Action? onClick, DialogResult result = DialogResult.None)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, MinimumSize = new Size(96, 30), FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White, BackColor = back, Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(8, 0, 0, 0), Cursor = Cursors.Hand, DialogResult = result,
        };
        b.FlatAppearance.BorderSize = 0;
        if (onClick != null) b.Click += (_, _) => onClick();
        _buttons.Controls.Add(b);
        return b;
    }
}

/// <summary>A question or a notice with one or two buttons; the first answers Yes.</summary>
internal sealed class AskPopup : TrayPopup
{
    /// <summary>Ask <paramref name="text"/>; <paramref name="noText"/> null leaves only the first button.</summary>
    public AskPopup(string title, string heading, string text, string yesText, string? noText) : base(title, heading)
    {
        AddText(text, UiPalette.DimText);
        AcceptButton = AddButton(yesText, UiPalette.Accent, null, DialogResult.Yes);
        if (noText != null) CancelButton = AddButton(noText, UiPalette.BtnBg, null, DialogResult.No);
    }
}

/// <summary>
/// Someone asks to take remote control: who they are, Accept or Decline, and whether to trust
/// the company from now on. Closing the window declines; a dismissed request closes without an answer.
/// </summary>
internal sealed class ConsentPopup : TrayPopup
{
    private readonly Action<bool, bool> _answer;
    private readonly CheckBox _trust;
    private bool _done;

    /// <summary>The request of <paramref name="company"/>; <paramref name="answer"/> gets (accept, trust) once.</summary>
    public ConsentPopup(string company, int stars, string phone, string location, string companyId, int rcCount, bool halo,
                        Action<bool, bool> answer)
        : base("Remote control request", "")
    {
        _answer = answer;
        AddText(company + " wants to control this computer", halo ? Color.FromArgb(255, 214, 90) : UiPalette.Text, 11F, FontStyle.Bold);
        if (stars > 0)
            AddText(new string('★', Math.Min(stars, 5)) + new string('☆', Math.Max(0, 5 - stars)), Color.FromArgb(255, 196, 60), 11F);
        if (phone.Length > 0) AddText("Phone: " + phone, UiPalette.Text);
        if (location.Length > 0) AddText("Location: " + location, UiPalette.Text);
        AddText(rcCount > 0 ? $"They have connected to this computer {rcCount} time{(rcCount == 1 ? "" : "s")} before." : "They have not connected to this computer before.", UiPalette.DimText);
        if (companyId.Length > 0) AddText("Company ID: " + companyId, UiPalette.DimText, 8.5F);
        AddText("Only accept if you asked this company for help.", Color.FromArgb(235, 120, 120), 9F, FontStyle.Bold);
        _trust = AddControl(new CheckBox
        {
            Text = "Trust " + company, AutoSize = true, ForeColor = UiPalette.Text, Margin = new Padding(0, 4, 0, 0),
        });
        AddText("A trusted company connects without asking first. You can revoke it in Settings → Trusted Computers.", UiPalette.DimText, 8.5F);
        AddButton("Accept", Color.FromArgb(55, 120, 80), () => Answer(true));
        AddButton("Decline", Color.FromArgb(150, 70, 70), () => Answer(false));
    }

    /// <summary>Close without an answer: the request was settled elsewhere.</summary>
    public void Dismiss()
    {
        _done = true;
        if (!IsDisposed) Close();
    }

    private void Answer(bool accept)
    {
        if (_done) return;
        _done = true;
        _answer(accept, accept && _trust.Checked);
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (!_done) Answer(false);
        base.OnFormClosed(e);
    }
}

/// <summary>The operator asks for this computer's logs: Send or Don't send (closing is Don't send).</summary>
internal sealed class LogRequestPopup : TrayPopup
{
    private readonly Action<bool> _answer;
    private bool _done;

    /// <summary>The request, with the operator's <paramref name="note"/>; <paramref name="answer"/> gets the choice once.</summary>
    public LogRequestPopup(string note, Action<bool> answer) : base("Log request", "Your IT person asks for this computer's logs")
    {
        _answer = answer;
        if (note.Length > 0) AddText("“" + note + "”", UiPalette.Text, 9F, FontStyle.Italic);
        AddText("The logs record what IXRORIO Remote did on this computer. Send them?", UiPalette.DimText);
        AddButton("Send logs", Color.FromArgb(55, 120, 80), () => Answer(true));
        AddButton("Don't send", UiPalette.BtnBg, () => Answer(false));
    }

    private void Answer(bool send)
    {
        if (_done) return;
        _done = true;
        _answer(send);
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (!_done) Answer(false);
        base.OnFormClosed(e);
    }
}

/// <summary>Chat with the operator: the conversation and a line to type in. Closing only hides it.</summary>
internal sealed class ChatPopup : TrayPopup
{
    // A chat line must fit one control frame (4096 bytes) once UTF-8 and base64 encoded.
    private const int MaxLineChars = 1000;

    private readonly Action<string> _send;
    private readonly TextBox _log;
    private readonly TextBox _line;

    /// <summary>A chat window; <paramref name="send"/> sends each line the customer types.</summary>
    public ChatPopup(Action<string> send) : base("Chat with your IT person", "")
    {
        _send = send;
        TopMost = false;
        _log = AddControl(new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(TextWidth, 220),
            BackColor = Color.FromArgb(22, 22, 26), ForeColor = UiPalette.Text, BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 0, 0, 8),
        });
        _line = AddControl(new TextBox
        {
            Width = TextWidth, MaxLength = MaxLineChars, BackColor = Color.FromArgb(22, 22, 26),
            ForeColor = UiPalette.Text, BorderStyle = BorderStyle.FixedSingle,
        });
        AcceptButton = AddButton("Send", UiPalette.Accent, SendLine);
    }

    /// <summary>Append a line from the operator.</summary>
    public void AddIncoming(string text) => Append("IT person", text);

    /// <summary>Show the window (or raise it) so a new line is seen.</summary>
    public void ShowAndRaise()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void SendLine()
    {
        string text = _line.Text.Trim();
        if (text.Length == 0) return;
        _send(text);
        Append("You", text);
        _line.Clear();
    }

    private void Append(string who, string text)
    {
        _log.AppendText((_log.TextLength > 0 ? Environment.NewLine : "") + who + ": " + text.Replace("\n", Environment.NewLine + "    "));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}

/// <summary>A notice in the bottom-right corner that goes away by itself (or on a click).</summary>
internal sealed class ToastPopup : TrayPopup
{
    private const int ShowMs = 8000;
    private static readonly HashSet<int> s_open = new();   // the slots of the toasts on screen
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = ShowMs };
    private readonly int _slot;

    /// <summary>A toast with <paramref name="title"/> and <paramref name="text"/>.</summary>
    public ToastPopup(string title, string text) : base(title, title)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = UiPalette.PanelBg;
        AddText(text, UiPalette.Text);
        while (!s_open.Add(_slot)) _slot++;   // the lowest slot no open toast holds
        _timer.Tick += (_, _) => Close();
        foreach (Control c in Controls)
        {
            c.Click += (_, _) => Close();
            foreach (Control child in c.Controls) child.Click += (_, _) => Close();
        }
        Click += (_, _) => Close();
    }

    protected override bool ShowWithoutActivation => true;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
        Location = new Point(area.Right - Width - 12, area.Bottom - (Height + 8) * (_slot % 4 + 1) - 4);
        _timer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Dispose();
        s_open.Remove(_slot);
        base.OnFormClosed(e);
    }
}

/// <summary>This computer's ID and temp code, to read out to the IT person.</summary>
internal sealed class AccessDetailsPopup : TrayPopup
{
    /// <summary>Show <paramref name="id"/> and <paramref name="code"/> as they should be read.</summary>
    public AccessDetailsPopup(string id, string code) : base("Access details", "Read these to your IT person when they ask")
    {
        AddText("Your ID", UiPalette.DimText);
        AddText(id, Color.FromArgb(120, 220, 140), 14F, FontStyle.Bold);
        AddText("Temp password", UiPalette.DimText);
        AddText(code, Color.FromArgb(120, 200, 140), 14F, FontStyle.Bold);
        AcceptButton = AddButton("OK", UiPalette.Accent, null, DialogResult.OK);
    }
}

/// <summary>The program's version and this computer.</summary>
internal sealed class AboutPopup : TrayPopup
{
    /// <summary>The About box.</summary>
    public AboutPopup() : base("About IXRORIO Remote", "IXRORIO Remote")
    {
        AddText("PriviRen RC remote support for this computer.", UiPalette.DimText);
        AddText("Version: " + BuildInfo.Stamp("(unknown)"), UiPalette.Text);
        AddText("Computer: " + Environment.MachineName, UiPalette.Text);
        AcceptButton = AddButton("OK", UiPalette.Accent, null, DialogResult.OK);
    }
}
