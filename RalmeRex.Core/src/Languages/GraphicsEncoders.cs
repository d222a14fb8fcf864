using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using RalmeRex.Core.Imaging;

namespace RalmeRex.Core.Languages;

/// <summary>Options that apply when encoding a rendered label image.</summary>
/// <param name="X">Left offset of the image.</param>
/// <param name="Y">Top offset of the image.</param>
/// <param name="Copies">Number of copies.</param>
/// <param name="LabelWidthDots">Overall label width for the ZPL ^PW command (and the EPL q command), or null to omit.</param>
/// <param name="LabelHeightDots">Overall label height for the ZPL ^LL command (and the EPL Q command), or null to omit.</param>
/// <param name="Dpi">Resolution, used to convert between dots and millimetres for the TSPL SIZE command and the EPL gap.</param>
/// <param name="Wrap">Whether to add a complete job around the image (job header/trailer or reset command). False embeds the image in an existing job.</param>
/// <param name="ZplCompression">How ZPL graphic field data is encoded.</param>
/// <param name="GapMm">Label-to-label gap; used by the TSPL GAP command and the EPL Q gap, or null to leave unchanged.</param>
/// <param name="Cut">Whether to make the printer cut at the end of each copy, where the language supports it.</param>
public sealed record LabelLayout
{
    public int X { get; init; } = 0;
    public int Y { get; init; } = 0;
    public int Copies { get; init; } = 1;
    public int? LabelWidthDots { get; init; }
    public int? LabelHeightDots { get; init; }
    public int Dpi { get; init; } = PrinterLanguages.DefaultDpi;
    public bool Wrap { get; init; } = true;
    public ZplCompression ZplCompression { get; init; } = ZplCompression.Z64;
    public double? GapMm { get; init; }
    public bool Cut { get; init; } = true;
}

/// <summary>Renders a monochrome image as a raw job in a printer language.</summary>
/// <remarks>Layout work has already been done by the caller (resize, dither, trim), so each encoder is little more than framing.</remarks>
public static class GraphicsEncoders
{
    public static bool Supports(PrinterLanguage language) => language is PrinterLanguage.Zpl or PrinterLanguage.Epl or PrinterLanguage.Tspl or PrinterLanguage.EscPos or PrinterLanguage.Cpcl;

    public static byte[] Encode(PrinterLanguage language, MonoBitmap image, LabelLayout layout) => language switch
    {
        PrinterLanguage.Zpl => Zpl(image, layout),
        PrinterLanguage.Epl => Epl(image, layout),
        PrinterLanguage.Tspl => Tspl(image, layout),
        PrinterLanguage.EscPos => EscPos(image, layout),
        PrinterLanguage.Cpcl => Cpcl(image, layout),
        _ => throw new NotSupportedException($"Converting images to {language} is not supported. Use pixel printing through the Windows driver instead."),
    };

    /// <summary>ZPL ^GF graphic field.</summary>
    /// <remarks>The field data is written as Z64 (zlib as Base64 with a CRC), as the run-length :row: form, or as plain hex, as the layout asks.</remarks>
    public static byte[] Zpl(MonoBitmap image, LabelLayout layout)
    {
        // ^GFA takes the byte count twice, as binary byte count and graphic field count; for a
        // 100-dot by 50-row image that is 13 bytes per row, so 650,650,13.
        int total = image.BytesPerRow * image.Height;
        string data = layout.ZplCompression switch
        {
            ZplCompression.Z64 => ZplZ64(image.Data),
            ZplCompression.Acs => ZplAcs(image),
            _ => Convert.ToHexString(image.Data),
        };
        string field = $"^FO{layout.X},{layout.Y}^GFA,{total},{total},{image.BytesPerRow},{data}^FS";

        // Unwrapped output is only the positioned field, with no ^XA/^XZ, so it can be spliced
        // into a format the caller already opened.
        if (!layout.Wrap) return Encoding.ASCII.GetBytes(field);

        var sb = new StringBuilder("^XA^PON");
        if (layout.LabelWidthDots is int width) sb.Append(CultureInfo.InvariantCulture, $"^PW{width}");
        if (layout.LabelHeightDots is int height) sb.Append(CultureInfo.InvariantCulture, $"^LL{height}");
        // ^LH0,0 resets the label home so ^FO offsets count from the label's corner, not from a
        // home left by an earlier format.
        sb.Append("^LH0,0");
        sb.Append(field);
        if (layout.Copies > 1) sb.Append(CultureInfo.InvariantCulture, $"^PQ{layout.Copies}");

        // ^PQ must come before ^XZ to apply to this format; with one copy it is left out and the
        // printer prints one.
        sb.Append("^XZ\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>The ZPL2 compressed form: :Z64:, the zlib data as Base64, :, then the CRC-16 of that Base64 text in hex.</summary>
    public static string ZplZ64(byte[] data)
    {
        using var zip = new MemoryStream();
        using (var z = new ZLibStream(zip, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(data);
        string b64 = Convert.ToBase64String(zip.ToArray());
        // "If the CRC [the firmware computes] is not equal to the CRC sent in the extended
        // block check field, then print an error message" (ZPL Programming Guide, ^FD).
        ushort crc = Crc16Xmodem(Encoding.ASCII.GetBytes(b64));
        return $":Z64:{b64}:{crc:X4}";
    }

    /// <summary>The CCITT/XMODEM polynomial 0x1021 with no reflection and no inversion. The check value from the standard catalogue is 0x31C3 over the nine ASCII digits "123456789".</summary>
    public static ushort Crc16Xmodem(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (byte b in data)
        {
            // The byte goes into the high half because this CRC is unreflected: bits are shifted
            // out from the top.
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    /// <summary>The ZPL2 :row: run-length row encoding.</summary>
    /// <remarks>Upper case G to Y repeat the next character one to nineteen times and lower case g to z twenty to four hundred times; a comma fills the rest of the row with zeros, an exclamation point fills it with ones, and a colon repeats the previous row.</remarks>
    public static string ZplAcs(MonoBitmap image)
    {
        var sb = new StringBuilder();
        string? previous = null;
        for (int y = 0; y < image.Height; y++)
        {
            string row = Convert.ToHexString(image.Row(y));
            // An identical row collapses to a single colon, so a run of blank or solid rows costs
            // one character each.
            if (row == previous) { sb.Append(':'); continue; }
            previous = row;

            string body = row;
            char tail = '\0';
            // Trailing zeros are tried before trailing F; a row that is all zeros becomes a lone
            // comma with an empty body.
            string trimmedZero = row.TrimEnd('0');
            if (trimmedZero.Length < row.Length) { body = trimmedZero; tail = ','; }
            else
            {
                string trimmedOne = row.TrimEnd('F');
                if (trimmedOne.Length < row.Length) { body = trimmedOne; tail = '!'; }
            }

            int i = 0;
            while (i < body.Length)
            {
                char c = body[i];
                int run = 1;
                while (i + run < body.Length && body[i + run] == c) run++;
                // A single character is written bare because a repeat prefix would only lengthen
                // it.
                if (run > 1) AppendRepeat(sb, run);
                sb.Append(c);
                i += run;
            }
            if (tail != '\0') sb.Append(tail);
        }
        return sb.ToString();
    }

    private static void AppendRepeat(StringBuilder sb, int count)
    {
        // Lower case g to z count twenties (20 to 400) and upper case G to Y count one to
        // nineteen, so 419 is the most one repeat prefix can say; longer runs repeat it.
        while (count > 0)
        {
            // 419 is 20 twenties minus one plus nineteen: 'z' for 400 and 'Y' for 19. A run of 45
            // becomes 'h' (40) then 'K' (5).
            int repeats = Math.Min(count, 419);
            int twenties = repeats / 20;
            int rest = repeats % 20;
            // A multiple of twenty needs no upper-case letter, so 40 is written as 'h' alone.
            if (twenties > 0) sb.Append((char)('g' + twenties - 1));
            if (rest > 0) sb.Append((char)('G' + rest - 1));
            count -= repeats;
        }
    }

    /// <summary>EPL2 GW graphic with the raw row bytes.</summary>
    public static byte[] Epl(MonoBitmap image, LabelLayout layout)
    {
        using var ms = new MemoryStream();
        void Ascii(string s) => ms.Write(Encoding.ASCII.GetBytes(s));
        if (layout.Wrap)
        {
            // The leading newline ends any partial line left in the printer buffer before N clears
            // the image buffer.
            Ascii("\nN\nZT\n");
            if (layout.LabelWidthDots is int w) Ascii($"q{w}\n");
            if (layout.LabelHeightDots is int h && layout.GapMm is { } gap)
                Ascii($"Q{h},{Math.Round(gap * layout.Dpi / 25.4)}\n");
        }
        // GW is followed straight by the raw binary bytes, with no length beyond width-bytes times
        // height.
        Ascii($"GW{layout.X},{layout.Y},{image.BytesPerRow},{image.Height},");
        // EPL prints a cleared bit as black, so the data goes out inverted.
        ms.Write(image.InvertedData());
        Ascii("\n");
        // Copies below one are raised to one so P never asks for zero labels.
        if (layout.Wrap) Ascii($"P{Math.Max(1, layout.Copies)}\n");
        return ms.ToArray();
    }

    /// <summary>TSPL BITMAP.</summary>
    /// <remarks>BITMAP x,y,widthbytes,height,mode,data. One byte per eight dots, MSB first, sent inverted, followed by a CRLF.</remarks>
    public static byte[] Tspl(MonoBitmap image, LabelLayout layout)
    {
        using var ms = new MemoryStream();
        void Ascii(string s) => ms.Write(Encoding.ASCII.GetBytes(s));
        if (layout.Wrap)
        {
            // SIZE is only sent when both dimensions are known; at 203 dpi, 812 by 406 dots round
            // to 102 mm by 51 mm.
            if (layout.LabelWidthDots is int w && layout.LabelHeightDots is int h)
                Ascii(string.Create(CultureInfo.InvariantCulture, $"SIZE {Math.Round(w * 25.4 / layout.Dpi)} mm,{Math.Round(h * 25.4 / layout.Dpi)} mm\r\n"));
            if (layout.GapMm is { } gap)
                Ascii(string.Create(CultureInfo.InvariantCulture, $"GAP {gap:0.##} mm,0 mm\r\n"));
            Ascii("REFERENCE 0,0\r\nDIRECTION 0,0\r\n");
            Ascii("CLS\r\n");
        }
        // mode 0 overwrites and mode 1 ORs black in.
        Ascii(string.Create(CultureInfo.InvariantCulture, $"BITMAP {layout.X},{layout.Y},{image.BytesPerRow},{image.Height},1,"));
        ms.Write(image.InvertedData());
        Ascii("\r\n");
        if (layout.Wrap) Ascii($"PRINT {Math.Max(1, layout.Copies)},1\r\n");
        return ms.ToArray();
    }

    /// <summary>ESC/POS raster bit image (GS v 0).</summary>
    /// <remarks>GS v 0 m xL xH yL yH d... with m = 0 for normal density, sent in bands of 128 rows. When wrapped, the job starts with ESC @ and each copy ends with a cut if one is asked for.</remarks>
    public static byte[] EscPos(MonoBitmap image, LabelLayout layout)
    {
        using var ms = new MemoryStream();
        // ESC @ resets the printer once per job, not per copy, so copies share the same settings.
        if (layout.Wrap) ms.Write(new byte[] { 0x1B, 0x40 });
        for (int copy = 0; copy < Math.Max(1, layout.Copies); copy++)
        {
            // The image is sent in bands of at most 128 rows; a 300-row image goes out as 128, 128
            // and 44 rows.
            const int band = 128;
            for (int y = 0; y < image.Height; y += band)
            {
                int h = Math.Min(band, image.Height - y);
                // Width in bytes and band height are sent little-endian, low byte first.
                ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0, (byte)(image.BytesPerRow & 0xFF), (byte)(image.BytesPerRow >> 8), (byte)(h & 0xFF), (byte)(h >> 8) });
                // ESC/POS takes set bits as black, so the data goes out uninverted, unlike EPL and
                // TSPL.
                ms.Write(image.Data, y * image.BytesPerRow, h * image.BytesPerRow);
            }
            // GS V 66 0 feeds to the cutter and cuts; a cut is only added in a wrapped job.
            if (layout.Wrap && layout.Cut) ms.Write(new byte[] { 0x1D, 0x56, 0x42, 0x00 });
        }
        return ms.ToArray();
    }

    /// <summary>CPCL EG (expanded graphics).</summary>
    /// <remarks>When wrapped, the label height is the layout's height or, failing that, the image's bottom edge.</remarks>
    public static byte[] Cpcl(MonoBitmap image, LabelLayout layout)
    {
        var sb = new StringBuilder();
        // Without a layout height the label ends at the image's bottom edge: Y of 20 and 100 rows
        // give 120.
        int height = layout.LabelHeightDots ?? (layout.Y + image.Height);
        // The header fixes 200 dpi both ways whatever the layout's Dpi.
        if (layout.Wrap) sb.Append(CultureInfo.InvariantCulture, $"! 0 200 200 {height} {Math.Max(1, layout.Copies)}\r\n");
        // EG takes the width in bytes, the height, x, y and then hex of the packed pixels.
        sb.Append(CultureInfo.InvariantCulture, $"EG {image.BytesPerRow} {image.Height} {layout.X} {layout.Y} ");
        sb.Append(Convert.ToHexString(image.Data)).Append("\r\n");
        if (layout.Wrap) sb.Append("FORM\r\nPRINT\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
