/*
 * Shows this machine's recent print jobs in a searchable grid and exports the rows that pass the
 * filter to CSV. LoadAsync takes a snapshot of up to 200 jobs from the history service. Fill
 * rebuilds the grid from that snapshot through Filtered, and ExportCsv uses the same filter, so
 * the file holds exactly the jobs the grid lists. A new job in the history triggers a full reload,
 * and Dispose removes that subscription. Result turns a job's status or error code into a label
 * and colour tone, and With lets a button be configured and wired inside a Controls.Add call.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using RalmeRex.Core.Printing;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>The recent print history of this machine: when what was printed, on which printer, from where, as which user, by which route, and how it went. Only details about each job are kept, never what it contained.</summary>
internal sealed class JobsPage : ConsolePage
{
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly TextBox _filter = new()
        { Width = 320, PlaceholderText = "Filter by printer, page, person or result" };
    private readonly Label _count = new()
        { AutoSize = true, Tag = ThemeRole.Muted, Margin = new Padding(12, 9, 0, 0) };
    /// <summary>
    /// Starts empty so Fill reports "0 recent jobs" before the first load; LoadAsync replaces the
    /// whole list rather than editing it.
    /// </summary>
    private IReadOnlyList<JobRecord> _jobs = [];
    /// <summary>
    /// Kept in a field so Dispose can remove the same delegate instance; a new lambda there would
    /// not match and the subscription would stay.
    /// </summary>
    private readonly Action<JobRecord> _added;

    public JobsPage(ConsoleServices services) : base(services)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 48, Padding = new Padding(28, 4, 28, 0), WrapContents = false,
        };
        _filter.Margin = new Padding(0, 5, 12, 0);
        bar.Controls.Add(_filter);
        bar.Controls.Add(new ThemedButton { Text = "Export CSV…" }.With(b => b.Click += (_, _) => ExportCsv()));
        bar.Controls.Add(new ThemedButton { Text = "Open history folder", Kind = ButtonKind.Ghost }
            .With(b => b.Click += (_, _) => StatusPage.OpenFolder(Services.Paths.UserDir)));
        bar.Controls.Add(_count);

        var card = new Card { Dock = DockStyle.Fill, Padding = new Padding(6, 8, 6, 8) };
        card.Controls.Add(_grid);
        var holder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 8, 28, 24) };
        holder.Controls.Add(card);
        // The fill panel is added before the top bar so the bar docks first and takes its strip,
        // and the panel fills what is left.
        Controls.Add(holder);
        Controls.Add(bar);

        Theme.StyleGrid(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Fill weights are relative: they total 114, so Time gets about 15/114 ≈ 13% of the width,
        // but never less than 110 pixels.
        foreach (var (name, header, weight, min) in new[]
        {
            ("time", "Time", 15, 110), ("printer", "Printer", 19, 120), ("page", "Page", 19, 110),
            ("user", "Signed in as", 11, 80), ("kind", "Sent as", 10, 70), ("pages", "Pages", 6, 50),
            ("result", "Result", 12, 80), ("details", "Details", 22, 100),
        })
        {
            // Add returns the new column's index, which is then used to fetch the column.
            var column = _grid.Columns[_grid.Columns.Add(name, header)]!;
            column.FillWeight = weight;
            column.MinimumWidth = min;
        }

        _filter.TextChanged += (_, _) => Fill();
        // Each new job reloads the whole list, so the 200-job cap and the current filter still
        // apply, rather than a row being appended.
        _added = job => OnUi(() => _ = RefreshAsync());
        Services.History.Added += _added;
    }

    public override string Key => "jobs";
    public override string Title => "Jobs";
    public override string Glyph => "\uE81C";     // History
    public override string Subtitle =>
        "What was printed, where and how it went. Only details about each job are kept, never its content.";

    protected override Task LoadAsync()
    {
        _jobs = Services.History.Recent(200);
        Fill();
        return Task.CompletedTask;
    }

    private IEnumerable<JobRecord> Filtered()
    {
        var q = _filter.Text.Trim();
        // A blank filter returns every job. Otherwise a job matches if any of nine fields contains
        // the text, ignoring case, and null fields never match: "offline" matches status
        // "printer_offline".
        return q.Length == 0 ? _jobs
            : _jobs.Where(j => new[] { j.Printer, j.Alias, j.Origin, j.Site, j.User, j.Status, j.ErrorCode, j.Error, j.Mode }
                .Any(s => s?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true));
    }

    private void Fill()
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        var shown = 0;
        foreach (var j in Filtered())
        {
            var (result, tone) = Result(j);
            // With alias "Labels" and an empty printer name this gives "Labels (no printer)"; with
            // no alias it is just the printer name.
            var printer = j.Alias is { } alias
                ? (j.Printer.Length > 0 ? alias + " → " + j.Printer : alias + " (no printer)")
                : j.Printer;
            var i = _grid.Rows.Add(When(j.At), printer, j.Origin, j.User ?? "—", Kind(j), j.Pages,
                result, j.Error ?? (j.WarningCount > 0 ? $"{j.WarningCount} warning(s)" : j.JobIds.Count > 0 ? "Job " + string.Join(", ", j.JobIds) : ""));
            _grid.Rows[i].Cells["result"].Style.ForeColor = Theme.ForStatus(tone).Fore;
            shown++;
        }
        _grid.ResumeLayout();
        // With 200 jobs and 12 matching it reads "12 of 200"; with one job and no filter it reads
        // "1 recent job".
        _count.Text = shown == _jobs.Count ? $"{_jobs.Count} recent job{(_jobs.Count == 1 ? "" : "s")}" : $"{shown} of {_jobs.Count}";
    }

    /// <summary>
    /// Any error code wins over the status and is shown as Bad. A status not named here keeps its
    /// own text, humanized, with a Neutral tone.
    /// </summary>
    internal static (string Label, StatusTone Tone) Result(JobRecord j) => j.ErrorCode switch
    {
        null when j.Status == "printed" => ("Printed", StatusTone.Ok),
        null when j.Status is "spooled" or "sent" => ("Sent", StatusTone.Ok),
        null when j.Status == "written" => ("Written to file", StatusTone.Ok),
        null when j.Status == "queued" => ("Waiting", StatusTone.Warn),
        null when j.Status is "paper_out" or "printer_offline" or "printer_error" => (Humanize(j.Status), StatusTone.Warn),
        not null => (Humanize(j.ErrorCode), StatusTone.Bad),
        _ => (Humanize(j.Status), StatusTone.Neutral),
    };

    private static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        // Jobs from today show only the local time; older ones add the month and day before it.
        return local.Date == DateTime.Today ? time : local.ToString("MMM d", CultureInfo.CurrentCulture) + ", " + time;
    }

    /// <summary>
    /// An unrecognised mode is shown exactly as stored.
    /// </summary>
    private static string Kind(JobRecord j) => j.Mode switch
    {
        "pixel" => "Document",
        "raw" => j.Language is { } language ? "Raw " + language : "Raw",
        "raw-file" => "Raw, to file",
        "raw-tcp" => "Raw, network",
        _ => j.Mode,
    };

    private static string Humanize(string code)
    {
        var spaced = code.Replace('_', ' ');
        // "paper_out" becomes "Paper out": underscores become spaces and the first letter is made
        // upper case.
        return char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }

    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Export print history",
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"divergence-jobs-{Environment.MachineName}-{DateTime.Now:yyyyMMdd}.csv",
        };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The header order must match the field array below. It exports all fourteen fields,
        // including ones the grid does not show.
        var csv = new StringBuilder("time,origin,site,user,printer,alias,mode,language,pages,bytes,duration_ms,status,error_code,error\r\n");
        foreach (var j in Filtered())
            csv.AppendJoin(',', new[]
            {
                j.At.ToString("O", CultureInfo.InvariantCulture), j.Origin, j.Site, j.User, j.Printer,
                j.Alias, j.Mode, j.Language, j.Pages.ToString(CultureInfo.InvariantCulture),
                j.Bytes.ToString(CultureInfo.InvariantCulture), j.DurationMs.ToString(CultureInfo.InvariantCulture),
                j.Status, j.ErrorCode, j.Error,
            }.Select(Csv)).Append("\r\n");
        try
        {
            // The UTF-8 byte-order mark helps spreadsheet programs detect the encoding of
            // non-ASCII names. Only I/O and access errors are caught and shown; any other
            // exception propagates.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Could not export", ex);
        }
    }

    /// <summary>One CSV field: quoted when it must be, and never able to execute as a formula in a spreadsheet.</summary>
    internal static string Csv(string? value)
    {
        // Null and empty values both become an empty field.
        if (string.IsNullOrEmpty(value)) return "";
        // "-5" becomes "'-5", so a spreadsheet treats it as text.
        if (value[0] is '=' or '+' or '-' or '@') value = "'" + value;
        // The value a"b,c becomes "a""b,c": inner quotes are doubled and the whole field is
        // wrapped in quotes.
        return value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    protected override void Dispose(bool disposing)
    {
        // Detaches from the history service so later jobs no longer call back into a disposed
        // page.
        if (disposing) Services.History.Added -= _added;
        base.Dispose(disposing);
    }
}

internal static class ControlExtensions
{
    /// <summary>
    /// Runs configure on the control and returns that same control, so it can be set up inside an
    /// expression.
    /// </summary>
    public static T With<T>(this T control, Action<T> configure) where T : Control { configure(control); return control; }
}
