using System.Windows.Forms;
using System.Drawing;

namespace TorviRo.UI.Services;

/// <summary>
/// Tinted menu colour table.
/// Status rows are greyed-out labels; <see cref="TrayMenuRenderer"/> draws them in <see cref="TrayMenuTheme.DisabledText"/>.
/// </summary>
internal sealed class TrayMenuColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Every margin and gradient stop uses Surface so the dropdown draws as one flat colour. A stop
    /// left at the base value would fall back to the base table's system colours.
    /// </summary>
    public override Color ToolStripDropDownBackground => TrayMenuTheme.Surface;
    public override Color ImageMarginGradientBegin => TrayMenuTheme.Surface;
    public override Color ImageMarginGradientMiddle => TrayMenuTheme.Surface;
    public override Color ImageMarginGradientEnd => TrayMenuTheme.Surface;
    public override Color MenuBorder => TrayMenuTheme.Border;
    public override Color MenuItemBorder => TrayMenuTheme.Hover;
    public override Color MenuItemSelected => TrayMenuTheme.Hover;
    public override Color MenuItemSelectedGradientBegin => TrayMenuTheme.Hover;
    public override Color MenuItemSelectedGradientEnd => TrayMenuTheme.Hover;
    public override Color MenuItemPressedGradientBegin => TrayMenuTheme.Pressed;
    public override Color MenuItemPressedGradientEnd => TrayMenuTheme.Pressed;
    public override Color SeparatorDark => TrayMenuTheme.Hover;
    /// <summary>
    /// SeparatorLight matches the background, so only the dark line in the Hover tone is visible.
    /// </summary>
    public override Color SeparatorLight => TrayMenuTheme.Surface;
}

/// <summary>
/// Renders the tray context menu text in <see cref="TrayMenuTheme.Text"/>;
/// disabled rows (status labels) use <see cref="TrayMenuTheme.DisabledText"/>.
/// </summary>
internal sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
{
    public TrayMenuRenderer() : base(new TrayMenuColorTable()) { }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // TextColor has to be set before the base call, because the base call draws with
        // e.TextColor. Without it, disabled status rows would use the system disabled colour.
        e.TextColor = e.Item.Enabled ? TrayMenuTheme.Text : TrayMenuTheme.DisabledText;
        base.OnRenderItemText(e);
    }
}
