using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace PriviRen.RC.Ui;

/// <summary>
/// Readable disabled text on the dark theme. Windows draws a disabled label's or check box's
/// text etched in system grey whatever its ForeColor, which all but vanishes on a dark ground;
/// this repaints such controls, in a tree now and added later, in <see cref="UiPalette.DisabledText"/>.
/// </summary>
internal static class DarkDisabledText
{
    /// <summary>Apply to <paramref name="root"/> and everything under it, including controls added later.</summary>
    public static void ApplyAll(Control root)
    {
        if (root is Label or CheckBox) root.Paint += RepaintDisabled;
        root.ControlAdded += (_, e) => { if (e.Control != null) ApplyAll(e.Control); };
        foreach (Control child in root.Controls) ApplyAll(child);
    }

    private static void RepaintDisabled(object? sender, PaintEventArgs e)
    {
        if (sender is not Control c || c.Enabled) return;
        Graphics g = e.Graphics;
        using (var ground = new SolidBrush(EffectiveBackColor(c))) g.FillRectangle(ground, c.ClientRectangle);

        Rectangle textArea = c.ClientRectangle;
        textArea.X += c.Padding.Left;
        textArea.Y += c.Padding.Top;
        textArea.Width -= c.Padding.Horizontal;
        textArea.Height -= c.Padding.Vertical;
        var flags = TextFormatFlags.WordBreak;
        if (c is CheckBox box)
        {
            var state = box.Checked ? CheckBoxState.CheckedDisabled : CheckBoxState.UncheckedDisabled;
            Size glyph = CheckBoxRenderer.GetGlyphSize(g, state);
            CheckBoxRenderer.DrawCheckBox(g, new Point(0, (c.Height - glyph.Height) / 2), state);
            textArea = new Rectangle(glyph.Width + 3, 0, Math.Max(0, c.Width - glyph.Width - 3), c.Height);
            flags |= TextFormatFlags.VerticalCenter;
        }
        else if (c is Label label)
        {
            flags |= Align(label.TextAlign);
            if (!label.UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            if (label.AutoEllipsis) flags = (flags & ~TextFormatFlags.WordBreak) | TextFormatFlags.EndEllipsis;
        }
        TextRenderer.DrawText(g, c.Text, c.Font, textArea, UiPalette.DisabledText, flags);
    }

    private static TextFormatFlags Align(ContentAlignment a)
    {
        TextFormatFlags f = TextFormatFlags.Left;
        if ((a & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0) f = TextFormatFlags.HorizontalCenter;
        if ((a & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0) f = TextFormatFlags.Right;
        if ((a & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0) f |= TextFormatFlags.VerticalCenter;
        if ((a & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0) f |= TextFormatFlags.Bottom;
        return f;
    }

    // A transparent control shows its parent's colour.
    private static Color EffectiveBackColor(Control c)
    {
        for (Control? p = c; p != null; p = p.Parent)
            if (p.BackColor.A == 255) return p.BackColor;
        return UiPalette.FormBg;
    }
}
