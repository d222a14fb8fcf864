using System.Text;
using System.Text.RegularExpressions;

namespace RalmeRex.Core.Languages;

/// <summary>Naming and sniffing of printer languages.</summary>
public static class PrinterLanguages
{
    public const int DefaultDpi = 203;

    /// <summary>
    /// Slashes and hyphens are removed first, so "ZPL-II" and "ESC/POS" match ZPLII and ESCPOS;
    /// null reads as empty and yields Unknown.
    /// </summary>
    public static PrinterLanguage Parse(string? value) => (value ?? "").Trim().ToUpperInvariant().Replace("/", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal) switch
    {
        "ZPL" or "ZPL2" or "ZPLII" or "ZEBRA" => PrinterLanguage.Zpl,
        "EPL" or "EPL2" or "EPLII" or "ELTRON" => PrinterLanguage.Epl,
        "TSC" or "TSPL" or "TSPL2" => PrinterLanguage.Tspl,
        "POS" or "ESCPOS" or "ESC POS" => PrinterLanguage.EscPos,
        "CPCL" or "COMTEC" => PrinterLanguage.Cpcl,
        "SBPL" or "SATO" => PrinterLanguage.Sbpl,
        "DPL" or "DATAMAX" => PrinterLanguage.Dpl,
        _ => PrinterLanguage.Unknown,
    };

    /// <summary>Guesses the language of a job from its leading bytes.</summary>
    public static PrinterLanguage Sniff(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return PrinterLanguage.Unknown;
        // ESC-prefixed and STX-prefixed languages are checked on raw bytes before any text
        // decoding.
        if (data[0] == 0x1B && data.Length > 1 && data[1] == '@') return PrinterLanguage.EscPos;
        if (data[0] == 0x1B && data.Length > 1 && data[1] == 'A') return PrinterLanguage.Sbpl;
        if (data[0] == 0x02 && data.Length > 1 && (data[1] == 'L' || data[1] == 'n')) return PrinterLanguage.Dpl;
        // Only the first 4096 bytes are searched, so a marker further in is not seen.
        string head = Encoding.ASCII.GetString(data.Slice(0, Math.Min(data.Length, 4096)));
        // ZPL is matched anywhere in the head, since jobs may open with other commands before ^XA.
        if (head.Contains("^XA", StringComparison.Ordinal) || head.Contains("~DG", StringComparison.Ordinal)) return PrinterLanguage.Zpl;
        string trimmed = head.TrimStart();
        if (trimmed.StartsWith("! 0 ", StringComparison.Ordinal) || trimmed.StartsWith("! U1", StringComparison.Ordinal)) return PrinterLanguage.Cpcl;
        // TSPL needs SIZE at the start, or CLS together with one of its drawing or print commands,
        // as CLS alone is too generic.
        if (trimmed.StartsWith("SIZE ", StringComparison.Ordinal) || (head.Contains("CLS\r\n", StringComparison.Ordinal) || head.Contains("CLS\n", StringComparison.Ordinal)) && (head.Contains("PRINT ", StringComparison.Ordinal) || head.Contains("BITMAP ", StringComparison.Ordinal) || head.Contains("TEXT ", StringComparison.Ordinal) || head.Contains("BARCODE ", StringComparison.Ordinal))) return PrinterLanguage.Tspl;
        // EPL2 starts with N on its own line and prints with P and a count; N alone is
        // too common to trust, so a P line at the start of a line is required too.
        if (StartsWithLine(trimmed, "N") && Regex.IsMatch(head, "(^|\\n)P\\d")) return PrinterLanguage.Epl;
        return PrinterLanguage.Unknown;
    }

    private static bool StartsWithLine(string text, string line) => text.StartsWith(line + "\n", StringComparison.Ordinal) || text.StartsWith(line + "\r\n", StringComparison.Ordinal);
}
