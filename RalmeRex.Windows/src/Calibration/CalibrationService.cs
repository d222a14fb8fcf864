using RalmeRex.Core.Imaging;
using RalmeRex.Core.Languages;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Windows.Calibration;

/// <summary>Facade over calibration and test printing for the settings UI.</summary>
public sealed class CalibrationService
{
    private readonly PrintService _printing;
    private readonly IPrintBackend _backend;
    private readonly JsonPrinterSettingsStore _settingsStore;

    /// <summary>The printing service, its backend and the settings store the calibration
    /// facade routes its print jobs and readings through (DI shares printing's services).</summary>
    public CalibrationService(PrintService printing, IPrintBackend backend, JsonPrinterSettingsStore store)
    {
        _printing = printing;
        _backend = backend;
        _settingsStore = store;
    }

    /// <summary>
    /// Prints the position-check label as a job of its own, whatever the driver is: as an
    /// image when the driver rasterises (<paramref name="raw"/> false, the user chose so),
    /// otherwise in the printer's own language at its real density, so the offsets the
    /// readings produce land on paper.
    /// </summary>
    public async Task<PrintOutcome> PrintLabelAsync(string printerName, double widthIn, double heightIn, bool raw, CancellationToken ct, string? outputFile = null)
    {
        var printer = _printing.ResolvePrinter(printerName);
        var profile = _printing.ProfileFor(printer);
        // A raw job needs an encoder for the printer's language; failing here stops the label from
        // going out as unusable bytes.
        if (raw && !GraphicsEncoders.Supports(profile.RawLanguage))
        {
            throw new ProtocolException(ErrorCodes.Unsupported, "\"" + printer.Name + "\" has no known raw language. Calibrate through the driver, or set its language in printers.json.");
        }
        // A raw pass must be one dot per dot: its own printhead and nothing magnified.
        int dpi = profile.Dpi ?? DriverDpi(printer.Name) ?? 300;
        byte[] png = CalibrationLabel.ToPng(CalibrationLabel.Render(widthIn, heightIn, dpi, printer.Name));

        var request = new PrintParams
        {
            Printer = new PrinterTarget { Name = printer.Name, File = outputFile },
            Options = new PrintOptions
            {
                JobName = "RalmeRex calibration",
                Units = "in",
                Size = raw ? null : new PageSize { Width = widthIn, Height = heightIn },
                Density = dpi,
                ScaleContent = false, // the image is already sized to the paper
                AutoRotate = false,
            },
            Data = [new PrintData
            {
                // "raw" encodes the image in the printer's language; "pixel" sends it through the
                // driver.
                Type = raw ? "raw" : "pixel",
                Format = "image",
                Flavor = "base64",
                Data = Convert.ToBase64String(png),
                Options = raw
                    ? new DataOptions
                    {
                        DotDensity = dpi,
                        PageWidth = widthIn,
                        PageHeight = heightIn,
                        Trim = false, // the label is measured from the paper's own edges
                    }
                    : null,
            }],
        };
        // Printing to a file is allowed only when the caller named an output file.
        var policy = new TrustPolicy { AllowPrintToFile = outputFile != null };
        return await _printing.PrintAsync(request, policy, ct).ConfigureAwait(false);
    }

    /// <summary>Resulting offsets for the readings, without printing or saving.</summary>
    public CalibrationResult Preview(string printerName, CalibrationReadings readings)
    {
        var printer = _printing.ResolvePrinter(printerName);
        // With nothing saved, the readings apply to default settings, so a first calibration still
        // gives offsets.
        return CalibrationMath.Apply(_settingsStore.Get(printer.Name) ?? new PrinterSettings(), readings);
    }

    /// <summary>The resolution to annotate the check label with: the printer profile's, else
    /// the driver's own top mode, else 300.</summary>
    public int DpiFor(string printerName)
    {
        var printer = _printing.ResolvePrinter(printerName);
        return _printing.ProfileFor(printer).Dpi ?? DriverDpi(printer.Name) ?? 300;
    }

    /// <summary>Prints the test label (printer name, size, DPI, time and a Code 39 bar) as a
    /// pixel job, at 600 dpi at most.</summary>
    public async Task<PrintOutcome> PrintTestLabelAsync(string printerName, double widthIn, double heightIn, CancellationToken ct, string? outputFile = null)
    {
        var printer = _printing.ResolvePrinter(printerName);
        // The test label is capped at 600 dpi whatever the profile says, limiting bitmap size.
        int dpi = Math.Min(DpiFor(printer.Name), 600);
        byte[] png = CalibrationLabel.ToPng(TestLabel.Render(widthIn, heightIn, dpi, printer.Name));
        var request = new PrintParams
        {
            Printer = new PrinterTarget { Name = printer.Name, File = outputFile },
            Options = new PrintOptions
            {
                JobName = "RalmeRex test label",
                Units = "in",
                Size = new PageSize { Width = widthIn, Height = heightIn },
                Density = dpi,
                ScaleContent = true,
            },
            Data = [new PrintData { Type = "pixel", Format = "image", Flavor = "base64", Data = Convert.ToBase64String(png) }],
        };
        return await _printing.PrintAsync(request, new TrustPolicy { AllowPrintToFile = outputFile != null }, ct).ConfigureAwait(false);
    }

    /// <summary>Applies CalibrationMath to the saved settings and persists the new offsets,
    /// to the user's settings (default) or, when <paramref name="machineWide"/>, machine-wide
    /// for every login.</summary>
    public CalibrationResult ApplyReadings(string printerName, CalibrationReadings readings, bool machineWide = false)
    {
        var printer = _printing.ResolvePrinter(printerName);
        var result = CalibrationMath.Apply(_settingsStore.Get(printer.Name) ?? new PrinterSettings(), readings);
        // Only the two offsets change; all other saved settings for the printer stay as they were.
        _settingsStore.UpdatePrinter(machineWide ? _settingsStore.MachineFile : _settingsStore.UserFile, printer.Name,
            s => s with { OffsetXmm = result.Updated.OffsetXmm, OffsetYmm = result.Updated.OffsetYmm });
        return result;
    }

    /// <summary>Clears the test-print offsets the user's profile holds (the defaults in the
    /// machine file remain).</summary>
    public void ResetUserOffset(string printerName)
    {
        var printer = _printing.ResolvePrinter(printerName);
        // Nulls clear only the user file's offsets; values in the machine file still apply.
        _settingsStore.UpdatePrinter(_settingsStore.UserFile, printer.Name,
            s => s with { OffsetXmm = null, OffsetYmm = null });
    }

    /// <summary>
    /// The highest resolution of at most 600 dpi the driver reports, or null when it reports
    /// none or cannot be queried.
    /// </summary>
    private int? DriverDpi(string printerName)
    {
        try
        {
            var details = _backend.GetDetails(printerName);
            // Only the first value of each resolution entry counts; modes above 600 dpi or
            // non-positive ones are ignored, and an empty list gives 0 and so null.
            var dpi = (details?.Resolutions ?? []).Select(r => r[0]).Where(x => x > 0 && x <= 600).DefaultIfEmpty(0).Max();
            return dpi > 0 ? dpi : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null; // driver info can be flaky; fall back
        }
    }
}
