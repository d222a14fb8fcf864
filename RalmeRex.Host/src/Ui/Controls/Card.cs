namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// A rounded surface with a hairline edge that holds other controls, such as a grid or a log.
/// Its Padding keeps the children clear of the corners.
/// </summary>
internal sealed class Card : Panel
{
    public Card()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint, true);
        // The role makes Theme.Apply give it, and through it its children, the surface colour.
        Tag = ThemeRole.Surface;
        BackColor = Theme.Surface;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        // Outside the rounded body the parent shows through.
        g.Clear(Parent?.BackColor ?? Theme.Window);
        using var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), LogicalToDeviceUnits(10));
        using (var fill = new SolidBrush(BackColor)) g.FillPath(fill, path);
        using var edge = new Pen(Theme.Line);
        g.DrawPath(edge, path);
    }
}
