using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using RalmeRex.Core.Imaging;

namespace RalmeRex.Windows.Calibration;

/// <summary>
/// Renders the position-check label the user measures: tick marks along the edges
/// reading 0, 0.5, 1 … and a title block (heading + printer name, size/DPI/date, the
/// measuring instruction).
/// The top and bottom ticks start at 15% of the width and count as many as fit.
/// </summary>
public static class CalibrationLabel
{
    /// <summary>The full label, title block included.</summary>
    public static RasterImage Render(double widthIn, double heightIn, int dpi, string printerName)
        => Render(widthIn, heightIn, dpi, printerName, title: true);

    /// <summary>
    /// The rules with their readings alone (<paramref name="title"/> false), for thermal
    /// printers: a long title block costs the whole tape and a profile's offset is ~0.5 in.
    /// </summary>
    internal static RasterImage Render(double widthIn, double heightIn, int dpi, string printerName, bool title)
    {
        static string Reading(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

        // Converts millimetres to device pixels at the label's DPI, e.g. 25.4 mm at 203 dpi is 203
        // px.
        float Mm(double mm) => (float)(mm / 25.4 * dpi);

        // At least 64 px per side, so a tiny or zero size still yields a drawable bitmap.
        int w = Math.Max(64, (int)Math.Round(widthIn * dpi));
        int h = Math.Max(64, (int)Math.Round(heightIn * dpi));

        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        bmp.SetResolution(dpi, dpi);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.Half; // pixel-aligned ink
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;

            using var ink = new SolidBrush(Color.Black);
            double hMm = heightIn * 25.4, wMm = widthIn * 25.4;

            // Type scales with the label rather than a fixed print-point size.
            int maxMinorsPerEdge = Math.Clamp((int)(wMm * 0.7 / 6.5), 4, 11);
            // Spacing between top and bottom ticks, capped at 6.5 mm; a 50 mm label gives 35 / 5 =
            // 7, so the cap applies.
            double topTickSpacingMm = Math.Min(6.5, wMm * 0.7 / maxMinorsPerEdge);
            // Reading height is about 42% of the spacing, between 1.4 and 2.8 mm and no more than
            // 7% of the label height.
            double readingMm = Math.Max(1.4, Math.Min(Math.Min(2.8, topTickSpacingMm * 0.42), hMm * 0.07));

            using var font = new Font("Arial", Mm(readingMm), FontStyle.Bold, GraphicsUnit.Pixel);
            double marginMm = Math.Min(6, (maxMinorsPerEdge * 0.5) + 1.0);
            // The side readings must clear the top readings, so their height in millimetres is
            // added to the margin.
            double edgeReadingMm = marginMm + font.Height * 25.4 / dpi;

            // Minor tick marks down each side edge below the title top; their count drops
            // until each is at least 2.2 mm tall.
            int minorsPerEdge = Math.Clamp((int)(hMm * 0.55 / 4), 4, 11);
            // The side ticks start below the top readings, or at 22% of the height, whichever is
            // lower.
            double titleTop = Math.Max(hMm * 0.22, edgeReadingMm + 1.0);
            double maxMinorMm;
            // Each pass drops one tick until the spacing reaches 2.2 mm; the count never falls
            // below 2, so the divisor stays positive.
            do
            {
                maxMinorMm = Math.Min(6, Math.Min(hMm * 0.55 / minorsPerEdge, (hMm - edgeReadingMm - 1.0 - titleTop) / (minorsPerEdge - 0.2)));
            } while (maxMinorMm < 2.2 && minorsPerEdge > 2 && --minorsPerEdge > 0);
            // A very short label can still leave a spacing under 1 mm; this floor keeps ticks and
            // text a visible size.
            maxMinorMm = Math.Max(maxMinorMm, 1.0);
            double minorReadingMm = Math.Max(1.6, Math.Min(3.6, maxMinorMm * 0.65));
            using var minorFont = new Font("Arial", Mm(minorReadingMm), FontStyle.Bold, GraphicsUnit.Pixel);
            double sideReadingInsetMm = Math.Min(8, (minorsPerEdge * 0.5) + 2.5);
            using var right = new StringFormat { Alignment = StringAlignment.Far };

            for (int i = 0; i < minorsPerEdge; i++)
            {
                // Tick i reads i × 0.5, matching the 0, 0.5, 1 … scale in the summary.
                double v = i * 0.5;
                float y = Mm(titleTop + (i * maxMinorMm)), ticklen = Mm(maxMinorMm * 0.8);
                // Ticks step inward from the edge by 0.5 mm each, so the first fully printed one
                // gives the clipped width.
                g.FillRectangle(ink, Mm(v), y, Mm(0.5), ticklen); // left
                g.FillRectangle(ink, w - Mm(v) - Mm(0.5), y, Mm(0.5), ticklen); // right
                g.DrawString(Reading(v), minorFont, ink, Mm(sideReadingInsetMm), y);
                // The right-hand reading is aligned far inside a box ending at the inset,
                // mirroring the left one.
                g.DrawString(Reading(v), minorFont, ink, new RectangleF(0, y, w - Mm(sideReadingInsetMm), ticklen * 2), right);
            }

            // Top and bottom ticks begin 15% in from the left, away from the side ticks in the
            // corners.
            double topTicksStartMm = wMm * 0.15;
            for (int i = 0; i < maxMinorsPerEdge; i++)
            {
                double v = i * 0.5;
                float x = Mm(topTicksStartMm + (i * topTickSpacingMm));
                float ticklen = Mm(topTickSpacingMm * 0.6);

                // Top and bottom ticks step inward the same way along the vertical axis.
                g.FillRectangle(ink, x, Mm(v), ticklen, Mm(0.5));
                g.FillRectangle(ink, x, h - Mm(v) - Mm(0.5), ticklen, Mm(0.5));

                g.DrawString(Reading(v), font, ink, x, Mm(marginMm));
                g.DrawString(Reading(v), font, ink, x, h - Mm(marginMm) - font.Height);
            }

            if (title)
            {
                // The title band starts past the side ticks plus the width of a "0.0" reading, so
                // it covers neither.
                float titleInsetX = Mm(sideReadingInsetMm + 2.0) + g.MeasureString(Reading(0), minorFont).Width;
                float titleInsetY = Mm(edgeReadingMm + 1.5);
                // Title block: heading, printer name, size/DPI/date and the measuring
                // instruction; DrawTitle fits it into the band inside the ticks, shrinking
                // or dropping lines as it must.
                var dimensions = RectangleF.FromLTRB(titleInsetX, titleInsetY, w - titleInsetX, h - titleInsetY);
                // The title sits near 62% of the height; its size runs from wMm/18 mm, held
                // between 2.2 and 5.5 mm, down to 2 mm, and body text no smaller than 1.5 mm.
                DrawTitle(g, ink, dimensions, h * 0.62f, Mm(Math.Max(2.2, Math.Min(5.5, wMm / 18))), Mm(2.0), Mm(1.5), [
                    "Print position check", printerName,
                    $"{widthIn:0.##} x {heightIn:0.##} in  |  {dpi} dpi  |  {DateTime.Now:yyyy-MM-dd}",
                    "Read the first fully visible block on each edge.",
                ]);
            }
        }

        return ToRaster(bmp, dpi);
    }

    /// <summary>Draws the calibration heading and body into <paramref name="area"/>, its top
    /// edge as near <paramref name="preferredTop"/> as fits (descending each ladder until it
    /// fits), each line on its own. Lines that still do not fit are dropped from the end.</summary>
    private static void DrawTitle(Graphics g, Brush ink, RectangleF area, float preferredTop,
        float titlePx, float minTitlePx, float minBodyPx, IReadOnlyList<string> lines)
    {
        // An area with no room, possible on very small labels, draws no title at all.
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        using var format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center };
        // The outer loop drops body lines from the end, down to the heading alone, once every font
        // size has failed.
        for (int detail = lines.Count; detail >= 0; detail--)
        {
            // Fonts shrink by 10% per step; the loop ends once the body font (55% of the heading)
            // would fall under its floor, unless no body is left.
            for (var px = titlePx; px >= minTitlePx && (detail == 0 || px * 0.55f >= minBodyPx); px *= 0.9f)
            {
                using var title = new Font("Arial", px, FontStyle.Bold, GraphicsUnit.Pixel);
                using var body = new Font("Arial", px * 0.55f, FontStyle.Regular, GraphicsUnit.Pixel);
                var titleH = title.GetHeight(g) * 1.3f; // with a margin under the heading
                var bodyH = body.GetHeight(g);
                var blockH = titleH + detail * bodyH;
                var width = g.MeasureString("CALIBRATION", title).Width;
                for (int i = 0; i < detail; i++)
                {
                    width = Math.Max(width, g.MeasureString(lines[i], body).Width);
                }
                if (width > area.Width || blockH > area.Height)
                {
                    continue; // ladder down and try again
                }

                // The clamp keeps the whole block inside the area even when the preferred top
                // would push it past the bottom.
                var y = Math.Clamp(preferredTop, area.Top, area.Bottom - blockH);
                g.DrawString("CALIBRATION", title, ink, new RectangleF(area.Left, y, area.Width, titleH), format);
                for (int i = 0; i < detail; i++)
                {
                    g.DrawString(lines[i], body, ink, new RectangleF(area.Left, y + titleH + (i * bodyH), area.Width, bodyH), format);
                }
                return;
            }
        }
    }

    /// <summary>Renders the surface and returns PNG bytes renderers understand, e.g. for the
    /// settings dialog's preview.</summary>
    public static byte[] ToPng(RasterImage image)
    {
        using var bmp = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        var dst = bmp.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < image.Height; y++)
            {
                // Rows are copied one at a time because the bitmap's stride can differ from the
                // image's.
                Marshal.Copy(image.Pixels, y * image.Stride, dst.Scan0 + (y * dst.Stride), image.Width * 4);
            }
        }
        finally
        {
            bmp.UnlockBits(dst);
        }
        // Without this the PNG holds the default 96 dpi and a renderer would size the page wrong.
        bmp.SetResolution((float)image.DpiX, (float)image.DpiY); // renderers pick the page size by it
        using var mem = new MemoryStream();
        bmp.Save(mem, ImageFormat.Png);
        return mem.ToArray();
    }

    /// <summary>Copies a GDI+ ARGB bitmap into the renderer-neutral surface.</summary>
    internal static RasterImage ToRaster(Bitmap bmp, int dpi)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = bmp.Width * 4;
            var pixels = new byte[stride * bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
            {
                // GDI+ may pad rows; copying only Width × 4 bytes per row gives a tightly packed
                // buffer.
                Marshal.Copy(data.Scan0 + (y * data.Stride), pixels, y * stride, stride);
            }
            return new RasterImage(bmp.Width, bmp.Height, pixels, stride) { DpiX = dpi, DpiY = dpi };
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }
}
