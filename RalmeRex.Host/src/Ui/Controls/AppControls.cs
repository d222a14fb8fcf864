/*
 * Two owner-drawn WinForms controls: a section rail that lists keyed items, and a glowing numeric
 * readout that rolls its digits when the value changes. In NavRail, mouse clicks and arrow keys
 * both go through Select, which records the key, syncs the keyboard index and raises Navigate.
 * RowBounds serves both HitTest and OnPaint, so hit areas always match the drawn rows. In
 * NixieMeter, setting Value starts a roll: a timer calls Tick, which rewrites the painted string
 * until every position has passed its deadline. OnPaint then draws each character through
 * DrawTube, which builds on TubePath, DigitPath and Glow.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// The Lab Console section rail: a custom-drawn list of sections with hover,
/// selection and badge chips. Arrow keys move the selection within the rail.
/// </summary>
sealed class NavRail : Control
{
    /// <summary>
    /// Key is the identity that Select, SetBadge and the Selected comparison in OnPaint match on.
    /// Because a record is immutable, a badge change replaces the whole list entry.
    /// </summary>
    public sealed record Item(string Key, string Glyph, string Text, string? Badge = null);

    private readonly List<Item> _items = new();
    /// <summary>
    /// _hover is the row index under the pointer, or -1 for none. _focus is the index that arrow
    /// keys move from and that gets the focus cue. It starts at row 0.
    /// </summary>
    private int _hover = -1, _focus;

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? Selected { get; private set; }

    /// <summary>Optional text drawn at the bottom of the rail.</summary>
    [DefaultValue(null)]
    public string? Footer
    {
        get => _footer;
        set { _footer = value; Invalidate(); }
    }

    /// <summary>
    /// Raised with the item key whenever Select changes the selection with raise left true, which
    /// includes clicks and arrow keys.
    /// </summary>
    public event Action<string>? Navigate;

    private string? _footer;

    public NavRail()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Lab Console sections";
    }

    /// <summary>
    /// Selected is kept as a key rather than an index, so it stays highlighted if the new list
    /// still holds that key.
    /// </summary>
    public void SetItems(IEnumerable<Item> items)
    {
        _items.Clear();
        _items.AddRange(items);
        Invalidate();
    }

    public void SetBadge(string key, string? badge)
    {
        // Nothing to repaint when the badge is unchanged.
        var index = _items.FindIndex(x => x.Key == key);
        // An unknown key (index -1) is ignored.
        if (index < 0 || _items[index].Badge == badge) return;
        _items[index] = _items[index] with { Badge = badge };
        Invalidate();
    }

    public void Select(string key, bool raise = true)
    {
        // Re-selecting the current key neither repaints nor raises Navigate.
        if (Selected == key) return;
        Selected = key;
        // For a key that is not in the list, FindIndex gives -1, so the keyboard index falls back
        // to row 0 while Selected still holds the key.
        _focus = Math.Max(0, _items.FindIndex(x => x.Key == key));
        Invalidate();
        if (raise) Navigate?.Invoke(key);
    }

    /// <summary>
    /// At 150% scaling, ListTop is 126 and RowHeight is 66, so row 2 starts at 126 + 2 × 66 = 258.
    /// It is 60 tall, leaving a 6 px gap, and is inset 15 px on each side.
    /// </summary>
    private int ListTop => LogicalToDeviceUnits(84);
    private int RowHeight => LogicalToDeviceUnits(44);

    private Rectangle RowBounds(int i) =>
        new(LogicalToDeviceUnits(10), ListTop + i * RowHeight, Width - LogicalToDeviceUnits(20),
            RowHeight - LogicalToDeviceUnits(4));

    /// <summary>
    /// This is a linear scan over the same rectangles OnPaint uses. Points in the gaps between
    /// rows, or above ListTop, give -1.
    /// </summary>
    private int HitTest(Point p)
    {
        for (var i = 0; i < _items.Count; i++)
            if (RowBounds(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hot = HitTest(e.Location);
        // Cursor and repaint change only when the pointer crosses into a different row, not on
        // every move.
        if (hot != _hover)
        {
            _hover = hot;
            Cursor = hot >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var hot = HitTest(e.Location);
        if (hot >= 0) Select(_items[hot].Key);
        base.OnMouseClick(e);
    }

    /// <summary>
    /// Up and Down are otherwise treated as dialog navigation keys and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Down or Keys.Up || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The count check keeps the modulo below from dividing by zero on an empty rail.
        if (_items.Count > 0 && e.KeyCode is Keys.Down or Keys.Up)
        {
            // Adding Count before the modulo makes movement wrap. With 5 items, Up from 0 gives (0
            // - 1 + 5) % 5 = 4, and Down from 4 gives 0.
            _focus = (_focus + (e.KeyCode == Keys.Down ? 1 : -1) + _items.Count) % _items.Count;
            Select(_items[_focus].Key);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// The dotted focus cue depends on Focused, so any change in focus needs a repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        g.Clear(Theme.Surface);
        using (var sep = new Pen(Theme.Line))
            g.DrawLine(sep, Width - 1, 0, Width - 1, Height);

        // Brand lockup: app mark, product name and subtitle.
        var logo = new RectangleF(LogicalToDeviceUnits(18), LogicalToDeviceUnits(22), LogicalToDeviceUnits(34),
            LogicalToDeviceUnits(34));
        using (var mark = AppIcon.Render((int)logo.Width))
            g.DrawImage(mark, logo.X, logo.Y, logo.Width, logo.Height);
        TextRenderer.DrawText(g, "RalmeRex", Theme.Strong,
            new Point((int)logo.Right + LogicalToDeviceUnits(10), LogicalToDeviceUnits(21)), Theme.Ink,
            TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "Lab Console", Theme.Small,
            new Point((int)logo.Right + LogicalToDeviceUnits(10), LogicalToDeviceUnits(41)), Theme.Muted,
            TextFormatFlags.NoPrefix);

        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var rect = RowBounds(i);
            var selected = item.Key == Selected;
            // Hovered rows get the hover fill; the selected row gets the accent fill even when
            // hovered.
            if (selected || i == _hover)
            {
                using var path = Theme.RoundedRect(rect, LogicalToDeviceUnits(6));
                using var fill = new SolidBrush(selected ? Theme.AccentSoft : Theme.SurfaceHover);
                g.FillPath(fill, path);
            }
            if (selected)
            {
                using var brush = new SolidBrush(Theme.Accent);
                // The accent bar covers the middle half of the row. For a 60 px row it starts 15
                // px down and is 30 px tall.
                using var bar = Theme.RoundedRect(new RectangleF(rect.Left, rect.Top + (rect.Height * 0.25f),
                    LogicalToDeviceUnits(3), rect.Height * 0.5f), LogicalToDeviceUnits(2));
                g.FillPath(brush, bar);
            }
            // The focus cue follows the keyboard index, which can differ from the selected row
            // after an unknown key is selected.
            if (Focused && ShowFocusCues && i == _focus)
            {
                using var pen = new Pen(Theme.Accent) { DashStyle = DashStyle.Dot };
                g.DrawRectangle(pen, rect.Left + 1, rect.Top + 1, rect.Width - 3, rect.Height - 3);
            }

            var ink = selected ? Theme.Accent : Theme.Ink;
            TextRenderer.DrawText(g, item.Glyph, Theme.Icons,
                new Rectangle(rect.Left + LogicalToDeviceUnits(12), rect.Top, LogicalToDeviceUnits(24), rect.Height),
                ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The label starts 44 logical units in and is 80 units narrower than the row, so long
            // text ellipsizes instead of running to the edge.
            TextRenderer.DrawText(g, item.Text, selected ? Theme.Strong : Theme.Body,
                new Rectangle(rect.Left + LogicalToDeviceUnits(44), rect.Top, rect.Width - LogicalToDeviceUnits(80),
                    rect.Height),
                ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (!string.IsNullOrEmpty(item.Badge))
            {
                var size = TextRenderer.MeasureText(item.Badge, Theme.Small);
                // The chip's right edge works out to rect.Right − 8 logical units. For a badge
                // measuring 20×15 in a 40 px row, the chip is 32×19 and its top is at (40 − 15 −
                // 4) / 2 = 10.5.
                var chip = new RectangleF(rect.Right - size.Width - LogicalToDeviceUnits(20),
                    rect.Top + ((rect.Height - size.Height - LogicalToDeviceUnits(4)) / 2f),
                    size.Width + LogicalToDeviceUnits(12), size.Height + LogicalToDeviceUnits(4));
                using var chipPath = Theme.RoundedRect(chip, chip.Height / 2f);
                using var chipFill = new SolidBrush(selected ? Theme.Surface : Theme.SurfaceHover);
                g.FillPath(chipFill, chipPath);
                TextRenderer.DrawText(g, item.Badge, Theme.Small, Rectangle.Round(chip), Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }

        // The footer sits bottom-aligned in a 52-unit box ending 12 units above the rail's bottom,
        // so wrapped lines grow upward.
        if (Footer is { } footer)
            TextRenderer.DrawText(g, footer, Theme.Small,
                new Rectangle(LogicalToDeviceUnits(18), Height - LogicalToDeviceUnits(64), Width - LogicalToDeviceUnits(28),
                    LogicalToDeviceUnits(52)), Theme.Muted,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.Bottom);
    }
}

/// <summary>
/// Nixie-tube style numeric readout. When the value changes the digits roll
/// in: each one scrambles briefly, settling from left to right.
/// </summary>
sealed class NixieMeter : Control
{
    /// <summary>
    /// Each 45 ms tick draws one scramble frame during a roll.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 45 };
    private readonly Random _random = new();
    /// <summary>
    /// _shown is what OnPaint draws, scrambled during a roll. _value is the target text that the
    /// digits settle to.
    /// </summary>
    private string _shown = "";
    private string _value = "";
    /// <summary>
    /// This is the reference point for each position's settle deadline in Tick.
    /// </summary>
    private DateTime _rollStarted;
    private const string Digits = "0123456789";

    private bool _lit = true;

    /// <summary>Whether the digits glow or show as unlit glass.</summary>
    [DefaultValue(true)]
    public bool Lit
    {
        get => _lit;
        set
        {
            if (_lit == value) return;
            _lit = value;
            Invalidate();
        }
    }

    [DefaultValue("")]
    public string Value
    {
        get => _value;
        set
        {
            // Null is stored as empty, and setting an equal value does not restart the roll.
            value ??= "";
            if (_value == value) return;
            _value = value;
            StartRoll();
        }
    }

    [DefaultValue(true)]
    public bool Animate { get; set; } = true;

    public NixieMeter()
    {
        // ResizeRedraw: the glyphs' size derives from the live client height, so
        // a grow or maximize must repaint, not stretch stale cached pixels.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.StaticText;
        _timer.Tick += (_, _) => Tick();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    private void StartRoll()
    {
        // Screen readers get the real value, never a scrambled frame.
        AccessibleName = _value;
        // With UI effects off or Animate false, any running roll is stopped and the value appears
        // at once.
        if (!SystemInformation.UIEffectsEnabled || !Animate)
        {
            _timer.Stop();
            _shown = _value;
            Invalidate();
            return;
        }

        _rollStarted = DateTime.UtcNow;
        _timer.Start();
        // Calling Tick directly paints the first scrambled frame now rather than one interval
        // later.
        Tick();
    }

    private void Tick()
    {
        var elapsed = (DateTime.UtcNow - _rollStarted).TotalMilliseconds;
        // The array starts as the real value, so only positions still rolling get overwritten with
        // random digits.
        var chars = _value.ToCharArray();
        var settled = true;
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '.') continue;
            // Position i settles 260 + 85·i ms after the roll starts. For "12.5", index 0 settles
            // at 260, index 1 at 345 and index 3 at 515, while the '.' never scrambles. An empty
            // value settles on the first tick.
            if (elapsed >= 260 + (i * 85)) continue; // this tube has caught up
            settled = false;
            chars[i] = Digits[_random.Next(Digits.Length)];
        }

        _shown = new string(chars);
        if (settled) _timer.Stop();
        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // The height drives the size: take the proposed height (112 DIPs when it
        // is unknown) and derive the width from the number of glyphs.
        var height = proposedSize.Height > 0 ? proposedSize.Height : LogicalToDeviceUnits(112);
        // A '.' counts as a full glyph. At a height of 112 with three characters, the width is
        // 3·56 + 2·6.72 + 22.4 = 203.84, giving 203.
        var digits = Math.Max(1, _value.Length);
        return new Size((int)((digits * height * 0.5f) + ((digits - 1) * height * 0.06f) + (height * 0.2f)), height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

        // Falls back to the target whenever _shown does not have the value's length.
        var text = _shown.Length == _value.Length ? _shown : _value;
        if (text.Length == 0) return;

        var height = (float)Height;
        var digit = height * 0.5f;
        var gap = height * 0.06f;
        var width = (text.Length * digit) + ((text.Length - 1) * gap);
        // Shrink (never clip) digits when content + the control's own padding overflow.
        if (width > Width - (height * 0.1f))
        {
            var scale = (Width - (height * 0.1f)) / width;
            digit *= scale;
            gap *= scale;
            width = Width - (height * 0.1f);
        }

        // Tubes are at most twice as tall as wide and are centred in both directions.
        var tube = Math.Min(height, digit * 2);
        var x = (Width - width) / 2f;
        var top = (Height - tube) / 2f;
        foreach (var c in text)
        {
            DrawTube(g, new RectangleF(x, top, digit, tube), c, Lit);
            x += digit + gap;
        }
    }

    private static void DrawTube(Graphics g, RectangleF r, char c, bool lit)
    {
        using var tube = TubePath(r);
        using (var brush = new LinearGradientBrush(r, Color.FromArgb(255, 44, 36, 31), Color.FromArgb(255, 17, 14, 12),
                   LinearGradientMode.Vertical))
            g.FillPath(brush, tube);

        // Cathode area the digits are drawn into, then a faint crossed mesh
        // clipped to the tube.
        var cathode = RectangleF.Inflate(r, -r.Width * 0.14f, -r.Height * 0.10f);
        cathode.Offset(0, r.Height * 0.03f);

        // The clip keeps the mesh, ghosts and glow inside the tube. It is reset before the sheen
        // and rim so the rim stroke is not cut in half.
        g.SetClip(tube);
        using (var fog = new Pen(Color.FromArgb(14, 255, 210, 170), 1f))
        {
            // Spacing is at least 3 px. Lines start one tube-height left and end one tube-height
            // right, so the diagonals reach every corner.
            var stripes = Math.Max(3f, r.Width / 9);
            for (var x = -r.Height; x < r.Width + r.Height; x += stripes)
            {
                g.DrawLine(fog, r.Left + x, r.Top, r.Left + x - r.Height, r.Bottom);
                g.DrawLine(fog, r.Left + x, r.Top, r.Left + x + r.Height, r.Bottom);
            }
        }

        // Glyph size fitted to the cathode.
        var em = cathode.Height * 0.98f;
        using var glass = new SolidBrush(Color.FromArgb(46, 190, 140, 100));
        // A decimal point draws no ghost digits behind it.
        if (c == '.')
        {
            // Decimal point: centred at the cathode's floor.
            var dot = cathode.Width * 0.22f;
            using var path = new GraphicsPath();
            path.AddEllipse(cathode.Left + ((cathode.Width - dot) / 2), cathode.Bottom - (dot * 1.6f), dot, dot);
            if (lit) Glow(g, path, Theme.Nixie, Theme.NixieCore, dot * 0.5f);
            else g.FillPath(glass, path);
        }
        else
        {
            // Unlit cathodes first: every other digit as a faint ghost.
            using (var ghost = new SolidBrush(Color.FromArgb(18, 190, 140, 100)))
                foreach (var ch in Digits)
                    if (ch != c)
                        using (var path = DigitPath(ch.ToString(), cathode, em))
                            g.FillPath(ghost, path);
            // A character that is neither '.' nor a digit shows only the ten faint ghosts.
            if (char.IsDigit(c))
                using (var path = DigitPath(c.ToString(), cathode, em))
                {
                    if (lit)
                        Glow(g, path, Theme.Nixie, Theme.NixieCore, cathode.Width * 0.09f);
                    else
                        g.FillPath(glass, path);
                }
        }

        g.ResetClip();

        // Glass: a specular sweep down the left limb, then the rim.
        using (var sheen = new LinearGradientBrush(r, Color.FromArgb(40, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
                   LinearGradientMode.Horizontal))
        {
            var limb = new RectangleF(r.Left + (r.Width * 0.12f), r.Top + (r.Height * 0.08f), r.Width * 0.12f,
                r.Height * 0.78f);
            using var shine = Theme.RoundedRect(limb, limb.Width / 2f);
            g.FillPath(sheen, shine);
        }

        using var rim = new Pen(Color.FromArgb(70, 255, 220, 190), Math.Max(1f, r.Width / 60f));
        g.DrawPath(rim, tube);
    }

    /// <summary>Tube outline: a round top, straight sides and small rounded corners at the base.</summary>
    private static GraphicsPath TubePath(RectangleF r)
    {
        var path = new GraphicsPath();
        var d = r.Width;
        var baseH = r.Width * 0.18f;
        // The top arc's diameter equals the tube width. The right side runs down to the base
        // corners, whose diameter is 18% of the width, and CloseFigure draws the left side back to
        // the arc's start.
        path.AddArc(r.Left, r.Top, d, d, 180, 180);
        path.AddLine(r.Right, r.Top + (d / 2), r.Right, r.Bottom - baseH);
        path.AddArc(r.Right - baseH, r.Bottom - baseH, baseH, baseH, 0, 90);
        path.AddArc(r.Left, r.Bottom - baseH, baseH, baseH, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>The digit face: the first of these Segoe UI faces that is installed.</summary>
    private static readonly string DigitFamily = new[] { "Segoe UI Variable Display Light", "Segoe UI Light", "Segoe UI" }
        .First(f => System.Drawing.FontFamily.Families.Any(x => x.Name.Equals(f, StringComparison.OrdinalIgnoreCase)));

    private static GraphicsPath DigitPath(string s, RectangleF box, float em)
    {
        var path = new GraphicsPath();
        using var family = new FontFamily(DigitFamily);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The em size is in path units, so the glyph scales with the cathode rather than with any
        // font point size.
        path.AddString(s, family, 0, em, box, format);
        return path;
    }

    /// <summary>Layered-stroke bloom around the glyph plus its lit body.</summary>
    private static void Glow(Graphics g, GraphicsPath path, Color glow, Color core, float spread)
    {
        // Halos run from widest and faintest (i = 5: alpha 14, width 4.5·spread) to narrowest and
        // strongest (i = 1: alpha 50, width 0.9·spread). The overlap makes the glow densest near
        // the glyph.
        for (var i = 5; i >= 1; i--)
        {
            using var halo = new Pen(Color.FromArgb(14 + ((5 - i) * 9), glow), spread * i * 0.9f)
            {
                LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round
            };
            g.DrawPath(halo, path);
        }

        using (var body = new SolidBrush(glow)) g.FillPath(body, path);
        // A thin bright outline at alpha 200, never thinner than 0.8, is drawn over the filled
        // body.
        using var hot = new Pen(Color.FromArgb(200, core), Math.Max(0.8f, spread * 0.35f)) { LineJoin = LineJoin.Round };
        g.DrawPath(hot, path);
    }
}
