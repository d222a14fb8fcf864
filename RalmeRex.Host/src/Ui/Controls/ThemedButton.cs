using System.ComponentModel;

namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// A rounded, owner-drawn button in the theme's colours. Its kind sets the visual weight (a filled
/// accent for the primary action, a red label for destructive ones, no chrome for ghosts) and an
/// optional icon-font glyph sits before the text. It sizes itself to its content.
/// </summary>
internal sealed class ThemedButton : Button
{
    private ButtonKind _kind;
    private string _glyph = "";
    private bool _hover, _pressed;

    public ThemedButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = Theme.Body;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 8, 0);
        UseVisualStyleBackColor = false;
    }

    [DefaultValue(ButtonKind.Secondary)]
    public ButtonKind Kind
    {
        get => _kind;
        set { _kind = value; Invalidate(); }
    }

    /// <summary>An icon-font code point drawn before the text (for example "\uE72C"); empty for none.</summary>
    [DefaultValue("")]
    public string Glyph
    {
        get => _glyph;
        set
        {
            _glyph = value ?? "";
            // The glyph changes the preferred width, so the parent lays the row out again.
            Parent?.PerformLayout(this, nameof(Glyph));
            Invalidate();
        }
    }

    private int GlyphWidth => _glyph.Length == 0 ? 0 : LogicalToDeviceUnits(24);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // 16 DIPs either side and a 32 DIP height, never narrower than 80 DIPs when it has text.
        var width = text.Width + GlyphWidth + LogicalToDeviceUnits(32);
        if (Text.Length > 0) width = Math.Max(width, LogicalToDeviceUnits(80));
        return new Size(width, Math.Max(LogicalToDeviceUnits(32), text.Height + LogicalToDeviceUnits(12)));
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        if (mevent.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(mevent);
    }

    protected override void OnMouseUp(MouseEventArgs mevent)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(mevent);
    }

    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>Fill, edge and ink for the current kind and state; a transparent fill draws nothing.</summary>
    private (Color Fill, Color Edge, Color Ink) Colors()
    {
        var surface = Parent?.BackColor ?? Theme.Surface;
        if (!Enabled)
        {
            var fill = _kind == ButtonKind.Ghost ? Color.Transparent : Theme.Mix(Theme.SurfaceHover, surface, 0.3);
            return (fill, _kind == ButtonKind.Ghost ? Color.Transparent : Theme.Line, Theme.Mix(Theme.Muted, surface, 0.4));
        }
        // Pressing darkens or lightens a hovered fill a little further toward the ink.
        var press = _pressed ? 0.12 : 0;
        switch (_kind)
        {
            case ButtonKind.Primary:
            {
                var fill = Theme.Mix(Theme.Accent, _hover ? Theme.Ink : Theme.Accent, _hover ? 0.1 + press : 0);
                // Dark text on a light accent, white on a deep one.
                var ink = fill.GetBrightness() > 0.55f ? Color.FromArgb(28, 24, 22) : Color.White;
                return (fill, fill, ink);
            }
            case ButtonKind.Danger:
            {
                var fill = _hover ? Theme.Mix(Theme.ForStatus(StatusTone.Bad).Soft, Theme.Bad, press) : Theme.Surface;
                return (fill, _hover ? Theme.Mix(Theme.Bad, Theme.Surface, 0.5) : Theme.Line, Theme.Bad);
            }
            case ButtonKind.Ghost:
                return (_hover ? Theme.Mix(Theme.SurfaceHover, Theme.Ink, press) : Color.Transparent,
                    Color.Transparent, Theme.Accent);
            default:
                return (_hover ? Theme.Mix(Theme.SurfaceHover, Theme.Ink, press) : Theme.Surface, Theme.Line, Theme.Ink);
        }
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        var g = pevent.Graphics;
        Theme.HighQuality(g);
        // The corners outside the rounded body show the parent, as if the button had no box.
        g.Clear(Parent?.BackColor ?? Theme.Window);
        var (fill, edge, ink) = Colors();
        var body = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var path = Theme.RoundedRect(body, LogicalToDeviceUnits(5)))
        {
            if (fill.A > 0)
                using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            if (edge.A > 0)
                using (var pen = new Pen(edge)) g.DrawPath(pen, path);
        }

        if (Focused && ShowFocusCues)
        {
            // An accent ring just inside the edge marks keyboard focus.
            using var ring = Theme.RoundedRect(RectangleF.Inflate(body, -2, -2), LogicalToDeviceUnits(4));
            using var pen = new Pen(_kind == ButtonKind.Primary ? ink : Theme.Accent, 1.5f);
            g.DrawPath(pen, ring);
        }

        var text = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        var content = text.Width + GlyphWidth;
        var x = Math.Max(LogicalToDeviceUnits(8), (Width - content) / 2);
        if (_glyph.Length > 0)
            TextRenderer.DrawText(g, _glyph, Theme.Icons, new Rectangle(x, 0, GlyphWidth, Height), ink,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x + GlyphWidth, 0, Width - x - GlyphWidth, Height), ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }
}
