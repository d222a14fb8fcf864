/*
 * The status page stacks a verdict banner, an issue list, a grid of figures, an action row and a
 * note, and fills the first three on each load. LoadAsync collects health inputs on a worker
 * thread, evaluates them into a report back on the UI thread, hands the report to the banner and
 * the issue list and the raw inputs to the fact grid, then lays the stack out again. The page
 * declares a five-second refresh interval. The folder and export helpers are static and take their
 * owner and services as arguments, and they report their own failures in message boxes.
 */
using System.ComponentModel;
using System.Diagnostics;
using RalmeRex.Core.Security;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
/// The landing page: one answer to "will printing work?", the reasons when it won't, a few
/// figures behind the answer, and the shortcuts support asks for.
/// </summary>
internal sealed class StatusPage : ConsolePage
{
    private readonly HealthBanner _banner = new();
    private readonly IssueList _issues = new() { Visible = false };
    private readonly FactGrid _facts = new();

    public StatusPage(ConsoleServices services) : base(services)
    {
        // The stack order is the reading order: verdict, reasons, figures, then the actions and
        // the note about what diagnostics contain.
        var stack = NewStack();
        stack.Controls.Add(_banner);
        stack.Controls.Add(_issues);
        stack.Controls.Add(_facts);

        var actions = new ButtonRow();
        var export = actions.Add(new ThemedButton { Text = "Export diagnostics…", Glyph = "\uE896" });
        var open = actions.Add(new ThemedButton { Text = "Open data folder", Kind = ButtonKind.Ghost });
        stack.Controls.Add(actions);
        stack.Controls.Add(Note("Diagnostics hold the settings, recent history and logs that support needs. "
                                + "They never contain what was printed."));
        // The stack has to stay the page's first child, because LoadAsync relays it out through
        // Controls[0].
        Controls.Add(stack);

        // The page is the owner of the save dialog and the message boxes, and
        // ExportDiagnosticsAsync catches every failure except running out of memory.
        export.Click += async (_, _) => await ExportDiagnosticsAsync(this, Services);
        open.Click += (_, _) => OpenFolder(Services.Paths.UserDir);
        // Each issue links to the page where it can be looked into.
        _issues.LinkClicked += Navigate;
    }

    public override string Key => "status";
    public override string Title => "Status";
    public override string Glyph => "\uE80F";
    public override string Subtitle => "Whether web pages can print from this PC, and what needs attention.";
    public override TimeSpan? RefreshEvery => TimeSpan.FromSeconds(5);

    protected override async Task LoadAsync()
    {
        // Collecting asks the spooler and the WebView2 runtime, so it stays off the UI thread.
        var inputs = await Task.Run<HealthInputs>(Services.CollectHealth);
        // The page may be closed while the worker thread runs, and updating disposed controls
        // would fail, so a late result is dropped.
        if (IsDisposed) return;
        var report = Health.Evaluate(inputs);

        _banner.Set(report);
        // A Diverged issue shows as Bad and every other level as Warn. An issue whose page is
        // "printers" gets the link "Open Printers". An issue without a page, or one naming
        // "status", gets neither a target nor link text.
        _issues.SetIssues(report.Issues.Select(i => new IssueList.Issue(
            i.Level == HealthLevel.Diverged ? StatusTone.Bad : StatusTone.Warn, i.Title, i.Detail,
            // An issue about this page itself has nowhere else to send the reader.
            i.Page is { } page && page != Key ? page : null,
            i.Page is { } target && target != Key ? "Open " + PageName(target) : null)).ToList());
        // Security turns Warn when the policy has an error or no root is trusted. For example, 0
        // roots reads "0 trusted authorities" in Warn. Printers names only the first problem
        // printer as its detail.
        _facts.SetFacts(
        [
            new FactGrid.Fact("Listening", inputs.Listening ? $"Port {inputs.Port}" : "Stopped",
                inputs.ListenerState, inputs.Listening ? StatusTone.Ok : StatusTone.Bad),
            new FactGrid.Fact("Pages connected", inputs.Pages.ToString(System.Globalization.CultureInfo.CurrentCulture),
                inputs.Pages == 0 ? "None right now" : "Right now"),
            new FactGrid.Fact("Security", inputs.Mode == TrustMode.Strict ? "Strict" : "Prompt",
                inputs.TrustedRoots == 1 ? "1 trusted authority" : $"{inputs.TrustedRoots} trusted authorities",
                inputs.PolicyError is null && inputs.TrustedRoots > 0 ? StatusTone.Neutral : StatusTone.Warn),
            new FactGrid.Fact("HTML printing", inputs.HtmlAvailable ? "Available" : "Unavailable",
                "Microsoft Edge WebView2", inputs.HtmlAvailable ? StatusTone.Ok : StatusTone.Warn),
            new FactGrid.Fact("Printers", inputs.PrinterProblems.Count == 0 ? "No problems"
                    : $"{inputs.PrinterProblems.Count} need attention",
                inputs.PrinterProblems.Count == 0 ? "Label printers and logical printers" : inputs.PrinterProblems[0].Printer,
                inputs.PrinterProblems.Count == 0 ? StatusTone.Neutral : StatusTone.Warn),
        ]);
        // The stack is the page's only control; the banner text and the issue count change heights.
        Controls[0].PerformLayout();
    }

    /// <summary>
    /// Only the issue list changes here, to a single Bad issue, so the banner and the figures keep
    /// whatever the last good load put there.
    /// </summary>
    protected override void ShowLoadError(Exception ex) =>
        _issues.SetIssues([new IssueList.Issue(StatusTone.Bad, "The status couldn't be read", ex.Message)]);

    /// <summary>
    /// A key not in this table is shown as the key itself.
    /// </summary>
    private static string PageName(string key) => key switch
    {
        "printers" => "Printers",
        "security" => "Security",
        "sites" => "Sites",
        "devices" => "Devices",
        "jobs" => "Jobs",
        "logs" => "Logs",
        _ => key,
    };

    /// <summary>
    /// Opens a folder in Explorer, creating it first so a folder nothing has written to yet still
    /// opens rather than failing.
    /// </summary>
    public static void OpenFolder(string path)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // later opens.
            Directory.CreateDirectory(path);
            // With shell execution the folder opens in Explorer. Start may return no process,
            // hence the null check before Dispose.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            MessageBox.Show("Could not open " + path + ": " + ex.Message, "RalmeRex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Asks where to save the support zip, then builds it there.</summary>
    public static async Task ExportDiagnosticsAsync(IWin32Window owner, ConsoleServices services)
    {
        string file;
        // The suggested name carries the machine name and the local time to the minute, so exports
        // from several PCs or runs don't collide.
        using (var dialog = new SaveFileDialog
        {
            Title = "Export diagnostics",
            Filter = "Zip archive (*.zip)|*.zip",
            FileName = $"divergence-diagnostics-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip",
        })
        {
            // Cancelling returns quietly and writes nothing.
            if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            file = dialog.FileName;
        }

        try
        {
            await services.ExportDiagnostics(file);
            MessageBox.Show(owner, "Saved to " + file + ".\n\nIt holds settings, recent history and logs, never what was printed.",
                "Export diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(owner, ex.Message, "Could not export diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The verdict: the nixie meter on its dark plate, lit unless printing can't work at all,
    /// beside the headline in the level's colour and the one-line summary.
    /// </summary>
    private sealed class HealthBanner : Control, IHeightForWidth
    {
        /// <summary>
        /// One font is shared by every banner for the life of the process.
        /// </summary>
        private static readonly Font HeadlineFont = new(Theme.DisplayFamily, 16f, FontStyle.Bold);
        private readonly NixieMeter _meter = new();
        private string _headline = "Checking…";
        private string _summary = "";
        private StatusTone _tone;

        public HealthBanner()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            // The meter stays dark until the first report arrives, matching the "Checking…"
            // headline.
            _meter.Lit = false;
            Controls.Add(_meter);
        }

        public void Set(HealthReport report)
        {
            _headline = report.Headline;
            _summary = report.Summary;
            // Stable maps to Ok, Drifting to Warn, and any other level, Diverged included, to Bad.
            _tone = report.Level switch
            {
                HealthLevel.Stable => StatusTone.Ok,
                HealthLevel.Drifting => StatusTone.Warn,
                _ => StatusTone.Bad,
            };
            _meter.Lit = report.MeterLit;
            // The value comes from HealthReport's static MeterValue, not from this report, so only
            // Lit varies between reports.
            _meter.Value = HealthReport.MeterValue;
            Invalidate();
        }

        /// <summary>
        /// The height is fixed at 112 DIPs whatever the width, so a long summary is cut with an
        /// ellipsis rather than growing the banner.
        /// </summary>
        public int HeightForWidth(int width) => LogicalToDeviceUnits(112);

        /// <summary>The dark plate on the left, inset from the card's edge.</summary>
        private Rectangle Plate => new(LogicalToDeviceUnits(12), LogicalToDeviceUnits(12),
            LogicalToDeviceUnits(280), Height - LogicalToDeviceUnits(24));

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            var plate = Plate;
            // The meter sits 10 DIPs inside the plate. At 100% scaling and height 112, the plate
            // is 12,12,280×88, so the meter is 22,22,260×68.
            _meter.SetBounds(plate.X + LogicalToDeviceUnits(10), plate.Y + LogicalToDeviceUnits(10),
                plate.Width - LogicalToDeviceUnits(20), plate.Height - LogicalToDeviceUnits(20));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            // Clearing to the parent's colour first leaves the corners outside the rounded card
            // looking like the parent.
            g.Clear(Parent?.BackColor ?? Theme.Window);
            using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), LogicalToDeviceUnits(10)))
            {
                using (var fill = new SolidBrush(Theme.Surface)) g.FillPath(fill, path);
                using var edge = new Pen(Theme.Line);
                g.DrawPath(edge, path);
            }
            var plate = Plate;
            using (var body = Theme.RoundedRect(plate, LogicalToDeviceUnits(8)))
            using (var brush = new SolidBrush(Theme.MeterBody))
                g.FillPath(brush, body);

            // At 100% scaling the plate ends at 292, so the text starts at 312 and is Width−328
            // pixels wide, but never under 60.
            var left = plate.Right + LogicalToDeviceUnits(20);
            var width = Math.Max(60, Width - left - LogicalToDeviceUnits(16));
            var ink = _tone == StatusTone.Neutral ? Theme.Ink : Theme.ForStatus(_tone).Fore;
            // The headline gets one 34 DIP line; the summary fills from 58 DIPs down to 8 DIPs
            // above the bottom edge.
            TextRenderer.DrawText(g, _headline, HeadlineFont, new Rectangle(left, LogicalToDeviceUnits(22), width, LogicalToDeviceUnits(34)),
                ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, _summary, Theme.Body,
                new Rectangle(left, LogicalToDeviceUnits(58), width, Height - LogicalToDeviceUnits(66)), Theme.Muted,
                TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
        }
    }
}
