using System.Drawing;
using System.Windows.Forms;

namespace CybeRix;

/// <summary>
/// The program's icons: the application icon its windows carry (an embedded resource) and the
/// tray icon for each <see cref="TrayState"/>.
/// </summary>
internal static class AppIcon
{
    private static readonly Lazy<Icon?> s_app = new(LoadAppIcon);
    private static readonly Dictionary<TrayState, Icon> s_states = new();

    /// <summary>Give <paramref name="form"/> the application icon.</summary>
    public static void ApplyTo(Form form)
    {
        Icon? icon = s_app.Value;
        if (icon != null) form.Icon = icon;
    }

    /// <summary>The tray icon for <paramref name="state"/>: a dot in the state's colour, with an arrow
    /// while files move. Made once per state and kept.</summary>
    public static Icon ForState(TrayState state)
    {
        lock (s_states)
        {
            if (s_states.TryGetValue(state, out Icon? made)) return made;
            Color dot = state switch
            {
                TrayState.Active => Color.FromArgb(80, 200, 110),
                TrayState.TransferUp or TrayState.TransferDown => Color.FromArgb(255, 160, 50),
                TrayState.Disabled => Color.FromArgb(232, 90, 90),
                _ => Color.FromArgb(80, 160, 240),
            };
            using var bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var fill = new SolidBrush(dot)) g.FillEllipse(fill, 1, 1, 14, 14);
                if (state is TrayState.TransferUp or TrayState.TransferDown)
                {
                    Point[] arrow = state == TrayState.TransferUp
                        ? new[] { new Point(8, 3), new Point(12, 8), new Point(4, 8) }
                        : new[] { new Point(8, 13), new Point(12, 8), new Point(4, 8) };
                    g.FillPolygon(Brushes.White, arrow);
                }
                else if (state == TrayState.Disabled)
                {
                    using var bar = new Pen(Color.White, 2);
                    g.DrawLine(bar, 4, 8, 12, 8);
                }
            }
            made = Icon.FromHandle(bmp.GetHicon());
            s_states[state] = made;
            return made;
        }
    }

    private static Icon? LoadAppIcon()
    {
        using Stream? s = typeof(AppIcon).Assembly.GetManifestResourceStream("CybeRix.AppIcon.ico");
        return s == null ? null : new Icon(s);
    }
}
