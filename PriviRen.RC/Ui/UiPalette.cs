using System.Drawing;

namespace PriviRen.RC.Ui;

/// <summary>The dark theme's colours, shared by the tray's windows, popups and menus.</summary>
internal static class UiPalette
{
    /// <summary>Window background.</summary>
    public static readonly Color FormBg = Color.FromArgb(28, 28, 32);
    /// <summary>Background of a page or a group of controls.</summary>
    public static readonly Color PanelBg = Color.FromArgb(36, 36, 42);
    /// <summary>Plain text.</summary>
    public static readonly Color Text = Color.FromArgb(228, 228, 233);
    /// <summary>Secondary text and hints.</summary>
    public static readonly Color DimText = Color.FromArgb(150, 150, 160);
    /// <summary>Text of a disabled control: dimmer than hints, still readable on the dark ground.</summary>
    public static readonly Color DisabledText = Color.FromArgb(118, 118, 128);
    /// <summary>Highlight of a selected or hovered item.</summary>
    public static readonly Color Accent = Color.FromArgb(55, 110, 150);
    /// <summary>A neutral button.</summary>
    public static readonly Color BtnBg = Color.FromArgb(70, 72, 84);
    /// <summary>Thin separators and borders.</summary>
    public static readonly Color Border = Color.FromArgb(60, 64, 74);
}
