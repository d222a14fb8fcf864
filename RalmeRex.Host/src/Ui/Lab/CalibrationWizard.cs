/*
 * A three-step dialog that rebuilds its controls for each step. Prepare picks the label size and
 * print path and prints a ruler label. Read takes four edge readings and previews the offset they
 * imply. Done shows the saved position. Steps switch by clearing and re-adding controls, and
 * _size, _raw and _readings are fields so they survive moving between steps. Offsets come from the
 * calibration service's Preview, and saving goes through SettingsWriter, which changes only the
 * printer's X and Y offsets.
 */
using System.Windows.Forms;
using RalmeRex.Core.Printing;
using RalmeRex.Host.Server;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
/// Prints a ruler label and turns the four readings into an offset correction. Re-entrant: Back
/// keeps what was read, and the result screen offers to print again.
/// </summary>
internal sealed class CalibrationWizard : ThemedDialog
{
    /// <summary>
    /// Menu text plus width and height in inches, as passed to rendering and printing.
    /// </summary>
    sealed record LabelSize(string Text, double Width, double Height);

    readonly ConsoleServices _services;
    readonly string _printer;
    /// <summary>
    /// True when the profile's raw language has a graphics encoder; it only controls whether the
    /// raw path can be chosen.
    /// </summary>
    readonly bool _rawPossible;
    readonly List<LabelSize> _sizes = [];
    /// <summary>
    /// Always one of the _sizes entries, so IndexOf in Prepare finds it.
    /// </summary>
    LabelSize _size;
    /// <summary>
    /// Chosen print path; false means the Windows driver.
    /// </summary>
    bool _raw;

    /// <summary>
    /// All zeros means every outermost block printed complete.
    /// </summary>
    CalibrationReadings _readings = new(0, 0, 0, 0);
    Image? _preview;

    public CalibrationWizard(ConsoleServices services, string printer, PrinterProfile profile,
        PrinterDetails? details)
        : base($"Calibrate {printer}", width: 560)
    {
        _services = services; _printer = printer;
        _rawPossible = Core.Languages.GraphicsEncoders.Supports(profile.RawLanguage);

        // The loaded paper is offered first only when both sides exceed half an inch; its sides
        // are rounded to two decimals.
        if (details?.DefaultPaper is { WidthIn: > 0.5, HeightIn: > 0.5 } paper)
            _sizes.Add(new LabelSize($"Loaded labels: {paper.WidthIn:0.##} × {paper.HeightIn:0.##} in "
                                     + $"({paper.Name})", Math.Round(paper.WidthIn, 2),
                                     Math.Round(paper.HeightIn, 2)));
        _sizes.AddRange([new("4 × 6 in (shipping)", 4, 6),
                         new("4 × 2 in (bin and location)", 4, 2),
                         new("2.25 × 1.25 in", 2.25, 1.25),
                         new("2 × 1 in", 2, 1),
                         new("Letter, 8.5 × 11 in", 8.5, 11)]);
        // A count of 6 means loaded paper was added. A label profile or known paper starts on the
        // first entry; otherwise, for example a non-label printer with no paper details, it starts
        // on Letter.
        _size = profile.IsLabel || _sizes.Count == 6 ? _sizes[0] : _sizes[^1];
        Prepare();
    }

    // First screen: size, path, and the ruler. The same screen serves the retry.
    void Prepare()
    {
        ClearStep();
        Intro = "Step 1 of 3. Load the labels you print every day and check the roll sits straight "
              + "against the guides. Then print the calibration label: it has ruler blocks every "
              + "0.5 mm in from each edge.";

        var size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
        foreach (var item in _sizes) size.Items.Add(item.Text);
        size.SelectedIndex = _sizes.IndexOf(_size);
        AddField("Label size", size);

        var driver = new RadioButton { Text = "Through the Windows driver (how documents print)",
                                       AutoSize = true, Checked = !_raw };
        var raw = new RadioButton { Text = "As printer graphics (how converted labels print)",
                                    AutoSize = true, Checked = _raw, Enabled = _rawPossible };
        var paths = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
                                          WrapContents = false };
        paths.Controls.Add(driver); paths.Controls.Add(raw);
        AddField("Print path", paths, _rawPossible
            ? "Calibrate the path your pages use. Both usually agree." : null);

        // Redrawn on each size change so the ruler matches the chosen label.
        var picture = AddWide(new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Height = 220,
                                               Width = 560, BackColor = Theme.SurfaceSunken });
        // Read once per visit to this screen; each redraw reuses it.
        int printerDpi = _services.Calibration.DpiFor(_printer);
        void redraw()
        {
            // The old image is released before the new one replaces it in the picture box.
            _preview?.Dispose();
            // A very large roll at full driver resolution is needlessly slow on screen.
            int dpi = _size.Width * _size.Height * printerDpi * printerDpi <= 4_000_000
                ? printerDpi : 100;
            // The stream is left open: an image read from a stream needs it for as long as it lives.
            var stream = new MemoryStream(Windows.Calibration.CalibrationLabel
                .ToPng(Windows.Calibration.CalibrationLabel.Render(_size.Width, _size.Height, dpi,
                                                                   _printer)));
            _preview = Image.FromStream(stream);
            picture.Image = _preview;
        }
        // Changing the size only redraws the preview; nothing reaches the printer until Print is
        // clicked.
        size.SelectedIndexChanged += (_, _) => { _size = _sizes[size.SelectedIndex]; redraw(); };
        raw.CheckedChanged += (_, _) => _raw = raw.Checked;
        redraw();

        var print = AddButton("Print calibration label", ButtonKind.Primary);
        AddButton("Cancel", ButtonKind.Secondary, DialogResult.Cancel);
        // Skips printing and goes straight to reading, with the earlier readings kept.
        AddButton("I already have one", ButtonKind.Ghost, DialogResult.None, true).Click += (_, _) => Read();
        print.Click += async (_, _) =>
        {
            // Disabled while printing so a second click cannot send another label.
            print.Enabled = false;
            try
            {
                await _services.Calibration.PrintLabelAsync(_printer, _size.Width, _size.Height,
                                                            _raw, CancellationToken.None);
                // Readings taken from an earlier label do not describe the new print, so they
                // reset to zero.
                _readings = new CalibrationReadings(0, 0, 0, 0);
                Read();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                print.Enabled = true;
                Warn(ex.Message, "Calibration label not printed");
            }
        };
        ThemeNewControls();
    }

    void Read()
    {
        ClearStep();
        Intro = "Step 2 of 3. On each edge, find the first ruler block that printed completely and "
              + "enter the number next to it. Enter 0 when the outermost block (0.0) is complete.";

        // 0 to 5 mm in 0.5 mm steps, matching the ruler blocks.
        static NumericUpDown Reading(double value) => new()
        {
            Minimum = 0, Maximum = 5, Increment = 0.5M, DecimalPlaces = 1, Value = (decimal)value,
            Width = 90
        };
        var left = AddField("Left edge", Reading(_readings.LeftMm));
        var right = AddField("Right edge", Reading(_readings.RightMm));
        var top = AddField("Top edge (comes out first)", Reading(_readings.TopMm));
        var bottom = AddField("Bottom edge", Reading(_readings.BottomMm));
        // Plain language about the effect, updated as values change.
        var effect = AddWide(new Label { AutoSize = true, MaximumSize = new Size(540, 0),
                                         Font = Theme.Strong });
        var scope = AddField("Save for", SettingsWriter.ScopePicker(_services));

        void update()
        {
            // Every change rebuilds the whole reading set and asks for a fresh preview; nothing is
            // saved at this point.
            _readings = new CalibrationReadings((double)left.Value, (double)right.Value,
                                                (double)top.Value, (double)bottom.Value);
            var preview = _services.Calibration.Preview(_printer, _readings);
            // Only an exact zero on both axes counts as no correction. Describe supplies the
            // direction, so −1.5 on X reads as a 1.5 mm move left.
            effect.Text = preview.DeltaXmm == 0 && preview.DeltaYmm == 0
                ? "Every edge printed: no correction needed."
                : $"This moves the print {Describe(preview.DeltaXmm, "right", "left")} and "
                  + $"{Describe(preview.DeltaYmm, "down", "up")}."
                      + (preview.Warning is null ? "" : "\n" + preview.Warning);
            // Warning text also turns the whole effect label to the warning colour.
            effect.ForeColor = preview.Warning is null ? Theme.Ink : Theme.Warn;
        }
        foreach (var reading in new[] { left, right, top, bottom })
            reading.ValueChanged += (_, _) => update();
        update();

        var save = AddButton("Save correction", ButtonKind.Primary);
        AddButton("Cancel", ButtonKind.Secondary, DialogResult.Cancel);
        AddButton("Back", ButtonKind.Ghost, DialogResult.None, true).Click += (_, _) => Prepare();
        save.Click += async (_, _) =>
        {
            try
            {
                // The preview is recomputed from the current readings at save time, and its
                // Updated offsets are what gets written.
                var result = _services.Calibration.Preview(_printer, _readings);
                // Only the two offset fields of the existing printer settings change, and Done
                // runs only when the writer reports success.
                if (await SettingsWriter.UpdatePrinterAsync(
                        this, _services, SettingsWriter.ScopeFrom(scope, _services), _printer,
                        current => current with
                        {
                            OffsetXmm = result.Updated.OffsetXmm,
                            OffsetYmm = result.Updated.OffsetYmm
                        })) Done(result);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                                         or InvalidOperationException)
            { Warn(ex.Message, "Correction not saved"); }
        };
        ThemeNewControls();
    }

    /// <summary>
    /// Zero is still worded with the positive direction, as in "0 mm right".
    /// </summary>
    static string Describe(double mm, string positive, string negative)
        => mm == 0 ? $"0 mm {positive}"
                   : Format.Mm(Math.Abs(mm))
                     + $" mm {(mm > 0 ? positive : negative)}";

    void Done(CalibrationResult result)
    {
        ClearStep();
        Intro = "Step 3 of 3. Saved. Every later job on this printer uses the new position.";
        var updated = result.Updated;
        // A missing offset is shown as 0.
        AddField("Position now", new Label { AutoSize = true, Font = Theme.Strong,
            Text = $"{Format.Mm(updated.OffsetXmm ?? 0)} mm across, "
                   + $"{Format.Mm(updated.OffsetYmm ?? 0)} mm down" });
        if (result.Warning is { } warning)
            AddWide(new Label { Text = warning, AutoSize = true, MaximumSize = new Size(540, 0),
                                Tag = ThemeRole.Warn });
        AddWide(new Label { Text = "Print the label again to check: every edge should show its "
                                 + "0.0 block complete.", AutoSize = true,
                            MaximumSize = new Size(540, 0), Tag = ThemeRole.Muted });
        AddButton("Done", ButtonKind.Primary, DialogResult.OK);
        // Prints the same size and path again and returns to Read with zeroed readings.
        AddButton("Print again to check", ButtonKind.Secondary).Click += async (sender, _) =>
        {
            // This handler is attached only to this button, so the sender is that button.
            var button = (Control)sender!;
            button.Enabled = false;
            try
            {
                await _services.Calibration.PrintLabelAsync(_printer, _size.Width,
                                                            _size.Height, _raw, CancellationToken.None);
                _readings = new CalibrationReadings(0, 0, 0, 0);
                Read();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                button.Enabled = true;
                Warn(ex.Message, "Calibration label not printed");
            }
        };
        ThemeNewControls();
    }

    protected override void Dispose(bool disposing)
    {
        // Only the latest preview is still held here; earlier ones were disposed in redraw.
        if (disposing) _preview?.Dispose();
        base.Dispose(disposing);
    }
}
