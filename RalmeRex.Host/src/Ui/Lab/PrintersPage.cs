/*
 * Shows the printers on this PC in a WinForms console page: a list on the left, and a details
 * column with a status header, action buttons and cards for setup, queue and logical printer
 * names. LoadAsync builds a sorted snapshot of rows off the UI thread, puts them in the list and
 * keeps the selection by printer name. A change of selection runs ShowSelectedAsync, which loads
 * driver details and the queue in the background and throws away results that arrive after the
 * selection has moved on. Every button acts on the row whose name matches _selected and then asks
 * for a refresh.
 */
using RalmeRex.Core.Printing;
using RalmeRex.Host.Ui.Controls;
using System.Globalization;

namespace RalmeRex.Host.Ui.Lab;

internal sealed class PrintersPage : ConsolePage
{
    private readonly PrinterList _list = new() { Dock = DockStyle.Fill };
    private readonly HeaderLine _header = new() { Height = 44 };
    private readonly ButtonRow _actions = new();
    private readonly StackPanel _details;
    private readonly KeyValueCard _setup = new() { Heading = "Setup", KeyWidth = 160 };
    private readonly KeyValueCard _queue = new() { Heading = "Queue", KeyWidth = 160 };
    private readonly KeyValueCard _aliases = new() { Heading = "Logical printers on this PC", KeyWidth = 160 };
    private readonly ButtonRow _aliasActions = new();
    private readonly ThemedButton _test;
    private readonly ThemedButton _calibrate;
    private readonly ThemedButton _presets;
    private readonly ThemedButton _settings;
    private readonly ThemedButton _clear;

    /// <summary>
    /// Latest snapshot from LoadRows, in display order; every action looks up its row here by
    /// printer name.
    /// </summary>
    private IReadOnlyList<PrinterRow> _rows = [];
    /// <summary>
    /// Driver details for the selected printer, or null when they could not be read; the
    /// calibration wizard and the test label size also use them.
    /// </summary>
    private PrinterDetails? _selectedDetails;
    /// <summary>
    /// The selection is kept as a name rather than an index, so it survives reloads that re-sort or
    /// add printers.
    /// </summary>
    private string? _selected;

    public PrintersPage(ConsoleServices services) : base(services)
    {
        var listHost = new Card { Dock = DockStyle.Left, Width = 330, Padding = new Padding(6, 8, 6, 8) };
        listHost.Controls.Add(_list);
        var column = new Panel { Dock = DockStyle.Left, Width = 358, Padding = new Padding(28, 4, 0, 24) };
        column.Controls.Add(listHost);
        // Fill replaces the Left dock set above, so the card takes the whole column inside the
        // column's padding.
        listHost.Dock = DockStyle.Fill;

        _details = NewStack();
        _details.Padding = new Padding(20, 4, 28, 24);
        _details.Controls.Add(_header);
        _details.Controls.Add(_actions);
        _details.Controls.Add(_setup);
        _details.Controls.Add(_queue);
        _details.Controls.Add(_aliases);
        _details.Controls.Add(_aliasActions);

        Controls.Add(_details);
        Controls.Add(column);

        _test = _actions.Add(new ThemedButton { Text = "Print test label", Kind = ButtonKind.Primary, Glyph = "\uE749" });
        _calibrate = _actions.Add(new ThemedButton { Text = "Calibrate…" });
        _presets = _actions.Add(new ThemedButton { Text = "Driver presets…" });
        _settings = _actions.Add(new ThemedButton { Text = "Settings…" });
        _clear = _actions.Add(new ThemedButton { Text = "Clear queue", Kind = ButtonKind.Danger });
        var manageAliases = _aliasActions.Add(new ThemedButton { Text = "Manage logical printers…" });

        manageAliases.Click += (_, _) => ManageAliases();
        // Errors are handled inside PrintTestLabelAsync, so nothing escapes this async event
        // handler.
        _test.Click += async (_, _) => await PrintTestLabelAsync();
        // Each dialog is modal and disposed when closed; the page refreshes whatever the dialog
        // returned.
        _calibrate.Click += (_, _) => WithSelected(row =>
        {
            using var dialog = new CalibrationWizard(Services, row.Printer.Name, row.Profile, _selectedDetails);
            dialog.ShowDialog(this);
            _ = RefreshAsync();
        });
        _presets.Click += (_, _) => WithSelected(row =>
        {
            using var dialog = new PresetsDialog(Services, row.Printer.Name);
            dialog.ShowDialog(this);
            _ = RefreshAsync();
        });
        _settings.Click += (_, _) => WithSelected(row =>
        {
            using var dialog = new PrinterSettingsDialog(Services, row.Printer.Name);
            // Settings refresh only on OK, unlike calibration and presets.
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _ = RefreshAsync();
        });
        _clear.Click += async (_, _) => await ClearQueueAsync();
        _list.SelectedIndexChanged += async (_, _) =>
        {
            // Reads a null name when nothing is selected, which makes ShowSelectedAsync clear the
            // details.
            _selected = (_list.SelectedItem as PrinterRow)?.Printer.Name;
            await ShowSelectedAsync(reloadDetails: true);
        };
    }

    public override string Key => "printers";
    public override string Title => "Printers";
    public override string Glyph => "\uE749";
    public override string Subtitle => "Status, setup and calibration for the printers on this PC.";
    public override TimeSpan? RefreshEvery => TimeSpan.FromSeconds(5);

    protected override async Task LoadAsync()
    {
        // Backend calls run on the thread pool so the UI stays responsive; the page may close
        // during the await, hence the IsDisposed check.
        var rows = await Task.Run(LoadRows);
        if (IsDisposed)
            return;
        _rows = rows;
        // SetRows selects the previous printer again if it is still in the list.
        _list.SetRows(rows, _selected);
        // With no selection, picks the first label printer, or index 0 when FindIndex finds none
        // and returns -1. Setting SelectedIndex raises SelectedIndexChanged, which loads the full
        // details.
        if (_selected is null && rows.Count > 0)
            _list.SelectedIndex = Math.Max(0, rows.ToList().FindIndex(r => r.Profile.IsLabel));
        else
            await ShowSelectedAsync(reloadDetails: false);
        // The else branch updates the header and queue but fetches details again only if the
        // cached ones belong to another printer.
        _aliases.SetRows(AliasRows());
    }

    private List<PrinterRow> LoadRows()
    {
        // A map from logical name (key) to printer name (value).
        var aliases = Services.PrinterSettings.Aliases();
        var rows = new List<PrinterRow>();
        foreach (var printer in Services.Backend.ListPrinters())
        {
            PrinterStatusInfo? status = null;
            string? statusError = null;
            // A failed status read keeps the printer in the list; its message is shown later as a
            // red Status row.
            try { status = Services.Backend.GetStatus(printer.Name); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { statusError = ex.Message; }
            // Logical names match their printer case-insensitively and are listed alphabetically.
            var names = aliases.Where(a => a.Value.Equals(printer.Name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Key).Order().ToList();
            rows.Add(new PrinterRow(printer, Services.Printing.ProfileFor(printer), status,
                Services.PrinterSettings.Get(printer.Name), names, statusError));
        }
        // Order is: label printers first, then printers with logical names, then non-virtual
        // before virtual, then by name. For example, a thermal printer without a logical name
        // comes before an office printer that has one.
        return rows.OrderByDescending(r => r.Profile.IsLabel).ThenByDescending(r => r.Aliases.Count > 0)
            .ThenBy(r => r.Profile.Kind == PrinterKind.Virtual).ThenBy(r => r.Printer.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private async Task ShowSelectedAsync(bool reloadDetails = true)
    {
        var row = _rows.FirstOrDefault(r => r.Printer.Name == _selected);
        // Buttons follow whether the selection still exists; Clear is narrowed further below.
        foreach (var button in new[] { _test, _calibrate, _presets, _settings, _clear })
            button.Enabled = row is not null;

        if (row is null)
        {
            // The empty state string means the header draws no status chip.
            _header.Set("No printer selected", "", StatusTone.Neutral);
            _setup.SetRows([]);
            _queue.SetRows([]);
            return;
        }

        var (state, tone) = row.State;
        _header.Set(row.Printer.Name, state, tone);
        // Clear needs at least one queued job; with no status the comparison is false and the
        // button stays off.
        _clear.Enabled = row.Status?.JobsQueued > 0;

        if (reloadDetails || _selectedDetails?.Name != row.Printer.Name)
        {
            var name = row.Printer.Name;
            // Failures become null, so the Setup card just leaves out the paper and driver rows.
            _selectedDetails = await Task.Run(() =>
            {
                try { return Services.Backend.GetDetails(name); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
            });
            // The selection may change during the await; a stale result must not replace the newer
            // printer's view.
            if (IsDisposed || _selected != name)
                return;
        }

        _setup.SetRows(SetupRows(row, _selectedDetails));
        var queue = await Task.Run(() => QueueRows(row.Printer.Name));
        // As above, an older queue load never paints over a newer selection.
        if (IsDisposed || _selected != row.Printer.Name)
            return;
        _queue.SetRows(queue);
    }

    private static List<KeyValueCard.Row> SetupRows(PrinterRow row, PrinterDetails? details)
    {
        var profile = row.Profile;
        // Missing settings are read as a new PrinterSettings, so the override notes below stay
        // blank.
        var settings = row.Settings ?? new PrinterSettings();
        var culture = CultureInfo.CurrentCulture;
        // Type, raw language and resolution rows are always shown. Resolution uses the profile DPI
        // first, then the largest first value in the driver's resolutions.
        var rows = new List<KeyValueCard.Row>
        {
            new("Type", profile.Kind switch
            {
                PrinterKind.ThermalLabel => "Thermal label printer",
                PrinterKind.ColorLabel => "Colour label printer",
                PrinterKind.Receipt => "Receipt printer",
                PrinterKind.Office => "Office printer",
                PrinterKind.Virtual => "Virtual printer (PDF, XPS, fax)",
                _ => "Unknown",
            }, note: string.IsNullOrEmpty(profile.Notes) ? null : profile.Notes),
            new("Raw language", profile.RawLanguage != Core.Languages.PrinterLanguage.Unknown
                ? profile.RawLanguage.ToString().ToUpperInvariant()
                : "None known: print documents through the driver",
                note: settings.Language is null ? null : "Set in this PC's printer settings"),
            new("Resolution", profile.Dpi is { } dpi ? $"{dpi} dpi"
                : details?.Resolutions.Count > 0 ? $"{details.Resolutions.Max(r => r[0])} dpi (driver)"
                : "Unknown",
                note: settings.Dpi is null ? null : "Set in this PC's printer settings"),
        };
        // Width in mm is dots / dpi × 25.4. For example, 832 dots at 203 dpi gives 104.1 mm.
        if (profile.PrintheadDots is { } dots && profile.Dpi is { } pdpi)
            rows.Add(new KeyValueCard.Row("Printhead", $"{dots / (double)pdpi * 25.4:0.#} mm ({dots} dots)", note: "Narrower labels are centred on it"));
        // When only one offset is set, Signed shows the other as 0.
        rows.Add(new KeyValueCard.Row("Position",
            settings.OffsetXmm is null && settings.OffsetYmm is null ? "No correction"
                : $"{Signed(settings.OffsetXmm)} mm across, {Signed(settings.OffsetYmm)} mm down",
            note: "From calibration (Calibrate…)"));
        rows.Add(new KeyValueCard.Row("Default preset", settings.DefaultPreset ?? "None (driver defaults)"));
        rows.Add(new KeyValueCard.Row("Logical names", row.Aliases.Count == 0 ? "None" : string.Join(", ", row.Aliases)));
        // Paper and driver rows need details, so they are missing when GetDetails failed.
        if (details is not null)
        {
            rows.Add(new KeyValueCard.Row("Default paper", details.DefaultPaper is { } paper
                ? $"{paper.Name} ({paper.WidthIn.ToString("0.##", culture)} × {paper.HeightIn.ToString("0.##", culture)} in)"
                : "Unknown"));
            rows.Add(new KeyValueCard.Row("Driver", details.Driver + (details.IsXpsDriver ? " (v4/XPS)" : ""), note: "Port " + details.Port));
        }
        if (row.StatusError is not null)
            rows.Add(new KeyValueCard.Row("Status", row.StatusError, StatusTone.Bad));
        return rows;
    }

    /// <summary>
    /// Runs on the thread pool. Errors become one red row rather than an exception, and at most 12
    /// jobs are listed.
    /// </summary>
    private List<KeyValueCard.Row> QueueRows(string printer)
    {
        try
        {
            var jobs = Services.Backend.GetJobs(printer);
            if (jobs.Count == 0)
                return [new("Jobs", "Nothing waiting")];
            // A job with no page total yet reads "spooling"; otherwise, for example, "Invoice ·
            // 1/3 pages", followed by any flags.
            return jobs.Take(12).Select(j => new KeyValueCard.Row(
                $"Job {j.JobId}", j.Document + " · " + (j.TotalPages > 0 ? $"{j.PagesPrinted}/{j.TotalPages} pages" : "spooling")
                + (j.Flags.Count > 0 ? " · " + string.Join(", ", j.Flags) : ""), j.Failed ? StatusTone.Bad : StatusTone.Neutral)).ToList();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [new("Jobs", ex.Message, StatusTone.Bad)];
        }
    }

    private List<KeyValueCard.Row> AliasRows()
    {
        // Aliases from the user file, used only to label where each merged alias is set.
        var user = Services.PrinterSettings.Read(Services.PrinterSettings.UserFile).Aliases;
        var all = Services.PrinterSettings.Aliases();
        if (all.Count == 0)
            return [new("None yet", "Web pages can print to a logical name such as \"label\" and each PC maps it to its own printer.")];
        // An alias counts as per-account only if it is in the user file and user scope is allowed;
        // otherwise it is labelled as PC-wide.
        return all.OrderBy(a => a.Key).Select(a => new KeyValueCard.Row(a.Key, a.Value,
            note: user.ContainsKey(a.Key) && SettingsWriter.UserScopeAllowed(Services) ? "Set for this Windows account" : "Set for everyone on this PC")).ToList();
    }

    /// <summary>
    /// The three-part format gives 1.234 → "+1.23", -0.5 → "-0.5", and 0 or null → "0".
    /// </summary>
    private static string Signed(double? mm) => (mm ?? 0).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Does nothing if the selected printer has vanished from the latest snapshot.
    /// </summary>
    private void WithSelected(Action<PrinterRow> action)
    {
        var row = _rows.FirstOrDefault(r => r.Printer.Name == _selected);
        if (row is not null)
            action(row);
    }

    private async Task PrintTestLabelAsync()
    {
        var row = _rows.FirstOrDefault(r => r.Printer.Name == _selected);
        if (row is null)
            return;
        var (width, height) = TestSize(row, _selectedDetails);
        if (MessageBox.Show(this, $"Print a {width:0.##} × {height:0.##} in test label on {row.Printer.Name}?",
                "Print test label", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return;
        // Disabled during the send so a second click cannot queue another label; finally turns it
        // back on and refreshes even after a failure.
        _test.Enabled = false;
        try
        {
            var outcome = await Services.Calibration.PrintTestLabelAsync(row.Printer.Name, width, height, CancellationToken.None);
            // Warnings follow the job ids after a blank line.
            var warnings = outcome.Warnings.Count > 0 ? "\n\n" + string.Join("\n", outcome.Warnings) : "";
            MessageBox.Show(this, $"Sent to {outcome.Printer} (job {string.Join(", ", outcome.JobIds)}).{warnings}",
                "Print test label", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Test label not printed", ex);
        }
        finally
        {
            _test.Enabled = true;
            _ = RefreshAsync();
        }
    }

    /// <summary>What the test print asks for: the loaded paper on label and receipt printers, letter size otherwise.</summary>
    internal static (double Width, double Height) TestSize(PrinterRow row, PrinterDetails? details)
    {
        // Receipt printers are treated like label printers and get their loaded paper size.
        var isLabel = row.Profile.IsLabel || row.Profile.Kind == PrinterKind.Receipt;
        if (!isLabel)
            return (8.5, 11);
        var paper = details?.DefaultPaper;
        // Paper of 0.5 in or less on either side, or no details, falls back to 4 × 6 in. For
        // example, a 2.25 × 1.25 in roll prints at that size.
        return paper is { WidthIn: > 0.5, HeightIn: > 0.5 }
            ? (Math.Round(paper.WidthIn, 2), Math.Round(paper.HeightIn, 2))
            : (4, 6);
    }

    private async Task ClearQueueAsync()
    {
        var row = _rows.FirstOrDefault(r => r.Printer.Name == _selected);
        if (row is null)
            return;
        if (MessageBox.Show(this, "Cancel every waiting job on " + row.Printer.Name + "?", "Clear queue",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        try
        {
            // ClearQueue runs off the UI thread and returns the number of jobs it cancelled; the
            // message uses the singular for exactly one.
            var removed = await Task.Run(() => Services.Backend.ClearQueue(row.Printer.Name));
            MessageBox.Show(this, removed == 1 ? "Cancelled 1 job." : $"Cancelled {removed} jobs.",
                "Clear queue", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError("Could not clear the queue", ex);
        }
        // Refreshes after a failure too, so the queue card shows what is left.
        await RefreshAsync();
    }

    private void ManageAliases()
    {
        // The dialog gets every listed printer name and the current selection.
        using var dialog = new AliasesDialog(Services, _rows.Select(r => r.Printer.Name).ToList(), _selected);
        dialog.ShowDialog(this);
        _ = RefreshAsync();
    }

    internal sealed record PrinterRow(PrinterSummary Printer, PrinterProfile Profile, PrinterStatusInfo? Status,
        PrinterSettings? Settings, IReadOnlyList<string> Aliases, string? StatusError)
    {
        /// <summary>
        /// A row without status reads "Unknown" in a neutral tone; otherwise PrinterStatusText
        /// supplies the text and tone.
        /// </summary>
        public (string Text, StatusTone Tone) State => Status is null
            ? ("Unknown", StatusTone.Neutral)
            : PrinterStatusText.Describe(Status);
    }

    /// <summary>
    /// Custom-painted header: the printer name, followed by a pill-shaped status chip.
    /// </summary>
    private sealed class HeaderLine : Control
    {
        private string _name = "";
        private string _state = "";
        private StatusTone _tone;

        public HeaderLine() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        public void Set(string name, string state, StatusTone tone)
        {
            (_name, _state, _tone) = (name, state, tone);
            // Invalidate is required to repaint, because the values are only drawn in OnPaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Theme.HighQuality(g);
            g.Clear(Parent?.BackColor ?? Theme.Window);
            using var font = new Font(Theme.DisplayFamily, 14f);
            var size = TextRenderer.MeasureText(g, _name, font);
            // The name is capped to leave 160 logical units for the chip; longer names end in an
            // ellipsis.
            var nameWidth = Math.Min(size.Width, Width - LogicalToDeviceUnits(160));
            TextRenderer.DrawText(g, _name, font, new Rectangle(0, 0, nameWidth, Height), Theme.Ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (_state.Length == 0)
                return;
            var textSize = TextRenderer.MeasureText(g, _state, Theme.Small);
            // The chip starts 12 units after the name, adds 18 units of width and 8 of height
            // around the text, and is centred vertically.
            var chip = new RectangleF(nameWidth + LogicalToDeviceUnits(12), (Height - textSize.Height - LogicalToDeviceUnits(8)) / 2f,
                textSize.Width + LogicalToDeviceUnits(18), textSize.Height + LogicalToDeviceUnits(8));
            var colors = Theme.ForStatus(_tone);
            // A radius of half the height gives round ends.
            using (var path = Theme.RoundedRect(chip, chip.Height / 2))
            using (var brush = new SolidBrush(colors.Soft))
                g.FillPath(brush, path);
            TextRenderer.DrawText(g, _state, Theme.Small, Rectangle.Round(chip), colors.Fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>
    /// Owner-drawn list: each item is a two-line card with a status dot.
    /// </summary>
    private sealed class PrinterList : ListBox
    {
        public PrinterList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
            ItemHeight = 58;
            Font = Theme.Body;
            BackColor = Theme.Surface;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // ItemHeight is set again once the handle exists, scaling the 58 logical units to the
            // control's DPI.
            ItemHeight = LogicalToDeviceUnits(58);
        }

        /// <summary>
        /// BeginUpdate and EndUpdate stop the list repainting for each added item. The selection is
        /// restored by name; if the name is not found, nothing is selected.
        /// </summary>
        public void SetRows(IReadOnlyList<PrinterRow> rows, string? selected)
        {
            BeginUpdate();
            Items.Clear();
            foreach (var row in rows)
                Items.Add(row);
            var index = rows.ToList().FindIndex(r => r.Printer.Name == selected);
            if (index >= 0)
                SelectedIndex = index;
            EndUpdate();
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Index -1 is passed when the list is empty.
            if (e.Index < 0 || Items[e.Index] is not PrinterRow row)
                return;
            var g = e.Graphics;
            Theme.HighQuality(g);
            var selected = (e.State & DrawItemState.Selected) != 0;
            using (var back = new SolidBrush(Theme.Surface))
                g.FillRectangle(back, e.Bounds);
            var bounds = Rectangle.Inflate(e.Bounds, -LogicalToDeviceUnits(2), -LogicalToDeviceUnits(2));
            if (selected)
                using (var shape = Theme.RoundedRect(bounds, LogicalToDeviceUnits(6)))
                using (var fill = new SolidBrush(Theme.AccentSoft))
                    g.FillPath(fill, shape);

            var (state, tone) = row.State;
            var dot = LogicalToDeviceUnits(9);
            // A neutral tone uses the muted colour; other tones use their status colour.
            using (var brush = new SolidBrush(tone == StatusTone.Neutral ? Theme.Muted : Theme.ForStatus(tone).Fore))
                g.FillEllipse(brush, bounds.Left + LogicalToDeviceUnits(10), bounds.Top + LogicalToDeviceUnits(12), dot, dot);

            var x = bounds.Left + LogicalToDeviceUnits(28);
            var width = bounds.Right - x - LogicalToDeviceUnits(8);
            var title = row.Printer.Name + (row.Printer.IsDefault ? "  ·  default" : "");
            TextRenderer.DrawText(g, title, Theme.Strong, new Rectangle(x, bounds.Top + LogicalToDeviceUnits(4), width, LogicalToDeviceUnits(22)),
                Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            var kind = row.Profile.Kind switch
            {
                PrinterKind.ThermalLabel => "Thermal label",
                PrinterKind.ColorLabel => "Colour label",
                PrinterKind.Receipt => "Receipt",
                PrinterKind.Virtual => "Virtual",
                PrinterKind.Office => "Office",
                _ => "Printer",
            };
            // The second line joins the state, the kind, the raw language when one is known and
            // the logical names.
            var line = new List<string> { state, kind };
            if (row.Profile.RawLanguage != Core.Languages.PrinterLanguage.Unknown)
                line.Add(row.Profile.RawLanguage.ToString().ToUpperInvariant());
            if (row.Aliases.Count > 0)
                line.Add("as " + string.Join(", ", row.Aliases));
            TextRenderer.DrawText(g, string.Join("  ·  ", line), Theme.Small,
                new Rectangle(x, bounds.Top + LogicalToDeviceUnits(27), width, LogicalToDeviceUnits(20)), Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
