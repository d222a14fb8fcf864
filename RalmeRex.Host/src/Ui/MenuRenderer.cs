/*
 * Repaints the tray's ToolStrip menus in the Theme palette by overriding the
 * ProfessionalRenderer's painting steps. The Colors table supplies the same palette for the parts
 * the base renderer still draws itself, such as the arrow and the text it finishes after colours
 * are chosen here. Items are styled by state: a Tag of HeaderTag makes an item a bold header, and
 * disabled or label items get muted text. Hover backgrounds and separators are drawn inset from
 * the item edges.
 */
using System.Drawing.Drawing2D;

namespace RalmeRex.Host.Ui;

/// <summary>Tray menu palette: charcoal surface with one accent colour.</summary>
internal sealed class MenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// An item whose Tag equals this string is drawn with Theme.Ink in Theme.Strong by
    /// OnRenderItemText.
    /// </summary>
    public const string HeaderTag = "header";

    public MenuRenderer() : base(new Colors())
    {
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) =>
        e.Graphics.Clear(Theme.Surface);

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Line);
        // The width and height are reduced by 1 so that the right and bottom edges fall inside the
        // strip.
        e.Graphics.DrawRectangle(pen, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // No icon column; text sits flush, like a native panel.
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Hovering over a disabled item draws no highlight, so it keeps the plain surface.
        if (!e.Item.Selected || !e.Item.Enabled) return;
        Theme.HighQuality(e.Graphics);
        // The highlight is inset 4 px on each side and 1 px top and bottom, with a 5 px corner
        // radius.
        using var path = Theme.RoundedRect(new RectangleF(4, 1, e.Item.Width - 8, e.Item.Height - 2), 5);
        using var brush = new SolidBrush(Theme.SurfaceHover);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        if (e.Item.Tag as string == HeaderTag)
        {
            e.TextColor = Theme.Ink;
            e.TextFont = Theme.Strong;
        }
        else
        {
            // Enabled labels are muted and other enabled items use ink; disabled items get a 0.4
            // blend of Muted with Surface.
            e.TextColor = e.Item.Enabled
                ? (e.Item is ToolStripLabel ? Theme.Muted : Theme.Ink)
                : Theme.Mix(Theme.Muted, Theme.Surface, 0.4);
        }
        // The base renderer draws the text with the colour and font chosen above.
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// The glyph is drawn from the icon font, centred in the check area without padding, in place
    /// of the base check image.
    /// </summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) =>
        // The accent-tinted check glyph.
        TextRenderer.DrawText(
            e.Graphics, "\uE73E", Theme.Icons, e.ImageRectangle, Theme.Accent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(Theme.Line);
        var half = e.Item.Height / 2;
        // The line runs across the item's vertical middle with a 10 px margin at each end.
        e.Graphics.DrawLine(pen, 10, half, e.Item.Width - 10, half);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.Muted;
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// Supplies colours for the parts the base renderer still paints, keeping them in line with the
    /// custom surface, border and hover colours.
    /// </summary>
    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.Surface;
        public override Color MenuBorder => Theme.Line;
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => Theme.SurfaceHover;
        public override Color ImageMarginGradientBegin => Theme.Surface;
        public override Color ImageMarginGradientMiddle => Theme.Surface;
        public override Color ImageMarginGradientEnd => Theme.Surface;
        public override Color SeparatorDark => Theme.Line;
        public override Color SeparatorLight => Theme.Line;
    }
}
