using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PriviRen.RC.Ui;

/// <summary>
/// Dark system scrollbars: every scrolling control in a tree, now and added later, gets the
/// system's dark Explorer theme (uxtheme SetWindowTheme "DarkMode_Explorer") once its window
/// exists. Where the theme API is missing the controls keep their default scrollbars.
/// </summary>
internal static class DarkScrollbars
{
    private static volatile bool s_unavailable;

    /// <summary>Apply to <paramref name="root"/> and everything under it, including controls added later.</summary>
    public static void ApplyAll(Control root)
    {
        root.HandleCreated += (_, _) => Apply(root);
        root.ControlAdded += (_, e) => { if (e.Control != null) ApplyAll(e.Control); };
        if (root.IsHandleCreated) Apply(root);
        foreach (Control child in root.Controls) ApplyAll(child);
    }

    private static void Apply(Control c)
    {
        if (s_unavailable) return;
        if (c is not (ScrollableControl { AutoScroll: true } or TextBoxBase or ListBox or ListView or TreeView or Form)) return;
        try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
        catch (DllNotFoundException) { s_unavailable = true; }
        catch (EntryPointNotFoundException) { s_unavailable = true; }
    }

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string? pszSubIdList);
}
