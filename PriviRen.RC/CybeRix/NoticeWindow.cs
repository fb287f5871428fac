using System.Drawing;
using System.Windows.Forms;
using PriviRen.RC.Ui;

namespace CybeRix;

/// <summary>
/// A small window that says what is happening while the program waits for something (a
/// message and a moving bar). Closed by its owner when the wait is over; it has no buttons.
/// </summary>
internal sealed class NoticeWindow : Form
{
    /// <summary>A notice titled <paramref name="title"/> showing <paramref name="message"/>.</summary>
    public NoticeWindow(string title, string message)
    {
        Text = title;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        ControlBox = false;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = UiPalette.FormBg;
        ForeColor = UiPalette.Text;
        Font = new Font("Segoe UI", 9.5F);
        ClientSize = new Size(360, 96);
        AppIcon.ApplyTo(this);
        Controls.Add(new Label
        {
            Text = message, AutoSize = false, Location = new Point(16, 16), Size = new Size(328, 36),
            TextAlign = ContentAlignment.MiddleLeft,
        });
        Controls.Add(new ProgressBar
        {
            Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
            Location = new Point(16, 60), Size = new Size(328, 14),
        });
    }
}
