/*
 * Shows a rounded card headed "Needs attention" with one row per issue: a tinted status chip, a
 * wrapped title and detail, and an optional right-aligned action label. SetIssues replaces the
 * rows, hides the control when the list is empty and asks for a new layout and a repaint.
 * HeightForWidth and OnPaint size each row through IssueHeight at the same text width, so the
 * measured height and the painted height agree. OnPaint also rebuilds the clickable label
 * rectangles, and the mouse handlers test the pointer against them to switch the cursor and raise
 * LinkClicked.
 */
using RalmeRex.Host.Ui;

namespace RalmeRex.Host.Ui.Controls;

/// <summary>
/// "Needs attention" — the aggregated blockers in one glance, each
/// optionally carrying its own action link.
/// </summary>
internal sealed class IssueList : Control, IHeightForWidth
{
    public sealed record Issue(
        StatusTone Tone,
        string Title,
        string Detail,
        string? Link = null,
        string? LinkText = null);

    private IReadOnlyList<Issue> _issues = [];
    /// <summary>
    /// Holds the hit areas of the action labels from the last paint. The list is rebuilt on every
    /// OnPaint and stays empty until the control has painted once.
    /// </summary>
    private readonly List<(Rectangle Bounds, string Href)> _links = [];
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;

    /// <summary>
    /// Raised with the Link string of the clicked row.
    /// </summary>
    public event Action<string>? LinkClicked;

    public IssueList()
    {
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    public void SetIssues(IReadOnlyList<Issue> issues)
    {
        _issues = issues;
        Visible = issues.Count > 0;
        Parent?.PerformLayout();
        Invalidate();
    }

    private int TextLeft => LogicalToDeviceUnits(52);
    /// <summary>
    /// Gives the width left for the title and detail after the chip column on the left and 130
    /// logical units kept free on the right for the action label. It never drops below 60 pixels,
    /// even on very narrow controls.
    /// </summary>
    private int TextWidth(int width) => Math.Max(60, width - TextLeft - LogicalToDeviceUnits(130));

    public int HeightForWidth(int width)
    {
        var total = LogicalToDeviceUnits(46); // heading
        foreach (var issue in _issues) total += IssueHeight(issue, TextWidth(width));
        // Adds bottom padding below the last row.
        return total + LogicalToDeviceUnits(6);
    }

    private int IssueHeight(Issue issue, int textWidth)
    {
        var title = TextRenderer.MeasureText(issue.Title, Theme.Strong, new Size(textWidth, int.MaxValue), Wrap);
        var detail = TextRenderer.MeasureText(issue.Detail, Theme.Body, new Size(textWidth, int.MaxValue), Wrap);
        // A row's height is its wrapped title and detail heights plus 18 logical units of vertical
        // padding.
        return title.Height + detail.Height + LogicalToDeviceUnits(18);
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

        TextRenderer.DrawText(g, "Needs attention", Theme.Heading,
            new Point(LogicalToDeviceUnits(16), LogicalToDeviceUnits(12)), Theme.Ink,
            TextFormatFlags.NoPrefix);

        // Clears the list before any row is drawn, so hit areas from an earlier issue list or
        // width cannot be clicked.
        _links.Clear();
        var textWidth = TextWidth(Width);
        var top = LogicalToDeviceUnits(46);
        using var rule = new Pen(Theme.Line);
        for (var index = 0; index < _issues.Count; index++)
        {
            var issue = _issues[index];
            var rowHeight = IssueHeight(issue, textWidth);
            // Draws a separator rule above every row except the first.
            if (index > 0) g.DrawLine(rule, LogicalToDeviceUnits(16), top, Width - LogicalToDeviceUnits(16), top);

            var (fore, wash) = Theme.ForStatus(issue.Tone);
            var chip = new RectangleF(LogicalToDeviceUnits(16), top + LogicalToDeviceUnits(10), LogicalToDeviceUnits(26), LogicalToDeviceUnits(26));
            using (var back = new SolidBrush(wash)) g.FillEllipse(back, chip);
            // The Bad tone gets one glyph and every other tone gets the other, centred in the chip
            // in the tone's foreground colour.
            TextRenderer.DrawText(g, issue.Tone == StatusTone.Bad ? "\uEA39" : "\uE7BA", Theme.Small, Rectangle.Round(chip), fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            var titleTop = top + LogicalToDeviceUnits(9);
            var titleHeight = TextRenderer.MeasureText(g, issue.Title, Theme.Strong, new Size(textWidth, int.MaxValue), Wrap).Height;
            TextRenderer.DrawText(g, issue.Title, Theme.Strong, new Rectangle(TextLeft, titleTop, textWidth, titleHeight), Theme.Ink, Wrap);
            TextRenderer.DrawText(g, issue.Detail, Theme.Body, new Rectangle(TextLeft, titleTop + titleHeight, textWidth, rowHeight), Theme.Muted, Wrap);

            if (issue.Link is not null)
            {
                var label = issue.LinkText ?? "Open";
                var size = TextRenderer.MeasureText(g, label, Theme.Strong);
                // Right-aligns the label 16 logical units from the edge, on the same line as the
                // title, inside the space that TextWidth keeps free. The same rectangle is stored
                // for hit-testing.
                var bounds = new Rectangle(Width - LogicalToDeviceUnits(16) - size.Width, titleTop, size.Width, size.Height);
                TextRenderer.DrawText(g, label, Theme.Strong, bounds, Theme.Accent, TextFormatFlags.NoPrefix);
                _links.Add((bounds, issue.Link));
            }
            top += rowHeight;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Shows the hand cursor only while the pointer is over a stored label rectangle.
        Cursor = _links.Any(l => l.Bounds.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Stops at the first matching rectangle, so a single click raises at most one event.
        foreach (var (bounds, href) in _links)
        {
            if (!bounds.Contains(e.Location)) continue;
            LinkClicked?.Invoke(href);
            break;
        }
        base.OnMouseClick(e);
    }
}
