/*
 * Classifies a printer from its driver and printer names into a kind, a raw command language, a
 * resolution and a note. Guess upper-cases both names into one string and tests substring rules in
 * a fixed order, returning on the first match. Earlier rules therefore shadow later ones, and
 * anything unmatched becomes an Office printer.
 */
using System.Text.RegularExpressions;
using RalmeRex.Core.Languages;

namespace RalmeRex.Core.Printing;

/// <summary>Everything the router needs to know about a printer.</summary>
public sealed record PrinterProfile(
    PrinterKind Kind,
    PrinterLanguage RawLanguage,
    int? Dpi,
    string Notes)
{
    /// <summary>Printhead width in dots, when a preset supplies it.</summary>
    public int? PrintheadDots { get; init; }

    /// <summary>
    /// True for both the thermal and the colour label kinds.
    /// </summary>
    public bool IsLabel => Kind is PrinterKind.ThermalLabel or PrinterKind.ColorLabel;

    /// <summary>
    /// Shares ThermalLabel with IsLabel, but swaps ColorLabel for Receipt.
    /// </summary>
    public bool PreferAgentThreshold => Kind is PrinterKind.ThermalLabel or PrinterKind.Receipt;
}

/// <summary>Detects what kind of printer we are looking at, from its name and driver.</summary>
public static partial class PrinterProfiles
{
    /// <summary>
    /// A brand match alone is not enough, because Guess also wants a label hint or a parsed dpi.
    /// Short entries such as XP- and GP- match anywhere in the combined text.
    /// </summary>
    private static readonly string[] TsplBrands =
    [
        "TSC", "XPRINTER", "XP-", "MUNBYN", "IDPRT", "HPRT", "BEEPRT", "JADENS", "PHOMEMO",
        "POLONO", "ARKSCAN", "NELKO", "ITARI", "VRETTI", "AIMO", "GAINSCHA", "GPRINTER", "GP-",
        "OMEZIZY", "K COMER", "FANGTEK", "MFLABEL", "HOIN", "SUNMI", "ASPRINTER",
    ];

    /// <summary>
    /// These are checked before every brand rule, so a virtual driver is never classified by a
    /// brand word in its name.
    /// </summary>
    private static readonly string[] VirtualDrivers =
    [
        "MICROSOFT PRINT TO PDF", "MICROSOFT XPS", "ONENOTE", "SHARED FAX", "ADOBE PDF",
        "MICROSOFT SOFTWARE PRINTER", "SEND TO ", "PDFCREATOR", "CUTEPDF", "PDF24",
    ];

    public static PrinterProfile Guess(string printerName, string driverName, string? portName = null)
    {
        // The separator keeps the driver's last word and the printer's first word from joining
        // into a false match. Upper-casing lets every rule and the DPI pattern use upper-case
        // ordinal literals.
        var text = (driverName + " | " + printerName).ToUpperInvariant();
        var dpi = ParseDpi(text);

        if (VirtualDrivers.Any(text.Contains))
            return new PrinterProfile(PrinterKind.Virtual, PrinterLanguage.Unknown, null, "Virtual printer.");

        if (text.Contains("ZDESIGNER", StringComparison.Ordinal) || text.Contains("ZEBRA", StringComparison.Ordinal))
        {
            // EPL is tested before CPCL, and ZPL is the fallback. For example, 'ZDesigner GK420d'
            // with no language word gives ZPL at 203 dpi.
            var lang = text.Contains("EPL", StringComparison.Ordinal) ? PrinterLanguage.Epl
                : text.Contains("CPCL", StringComparison.Ordinal) ? PrinterLanguage.Cpcl
                : PrinterLanguage.Zpl;
            return new PrinterProfile(PrinterKind.ThermalLabel, lang, dpi ?? 203,
                "Zebra: raw commands are fastest; the driver also handles PDFs.");
        }

        if (text.Contains("ROLLO", StringComparison.Ordinal))
        {
            return new PrinterProfile(
                PrinterKind.ThermalLabel, PrinterLanguage.Tspl, dpi ?? 203,
                "Rollo speaks a minimal TSPL: send PDFs/images/HTML as pixel or as raw TSPL " +
                "graphics (format pdf/image/html). Hand-written TSPL text/barcode commands can " +
                "put it into an error state that needs a power cycle.")
            { PrintheadDots = 832 };
        }

        // This must precede the Epson TM rule, because TM-C also contains TM- and would otherwise
        // be taken as an ESC/POS receipt printer.
        if (text.Contains("EPSON", StringComparison.Ordinal) &&
            (text.Contains("CW-C", StringComparison.Ordinal) || text.Contains("COLORWORKS", StringComparison.Ordinal)
             || text.Contains("TM-C", StringComparison.Ordinal)))
        {
            return new PrinterProfile(PrinterKind.ColorLabel, PrinterLanguage.Unknown, dpi,
                "Epson ColorWorks: use pixel printing with a saved driver preset for media type and quality.");
        }

        if (text.Contains("EPSON", StringComparison.Ordinal) && text.Contains("TM-", StringComparison.Ordinal))
            return new PrinterProfile(PrinterKind.Receipt, PrinterLanguage.EscPos, dpi ?? 180, "Epson TM receipt printer (ESC/POS).");
        // The space after STAR stops longer words that begin with those letters from matching.
        if (text.Contains("STAR ", StringComparison.Ordinal) && (text.Contains("TSP", StringComparison.Ordinal)
                || text.Contains("MC-PRINT", StringComparison.Ordinal)))
        {
            return new PrinterProfile(PrinterKind.Receipt, PrinterLanguage.EscPos, dpi ?? 203,
                "Star receipt printer: ESC/POS emulation must be enabled for raw graphics.");
        }

        if (text.Contains("SATO", StringComparison.Ordinal))
        {
            return new PrinterProfile(PrinterKind.ThermalLabel, PrinterLanguage.Sbpl, dpi ?? 203,
                "SATO (SBPL). Image conversion goes through the driver.");
        }

        if (text.Contains("DATAMAX", StringComparison.Ordinal) || text.Contains("HONEYWELL", StringComparison.Ordinal)
            || text.Contains("INTERMEC", StringComparison.Ordinal))
        {
            return new PrinterProfile(PrinterKind.ThermalLabel, PrinterLanguage.Unknown, dpi ?? 203,
                "Honeywell/Datamax/Intermec: many models emulate ZPL; otherwise use pixel printing.");
        }

        if (text.Contains("BROTHER QL", StringComparison.Ordinal) || text.Contains("DYMO", StringComparison.Ordinal))
        {
            return new PrinterProfile(PrinterKind.ThermalLabel, PrinterLanguage.Unknown, dpi ?? 300,
                "Driver-only label printer: use pixel printing.");
        }

        // TSC is both a brand and a hint, so any TSC name passes. 'MUNBYN ITPP941' fails here and
        // ends as Office, while 'MUNBYN 203DPI' passes through its parsed dpi.
        if (TsplBrands.Any(b => text.Contains(b, StringComparison.Ordinal)) &&
            (text.Contains("LABEL", StringComparison.Ordinal) || text.Contains("THERMAL", StringComparison.Ordinal) ||
             dpi is not null || text.Contains("TSC", StringComparison.Ordinal) || text.Contains("TSPL", StringComparison.Ordinal)))
        {
            return new PrinterProfile(PrinterKind.ThermalLabel, PrinterLanguage.Tspl, dpi ?? 203,
                "Generic label printer, most likely TSPL.");
        }

        // Only names that no brand rule took reach this point, so a TSPL brand with a label hint
        // stays a label printer even if it names 80MM.
        if (text.Contains("58MM", StringComparison.Ordinal) || text.Contains("80MM", StringComparison.Ordinal)
            || text.Contains("POS-", StringComparison.Ordinal) || text.Contains("RECEIPT", StringComparison.Ordinal))
        {
            return new PrinterProfile(PrinterKind.Receipt, PrinterLanguage.EscPos, dpi ?? 203, "Generic receipt printer (ESC/POS).");
        }

        if (text.Contains("LABEL", StringComparison.Ordinal) || text.Contains("THERMAL", StringComparison.Ordinal)
            || text.Contains("4X6", StringComparison.Ordinal))
        {
            return new PrinterProfile(PrinterKind.ThermalLabel, PrinterLanguage.Unknown, dpi ?? 203,
                "Unbranded label printer: pixel printing is safest until its language is known.");
        }

        // The fallback keeps dpi only if the text named one, and has an empty note.
        return new PrinterProfile(PrinterKind.Office, PrinterLanguage.Unknown, dpi, "");
    }

    [GeneratedRegex(@"(\d{3})\s?DPI")]
    private static partial Regex DpiRegex();

    /// <summary>
    /// The pattern needs upper-case DPI. A driver name containing '300 dpi' becomes '300 DPI' after
    /// Guess upper-cases it, and this returns 300.
    /// </summary>
    private static int? ParseDpi(string text)
    {
        var match = DpiRegex().Match(text);
        return match.Success ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;
    }
}
