/*
 * Lays out a list of facts as equal-width rounded tiles in rows, with the column count taken from
 * the available width. SetFacts replaces the list, asks the parent to lay out again and repaints.
 * HeightForWidth and OnPaint use the same Columns rule, so the height reported to the parent's
 * layout matches the rows that get painted. Every size goes through LogicalToDeviceUnits, so
 * tiles, gaps and padding scale with the control's DPI.
 */
using RalmeRex.Host.Ui;

namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// A responsive grid of small fact tiles: label, value and an optional muted detail line.
/// The number of columns follows the control's width.
/// </summary>
internal sealed class FactGrid : Control, IHeightForWidth
{
    public sealed record Fact(
        string Label,
        string Value,
        string? Detail = null,
        StatusTone Tone = StatusTone.Neutral);

    private IReadOnlyList<Fact> _facts = [];

    public FactGrid()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    public void SetFacts(IReadOnlyList<Fact> facts)
    {
        _facts = facts;
        Parent?.PerformLayout();
        Invalidate();
    }

    private int TileMin => LogicalToDeviceUnits(210);
    private int TileHeight => LogicalToDeviceUnits(92);
    private int Gap => LogicalToDeviceUnits(12);
    /// <summary>
    /// Counts how many tiles of at least TileMin fit with a Gap between each pair, capped at the
    /// fact count and never below 1. For example, at 96 DPI a width of 660 gives (660+12)/(210+12)
    /// = 3 columns, and with only two facts the result is capped at 2.
    /// </summary>
    private int Columns(int width) => Math.Max(1, Math.Min(_facts.Count == 0 ? 1 : _facts.Count, (width + Gap) / (TileMin + Gap)));

    public int HeightForWidth(int width)
    {
        // An empty grid takes no height. Otherwise the height is the rows times the tile height
        // plus the gaps between rows, so 5 facts in 3 columns give 2 rows and 2*92+12 = 196.
        if (_facts.Count == 0) return 0;
        var rows = (int)Math.Ceiling(_facts.Count / (double)Columns(width));
        return rows * TileHeight + (rows - 1) * Gap;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        g.Clear(Parent?.BackColor ?? Theme.Window);
        var columns = Columns(Width);
        // Tiles stretch to share the whole width evenly after the gaps are taken out, so a tile
        // can be wider than TileMin.
        var tileWidth = (Width - (columns - 1) * Gap) / (float)columns;
        for (var index = 0; index < _facts.Count; index++)
        {
            var fact = _facts[index];
            var row = index / columns;
            var tile = new RectangleF(
                index % columns * (tileWidth + Gap), row * (TileHeight + Gap),
                tileWidth, TileHeight);
            // The half-pixel inset keeps the one-pixel outline inside the tile rectangle.
            using (var path = Theme.RoundedRect(RectangleF.Inflate(tile, -0.5f, -0.5f), LogicalToDeviceUnits(10)))
            {
                using (var fill = new SolidBrush(Theme.Surface)) g.FillPath(fill, path);
                using var edge = new Pen(Theme.Line);
                g.DrawPath(edge, path);
            }

            var pad = LogicalToDeviceUnits(14);
            var bounds = Rectangle.Round(new RectangleF(tile.X + pad, tile.Y + LogicalToDeviceUnits(10), tile.Width - pad * 2, tile.Height - LogicalToDeviceUnits(16)));
            TextRenderer.DrawText(g, fact.Label, Theme.Small, new Rectangle(bounds.X, bounds.Y, bounds.Width, LogicalToDeviceUnits(18)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // Neutral values use the normal ink, and every other tone takes the foreground colour
            // of its status pair.
            var valueColor = fact.Tone == StatusTone.Neutral ? Theme.Ink : Theme.ForStatus(fact.Tone).Fore;
            TextRenderer.DrawText(g, fact.Value, Theme.Heading, new Rectangle(bounds.X, bounds.Y + LogicalToDeviceUnits(20), bounds.Width, LogicalToDeviceUnits(26)), valueColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The optional detail line sits below the value inside the fixed tile height.
            if (fact.Detail is not null)
                TextRenderer.DrawText(g, fact.Detail, Theme.Small, new Rectangle(bounds.X, bounds.Y + LogicalToDeviceUnits(48), bounds.Width, LogicalToDeviceUnits(20)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
