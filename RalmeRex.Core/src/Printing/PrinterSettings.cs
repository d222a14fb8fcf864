using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeRex.Core.Languages;

namespace RalmeRex.Core.Printing;

/// <summary>
/// Per printer overrides from <c>printers.json</c>.
/// </summary>
public sealed record PrinterSettings
{
    /// <summary>Shift rasterized output right (positive) or left, in millimetres.</summary>
    public double? OffsetXmm { get; init; }

    /// <summary>Shift rasterized output down (positive) or up, in millimetres.</summary>
    public double? OffsetYmm { get; init; }

    /// <summary>Physical printhead width in millimetres, from the manufacturer's spec.</summary>
    public double? HeadWidthMm { get; init; }

    /// <summary>Dot pitch, overriding the guessed value.</summary>
    public int? Dpi { get; init; }

    /// <summary><c>tspl</c>, <c>zpl</c>, <c>epl</c>, <c>cpcl</c>, <c>sbpl</c> or <c>escpos</c>.</summary>
    public string? Language { get; init; }

    /// <summary>Preset name resolved against <c>driverPageSize.json</c>.</summary>
    public string? DefaultPreset { get; init; }

    /// <summary>
    /// Field by field merge: each setting present in <paramref name="high"/> wins, and unset ones
    /// fall through to <paramref name="low"/>.
    /// </summary>
    public static PrinterSettings Merge(PrinterSettings? low, PrinterSettings? high) => new()
    {
        OffsetXmm = high?.OffsetXmm ?? low?.OffsetXmm,
        OffsetYmm = high?.OffsetYmm ?? low?.OffsetYmm,
        HeadWidthMm = high?.HeadWidthMm ?? low?.HeadWidthMm,
        Dpi = high?.Dpi ?? low?.Dpi,
        Language = high?.Language ?? low?.Language,
        DefaultPreset = high?.DefaultPreset ?? low?.DefaultPreset,
    };

    /// <summary>
    /// Folds these settings into a detected profile: an explicit Dpi, language or head width
    /// wins over the value detected from the driver name.
    /// </summary>
    public PrinterProfile ApplyTo(PrinterProfile profile)
    {
        // A configured Dpi wins and is also the pitch used for the head width below.
        var dpi = Dpi ?? profile.Dpi;
        // An unrecognised or missing language string parses to Unknown and leaves the detected
        // language in place.
        var language = PrinterLanguages.Parse(Language);
        // The head width is converted at the final pitch, falling back to 203 when none is known,
        // e.g. 104 mm at 203 dpi gives round(4.094 × 203) = 831 dots.
        return profile with
        {
            Dpi = dpi,
            RawLanguage = language is not PrinterLanguage.Unknown ? language : profile.RawLanguage,
            PrintheadDots = HeadWidthMm is { } mm
                ? (int)Math.Round(mm / 25.4 * (dpi ?? PrinterLanguages.DefaultDpi))
                : profile.PrintheadDots,
        };
    }
}
