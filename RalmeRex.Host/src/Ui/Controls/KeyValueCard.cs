using System.ComponentModel;

namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// A headed card of key/value rows: the key in a fixed muted column, the value beside it in ink
/// (or its status colour), and an optional note in small print below the value. Values and notes
/// wrap, and the card's height follows them.
/// </summary>
internal sealed class KeyValueCard : Control, IHeightForWidth
{
    /// <summary>One line of the card.</summary>
    public sealed class Row(string key, string value, StatusTone tone = StatusTone.Neutral, string? note = null)
    {
        public string Key { get; } = key;
        public string Value { get; } = value;
        public StatusTone Tone { get; } = tone;
        public string? Note { get; } = note;
    }

    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    private IReadOnlyList<Row> _rows = [];
    private string _heading = "";

    public KeyValueCard()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    [DefaultValue("")]
    public string Heading
    {
        get => _heading;
        set { _heading = value ?? ""; Invalidate(); }
    }

    /// <summary>Width of the key column in DIPs.</summary>
    [DefaultValue(180)]
    public int KeyWidth { get; set; } = 180;

    public void SetRows(IReadOnlyList<Row> rows)
    {
        _rows = rows;
        // The parent sizes the card by HeightForWidth, so new rows need a relayout, not only a
        // repaint.
        Parent?.PerformLayout();
        Invalidate();
    }

    private int Pad => LogicalToDeviceUnits(16);
    private int HeadingHeight => _heading.Length == 0 ? LogicalToDeviceUnits(6) : LogicalToDeviceUnits(44);
    private int KeyColumn => LogicalToDeviceUnits(KeyWidth);
    /// <summary>The value column takes what is left after the key column, but never less than 80 pixels.</summary>
    private int ValueWidth(int width) => Math.Max(80, width - Pad * 2 - KeyColumn);

    public int HeightForWidth(int width)
    {
        // The same per-row heights OnPaint steps through, so the measure and the paint agree.
        var total = HeadingHeight;
        foreach (var row in _rows) total += RowHeight(row, width);
        return total + LogicalToDeviceUnits(8);
    }

    private int RowHeight(Row row, int width)
    {
        var valueWidth = ValueWidth(width);
        var key = TextRenderer.MeasureText(row.Key, Theme.Body, new Size(KeyColumn - LogicalToDeviceUnits(12), int.MaxValue), Wrap);
        var value = TextRenderer.MeasureText(row.Value, Theme.Body, new Size(valueWidth, int.MaxValue), Wrap);
        var note = row.Note is null ? 0 : TextRenderer.MeasureText(row.Note, Theme.Small, new Size(valueWidth, int.MaxValue), Wrap).Height + LogicalToDeviceUnits(2);
        return Math.Max(key.Height, value.Height + note) + LogicalToDeviceUnits(16);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.HighQuality(g);
        g.Clear(Parent?.BackColor ?? Theme.Window);
        using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), LogicalToDeviceUnits(10)))
        {
            using (var fill = new SolidBrush(Theme.Surface)) g.FillPath(fill, path);
            using var edge = new Pen(Theme.Line);
            g.DrawPath(edge, path);
        }

        if (_heading.Length > 0)
            TextRenderer.DrawText(g, _heading, Theme.Heading, new Point(Pad, LogicalToDeviceUnits(12)), Theme.Ink,
                TextFormatFlags.NoPrefix);

        var valueLeft = Pad + KeyColumn;
        var valueWidth = ValueWidth(Width);
        var top = HeadingHeight;
        using var rule = new Pen(Theme.Line);
        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            var height = RowHeight(row, Width);
            // A hairline above every row but the first, or above the first when there is a heading.
            if (index > 0 || _heading.Length > 0) g.DrawLine(rule, Pad, top, Width - Pad, top);
            var y = top + LogicalToDeviceUnits(8);
            TextRenderer.DrawText(g, row.Key, Theme.Body,
                new Rectangle(Pad, y, KeyColumn - LogicalToDeviceUnits(12), height), Theme.Muted, Wrap);
            var ink = row.Tone == StatusTone.Neutral ? Theme.Ink : Theme.ForStatus(row.Tone).Fore;
            var valueHeight = TextRenderer.MeasureText(g, row.Value, Theme.Body, new Size(valueWidth, int.MaxValue), Wrap).Height;
            TextRenderer.DrawText(g, row.Value, Theme.Body, new Rectangle(valueLeft, y, valueWidth, valueHeight), ink, Wrap);
            if (row.Note is not null)
                TextRenderer.DrawText(g, row.Note, Theme.Small,
                    new Rectangle(valueLeft, y + valueHeight + LogicalToDeviceUnits(2), valueWidth, height), Theme.Muted, Wrap);
            top += height;
        }
    }
}
