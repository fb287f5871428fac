using System.Windows.Forms;

namespace PriviRen.RC.Ui;

/// <summary>
/// Keeps the mouse wheel from changing a setting by accident: scrolling a page over a number
/// box or a drop-down would otherwise change its value. Those controls, in a tree now and
/// added later, ignore the wheel; they still take the keyboard and their arrows.
/// </summary>
internal static class WheelGuard
{
    /// <summary>Guard every NumericUpDown and ComboBox under <paramref name="root"/>.</summary>
    public static void ProtectTree(Control root)
    {
        if (root is NumericUpDown or ComboBox) root.MouseWheel += SwallowWheel;
        root.ControlAdded += (_, e) => { if (e.Control != null) ProtectTree(e.Control); };
        foreach (Control child in root.Controls) ProtectTree(child);
    }

    private static void SwallowWheel(object? sender, MouseEventArgs e)
    {
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }
}
