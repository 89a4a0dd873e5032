/*
 * Draws the tray menu in the app's dark palette. The renderer forces every item's text to the
 * brand text color, and its nested color table points backgrounds, borders, image margins and
 * hover or pressed highlights at a few shared brand colors, flat rather than graded.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorlaLor.Companion;

/// <summary>Tray context menu in the same dark navy + gold vocabulary as the ad bar / splash.</summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    public DarkMenuRenderer() : base(new DarkColorTable()) { }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Set before the base call, so the base draws with this color in every item state.
        e.TextColor = SpikeBrand.Text;
        base.OnRenderItemText(e);
    }

    private sealed class DarkColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected => SpikeBrand.AccentWash;
        public override Color MenuItemBorder => SpikeBrand.Accent;
        public override Color MenuBorder => SpikeBrand.Panel;
        public override Color ToolStripDropDownBackground => SpikeBrand.Panel;
        public override Color ImageMarginGradientBegin => SpikeBrand.Panel;
        public override Color ImageMarginGradientMiddle => SpikeBrand.Panel;
        public override Color ImageMarginGradientEnd => SpikeBrand.Panel;
        public override Color MenuItemSelectedGradientBegin => SpikeBrand.AccentWash;
        public override Color MenuItemSelectedGradientEnd => SpikeBrand.AccentWash;
        public override Color MenuItemPressedGradientBegin => SpikeBrand.AccentWash;
        public override Color MenuItemPressedGradientEnd => SpikeBrand.AccentWash;
    }
}
