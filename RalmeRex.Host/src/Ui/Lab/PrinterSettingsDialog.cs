/*
 * Edits one printer's stored overrides (offsets, resolution, raw language, head width and default
 * preset) and saves them to the chosen scope. The constructor loads the saved settings, or
 * defaults, and guesses a profile from the resolved printer's name, driver and port to label the
 * "Automatic" choices. It then maps each saved value onto its control. Edited maps the controls
 * back, turning zero, "Automatic" and "None" into null. SaveAsync passes Edited to
 * SettingsWriter.UpdatePrinterAsync and ResetAsync passes a function returning null; the dialog
 * closes with OK only when that call returns true.
 */
using System.Windows.Forms;
using RalmeRex.Core.Languages;
using RalmeRex.Core.Printing;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>Per-printer placement, language and head settings, scoped by who may change them.</summary>
internal sealed class PrinterSettingsDialog : ThemedDialog
{
    /// <summary>
    /// The order matters: the _language items follow index 0 in this order, and Edited reads
    /// Languages[SelectedIndex - 1].
    /// </summary>
    private static readonly string[] Languages = ["ZPL", "EPL", "TSPL", "ESCPOS", "CPCL"];
    /// <summary>
    /// Same index scheme as Languages: the _dpi item at index i + 1 is Resolutions[i].
    /// </summary>
    private static readonly int[] Resolutions = [152, 180, 203, 300, 600];

    private readonly ConsoleServices _services;
    private readonly string _printer;
    private readonly ComboBox _scope;
    /// <summary>
    /// Both come from Mm(): ±20 mm in 0.25 mm steps with two decimals.
    /// </summary>
    private readonly NumericUpDown _x = Mm(), _y = Mm();
    private readonly ComboBox _dpi = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    /// <summary>
    /// Range 0–400 mm in 0.5 mm steps; 0 means automatic.
    /// </summary>
    private readonly NumericUpDown _head = new() { Minimum = 0, Maximum = 400, DecimalPlaces = 1, Increment = 0.5M, Width = 120 };
    private readonly ComboBox _preset = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };

    public PrinterSettingsDialog(ConsoleServices services, string printer)
        : base($"Settings for {printer}", "Most printers need none of these. Use them when the driver name doesn't reveal the printer's language or resolution, or to fine-tune position by hand.", 520)
    {
        _services = services; _printer = printer;
        // With nothing saved, an empty record starts every control at zero or Automatic.
        var current = services.PrinterSettings.Get(printer) ?? new PrinterSettings();
        var summary = services.Printing.ResolvePrinter(printer);
        var profile = PrinterProfiles.Guess(summary.Name, summary.Driver, summary.Port);

        // A saved offset outside the ±20 mm range would make the Value setter throw, so it is
        // shown at the nearer end of the range.
        _x.Value = Math.Clamp((decimal)(current.OffsetXmm ?? 0), _x.Minimum, _x.Maximum);
        _y.Value = Math.Clamp((decimal)(current.OffsetYmm ?? 0), _y.Minimum, _y.Maximum);
        AddField("Move across (mm)", _x, "Positive moves the print right.");
        AddField("Move down (mm)", _y, "Positive moves the print down. Calibrate… measures both for you.");

        // Shows the guessed resolution, e.g. "Automatic (203 dpi)" when profile.Dpi is 203.
        _dpi.Items.Add("Automatic" + (profile.Dpi is { } d ? $" ({d} dpi)" : ""));
        foreach (var dpi in Resolutions) _dpi.Items.Add($"{dpi} dpi");
        // A saved 300 is index 3 in Resolutions, so item 4 is selected; a value not in the list
        // falls back to Automatic.
        _dpi.SelectedIndex = current.Dpi is { } p && Array.IndexOf(Resolutions, p) is var i and >= 0 ? i + 1 : 0;
        AddField("Resolution", _dpi);

        _language.Items.Add("Automatic" + (profile.RawLanguage != PrinterLanguage.Unknown ? $" ({profile.RawLanguage.ToString().ToUpperInvariant()})" : ""));
        foreach (var name in Languages) _language.Items.Add(name);
        // The saved text is normalised through PrinterLanguages.Parse and then matched
        // case-insensitively; no match selects Automatic.
        _language.SelectedIndex = current.Language is { } lang && Array.FindIndex(Languages, x =>
            x.Equals(PrinterLanguages.Parse(lang).ToString(), StringComparison.OrdinalIgnoreCase)) is var j and >= 0 ? j + 1 : 0;
        AddField("Raw language", _language, "Only for printing raw commands or converted graphics.");

        _head.Value = (decimal)(current.HeadWidthMm ?? 0);
        AddField("Printhead width (mm)", _head, "0 = automatic. Labels narrower than the head are centred on it.");

        _preset.Items.Add("None (driver defaults)");
        foreach (var name in services.Presets.List(printer)) _preset.Items.Add(name);
        // A saved default that no longer exists among the listed presets falls back to None.
        _preset.SelectedItem = current.DefaultPreset is { } dp && _preset.Items.Contains(dp) ? dp : _preset.Items[0];
        AddField("Default preset", _preset, "Used for documents when the page doesn't name a preset.");

        // The hint is shown only when user scope is not allowed.
        _scope = AddField("Save for", SettingsWriter.ScopePicker(services),
            SettingsWriter.UserScopeAllowed(services) ? null : "Printer settings on this PC are managed by IT; saving needs an administrator.");

        AddButton("Save", ButtonKind.Primary).Click += async (_, _) => await SaveAsync();
        AddButton("Cancel", ButtonKind.Secondary, DialogResult.Cancel);
        AddButton("Reset", ButtonKind.Ghost, leftAligned: true).Click += async (_, _) => await ResetAsync();
    }

    private static NumericUpDown Mm() => new() { Minimum = -20, Maximum = 20, DecimalPlaces = 2, Increment = 0.25M, Width = 120 };

    /// <summary>
    /// Returns a copy of the record passed in. Example: _x at 0 gives null; _dpi index 2 gives
    /// Resolutions[1], i.e. 180.
    /// </summary>
    private PrinterSettings Edited(PrinterSettings s) => s with
    {
        OffsetXmm = _x.Value == 0 ? null : (double)_x.Value,
        OffsetYmm = _y.Value == 0 ? null : (double)_y.Value,
        Dpi = _dpi.SelectedIndex <= 0 ? null : Resolutions[_dpi.SelectedIndex - 1],
        Language = _language.SelectedIndex <= 0 ? null : Languages[_language.SelectedIndex - 1],
        HeadWidthMm = _head.Value == 0 ? null : (double)_head.Value,
        DefaultPreset = _preset.SelectedIndex <= 0 ? null : (string)_preset.SelectedItem!
    };

    private async Task SaveAsync()
    {
        try
        {
            // The scope comes from the picker at save time, not at construction.
            if (await SettingsWriter.UpdatePrinterAsync(this, _services,
                    SettingsWriter.ScopeFrom(_scope, _services), _printer, Edited))
                DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn(ex.Message, "Settings not saved");
        }
    }

    private async Task ResetAsync()
    {
        if (MessageBox.Show(this, $"Remove every setting for {_printer} saved for the selected scope?",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        try
        {
            // The update function ignores the current record and yields null, where Save yields an
            // edited copy.
            if (await SettingsWriter.UpdatePrinterAsync(this, _services,
                    SettingsWriter.ScopeFrom(_scope, _services), _printer, _ => null))
                DialogResult = DialogResult.OK;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Warn(ex.Message, "Settings not reset");
        }
    }
}
