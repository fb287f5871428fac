using System.Drawing;
using System.Windows.Forms;

namespace PriviRen.RC.Ui;

/// <summary>
/// Pages with their titles in a column on the left; only the selected page shows, scrolling
/// when the window is shorter than it.
/// </summary>
internal sealed class VerticalTabHost : Control
{
    private const int StripWidth = 200;
    private const int TitleHeight = 38;

    private readonly Panel _strip;
    private readonly Panel _body;
    private readonly List<Label> _titles = new();
    private readonly List<Panel> _pages = new();
    private int _selected = -1;

    /// <summary>An empty host in the dark theme.</summary>
    public VerticalTabHost()
    {
        BackColor = UiPalette.FormBg;
        _body = new Panel { Dock = DockStyle.Fill, BackColor = UiPalette.PanelBg };
        _strip = new Panel { Dock = DockStyle.Left, Width = StripWidth, BackColor = UiPalette.FormBg };
        Controls.Add(_body);
        Controls.Add(_strip);
    }

    /// <summary>Add a page titled <paramref name="title"/>; returns the page to put its content in.</summary>
    public Control AddPage(string title)
    {
        int index = _pages.Count;
        var label = new Label
        {
            Text = title,
            UseMnemonic = false,
            AutoSize = false,
            Location = new Point(0, index * TitleHeight),
            Size = new Size(StripWidth, TitleHeight),
            Padding = new Padding(14, 0, 6, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        label.Click += (_, _) => SelectedIndex = index;
        _titles.Add(label);
        _strip.Controls.Add(label);

        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false, BackColor = UiPalette.PanelBg };
        _pages.Add(page);
        _body.Controls.Add(page);

        if (_selected < 0) SelectedIndex = 0;
        else PaintTitles();
        return page;
    }

    /// <summary>The page that shows; setting it shows that page and hides the rest.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            if (value < 0 || value >= _pages.Count) return;
            _selected = value;
            for (int i = 0; i < _pages.Count; i++) _pages[i].Visible = i == value;
            PaintTitles();
        }
    }

    /// <summary>The size the host needs to show its largest page whole, title column included.</summary>
    public Size MeasureContent()
    {
        int w = 0, h = _titles.Count * TitleHeight;
        foreach (Panel page in _pages)
        {
            foreach (Control c in page.Controls)
            {
                Size pref = c.AutoSize ? c.GetPreferredSize(Size.Empty) : c.Size;
                w = Math.Max(w, c.Left + pref.Width + c.Margin.Right);
                h = Math.Max(h, c.Top + pref.Height + c.Margin.Bottom);
            }
        }
        return new Size(_strip.Width + w, h);
    }

    private void PaintTitles()
    {
        for (int i = 0; i < _titles.Count; i++)
        {
            bool on = i == _selected;
            _titles[i].BackColor = on ? UiPalette.PanelBg : UiPalette.FormBg;
            _titles[i].ForeColor = on ? UiPalette.Text : UiPalette.DimText;
        }
    }
}
