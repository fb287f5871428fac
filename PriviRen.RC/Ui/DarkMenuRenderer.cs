using System.Drawing;
using System.Windows.Forms;

namespace PriviRen.RC.Ui;

/// <summary>
/// Dark grayscale renderer for menus and tool strips: dark ground, light text, the theme's
/// accent behind the hovered item. Set once as <see cref="ToolStripManager.Renderer"/>.
/// </summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>A renderer drawing with the dark colour table.</summary>
    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = e.Item.Enabled ? UiPalette.Text : UiPalette.DimText;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = UiPalette.Text;
        base.OnRenderArrow(e);
    }

    private sealed class DarkColors : ProfessionalColorTable
    {
        private static readonly Color Ground = Color.FromArgb(32, 32, 36);

        public override Color ToolStripDropDownBackground => Ground;
        public override Color MenuBorder => UiPalette.Border;
        public override Color MenuItemBorder => UiPalette.Accent;
        public override Color MenuItemSelected => UiPalette.Accent;
        public override Color MenuItemSelectedGradientBegin => UiPalette.Accent;
        public override Color MenuItemSelectedGradientEnd => UiPalette.Accent;
        public override Color MenuItemPressedGradientBegin => UiPalette.Accent;
        public override Color MenuItemPressedGradientEnd => UiPalette.Accent;
        public override Color ImageMarginGradientBegin => Ground;
        public override Color ImageMarginGradientMiddle => Ground;
        public override Color ImageMarginGradientEnd => Ground;
        public override Color SeparatorDark => UiPalette.Border;
        public override Color SeparatorLight => Ground;
        public override Color MenuStripGradientBegin => Ground;
        public override Color MenuStripGradientEnd => Ground;
        public override Color ToolStripBorder => UiPalette.Border;
        public override Color ToolStripGradientBegin => Ground;
        public override Color ToolStripGradientMiddle => Ground;
        public override Color ToolStripGradientEnd => Ground;
        public override Color CheckBackground => UiPalette.Accent;
        public override Color CheckSelectedBackground => UiPalette.Accent;
    }
}
