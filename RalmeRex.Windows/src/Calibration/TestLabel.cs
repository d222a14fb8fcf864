/*
 * Draws a fixed test label into a 32-bit ARGB bitmap at the printer's own resolution and returns
 * it as a RasterImage with a tightly packed stride. Render sizes everything in millimetres through
 * its Mm helper and lays the content out from top to bottom with a running y position (titleY):
 * frame, heading, as many info lines as fit, a Code 39 bar, then three density squares. Each later
 * block gets only the height the earlier ones left. Code39Width counts the same modules DrawCode39
 * lays out, so the bar is measured before it is drawn.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using RalmeRex.Core.Imaging;

namespace RalmeRex.Windows.Calibration;

/// <summary>
/// A test label drawn at the printer's resolution: a frame, the program's name, the
/// printer name, size and DPI, the current time, a Code 39 bar to test scanning against
/// and three density squares.
/// </summary>
public static class TestLabel
{
    /// <summary>
    /// Wide elements are this many narrow modules, and Code39Width's 15 modules per symbol (three
    /// wide × 3 + six narrow) depend on it being 3.
    /// </summary>
    private const int WideRatio = 3; // Code 39's 3:1 element ratio

    /// <summary>
    /// A non-null now fixes the printed time; null uses the local clock.
    /// </summary>
    public static RasterImage Render(double widthIn, double heightIn, int dpi, string printerName, DateTime? now = null)
    {
        float Mm(double mm) => (float)(mm / 25.4 * dpi);

        // Each side is at least 64 pixels, so a tiny or zero size still gives a drawable bitmap;
        // e.g. 2 in at 203 dpi is 406 px.
        int w = Math.Max(64, (int)Math.Round(widthIn * dpi));
        int h = Math.Max(64, (int)Math.Round(heightIn * dpi));
        string time = (now ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        bmp.SetResolution(dpi, dpi);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.None; // pixel-aligned ink
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            using var ink = new SolidBrush(Color.Black);

            // A frame, so the print's edges can be judged against it.
            double minSide = Math.Min(widthIn, heightIn) * 25.4; // narrow sides scale as the rest
            // The margin is 2 mm or 5% of the shorter side, whichever is less; a 1 x 0.5 in label
            // (12.7 mm short side) gets 0.635 mm.
            float margin = Mm(Math.Min(2, minSide * 0.05));
            float strokeW = Math.Max(2f, Mm(0.5));
            // Inset alignment keeps the whole stroke inside the rectangle, so the frame is not
            // clipped at the bitmap's edge.
            using (var frame = new Pen(Color.Black, strokeW) { Alignment = PenAlignment.Inset })
            {
                g.DrawRectangle(frame, margin, margin, w - 2 * margin, h - 2 * margin);
            }

            float insetPx = margin + Mm(Math.Min(3, minSide * 0.06));
            float innerW = w - (2 * insetPx);

            float innerX = insetPx;
            // The heading is a ninth of the short side, clamped to 2.5–7 mm; a 50.8 mm short side
            // gives about 5.64 mm.
            float titlePx = Math.Clamp(Mm(minSide / 9), Mm(2.5), Mm(7));
            using var title = new Font("Arial", titlePx, FontStyle.Bold, GraphicsUnit.Pixel);
            using var line = new Font("Arial", Math.Max(Mm(1.8), titlePx * 0.42f), FontStyle.Regular, GraphicsUnit.Pixel);
            using var fit = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

            g.DrawString("RALMEREX", title, ink, new RectangleF(innerX, insetPx, innerW, title.Height * 1.2f), fit);
            float titleY = insetPx + (title.Height * 1.05f);

            float smallLinePx = line.Height * 1.15f;
            float barReserve = line.Height * 1.3f;
            // This is the height left for info lines after reserving a 1.5 mm gap, 5 mm of bar and
            // the caption below it. A negative value yields zero lines through the clamp below.
            float smallLineAvailablePx = h - insetPx - titleY - Mm(1.5) - Mm(5) - barReserve;
            int flowableSmallLinesAmount = (int)Math.Floor(smallLineAvailablePx / smallLinePx);

            string[] smallLines = [printerName, $"{widthIn:0.##} x {heightIn:0.##} in · {dpi} dpi", "Test label · " + time];

            // Lines are dropped from the end, so the printer name is the last to go.
            var takeTopNLines = smallLines.Take(Math.Clamp(flowableSmallLinesAmount, 0, smallLines.Length));
            foreach (var lineTxt in takeTopNLines)
            {
                g.DrawString(lineTxt, line, ink, new RectangleF(innerX, titleY, innerW, smallLinePx), fit);
                titleY += smallLinePx;
            }
            titleY += Mm(1.5); // gap above the barcode

            // At 300 dpi, 0.33 mm is 3.9 px, which rounds to 4, so the bar is 143 × 4 = 572 px
            // wide.
            int narrow = Math.Max(1, (int)Math.Round(Mm(0.33))); // X-dimension 0.33 mm
            int barW = Code39Width("1048596", narrow);
            // Narrow shrinks one pixel at a time but stops at 1; if the bar is still too wide, the
            // check below skips it.
            while (barW > innerW && narrow > 1)
            {
                barW = Code39Width("1048596", --narrow); // never run off the label
            }
            float availableVertical = (h - insetPx) - titleY - barReserve;
            // The bar takes half the free height when more than 25 mm remain, otherwise all of it,
            // and never more than 12 mm.
            float barH = Math.Min(Mm(12), availableVertical > Mm(25) ? availableVertical * 0.5f : availableVertical);
            if (barH >= Mm(4) && barW <= innerW) // tall enough, and it fits
            {
                // Coordinates are truncated to whole pixels, so each bar edge falls on the pixel
                // grid.
                DrawCode39(g, ink, "1048596", (int)innerX, (int)titleY, narrow, (int)barH);
                titleY += barH + Mm(0.5);
                g.DrawString("1048596", line, ink, new PointF(innerX, titleY));
                titleY += barReserve;
            }

            // Three squares below the text: one-pixel hairlines, a checkerboard and solid
            // black, to judge the print's detail and darkness.
            float square = Math.Min(Mm(10), Math.Min(innerW / 3.4f, h - insetPx - titleY));
            // The squares are left out entirely when each would be 3 mm or smaller.
            if (square > Mm(3))
            {
                float x = innerX;
                // Fills every second pixel column, leaving one-pixel white gaps between them.
                for (int i = 0; i < (int)square; i += 2) // vertical hairlines, one pixel apart
                {
                    g.FillRectangle(ink, x + i, titleY, 1f, square);
                }
                x += square + Mm(2);
                // At 300 dpi, 0.25 mm rounds to 3 px cells; the size never drops below one pixel.
                int cell = Math.Max(1, (int)Math.Round(Mm(0.25)));
                for (int yy = 0; yy < (int)square; yy += cell)
                {
                    for (int xx = 0; xx < (int)square; xx += cell)
                    {
                        // Even row+column parity inks a cell, which gives the alternating pattern.
                        if ((xx / cell + (yy / cell)) % 2 == 0)
                        {
                            g.FillRectangle(ink, x + xx, titleY + yy, cell, cell);
                        }
                    }
                }
                x += square + Mm(2);
                g.FillRectangle(ink, x, titleY, square, square);
            }
        }

        // GDI+ rows may be padded, so they are copied one at a time into a buffer with a stride of
        // exactly w × 4.
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = w * 4;
            var pixels = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + (y * data.Stride), pixels, y * stride, stride);
            }
            return new RasterImage(w, h, pixels, stride) { DpiX = dpi, DpiY = dpi };
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// Seven digits plus the two asterisks make 9 symbols: 9 × 15 + 8 gaps = 143 narrow modules.
    /// </summary>
    internal static int Code39Width(string digits, int narrow)
    {
        int symbols = digits.Length + 2; // with the * * start/stop
        return (((symbols * 15) + (symbols - 1)) * narrow); // 9+6 elements, one gap
    }

    /// <summary>
    /// Nine elements per character, with '1' marking a wide one; only digits and '*' are present,
    /// so any other character makes the lookup throw.
    /// </summary>
    private static readonly Dictionary<char, string> Code39 = new()
    {
        ['0'] = "000110100", ['1'] = "100100001", ['2'] = "001100001", ['3'] = "101100000", ['4'] = "000110001",
        ['5'] = "100110000", ['6'] = "001110000", ['7'] = "000100101", ['8'] = "100100100", ['9'] = "001100100",
        ['*'] = "010010100",
    };

    /// <summary>Elements alternate bar and space, each one narrow or <see cref="WideRatio"/>
    /// narrow wide; characters are separated by one narrow space.</summary>
    internal static void DrawCode39(Graphics g, Brush ink, string digits, int x, int y, int narrow, int height)
    {
        // The asterisks are the start and stop symbols around the digits.
        string text = "*" + digits + "*";
        foreach (char c in text)
        {
            string pattern = Code39[c];
            for (int i = 0; i < pattern.Length; i++)
            {
                int width = (pattern[i] == '1' ? WideRatio : 1) * narrow;
                // Even indexes are bars and are inked; odd ones are spaces and only advance x.
                if (i % 2 == 0)
                {
                    g.FillRectangle(ink, x, y, width, height);
                }
                x += width;
            }
            // Adds the one-narrow gap after each character, the last one included.
            x += narrow;
        }
    }
}
