using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RalmeRex.Host.Ui;

/// <summary>
/// The application mark, drawn in code: a glowing nixie wisp feeding a printer, on a charcoal tile.
/// </summary>
internal static class AppIcon
{
    public static readonly Color Amber = Color.FromArgb(255, 154, 46);
    private static readonly Color AmberHot = Color.FromArgb(255, 214, 160);
    private static readonly Color Alert = Color.FromArgb(240, 82, 70);
    private static readonly Color AlertHot = Color.FromArgb(255, 196, 188);
    private static readonly Color Paper = Color.FromArgb(237, 232, 226);

    /// <summary>The mark's tile colour.</summary>
    public static readonly Color Tile = Color.FromArgb(28, 24, 22);

    /// <summary>Every raster size the .ico carries.</summary>
    private static readonly int[] IcoSizes = [16, 20, 24, 32, 40, 48, 64, 256];

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>
    /// The caller owns the returned Icon. The cloned copy outlives the destroyed handle.
    /// </summary>
    public static Icon Create(int size = 32, bool attention = false)
    {
        using var bitmap = Render(size, attention);
        var handle = bitmap.GetHicon();
        try
        {
            // Clone detaches the icon from the GDI handle so both can be freed properly.
            return (Icon)Icon.FromHandle(handle).Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    /// <summary>A tray size from the live system, so the glyph stays crisp on any display scale.</summary>
    public static Icon ForTray(bool attention = false) =>
        Create(Math.Max(16, SystemInformation.SmallIconSize.Width), attention);

    /// <summary>
    /// The mark as a single multi-size .ico (PNG-compressed rasters).
    /// </summary>
    public static Icon CreateMulti()
    {
        using var stream = new MemoryStream();
        WriteIco(stream);
        stream.Position = 0;
        return new Icon(stream);
    }

    /// <summary>
    /// Writes the ICO layout in little-endian, as BinaryWriter does: a 6-byte header, one 16-byte
    /// entry per size, then the PNG data. leaveOpen keeps the caller's stream usable, and
    /// CreateMulti rewinds it.
    /// </summary>
    public static void WriteIco(Stream output)
    {
        // ToList renders every size up front, so the count and data lengths are known before the
        // directory is written.
        var entries = IcoSizes.Select(size =>
        {
            using var bitmap = Render(size);
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return (Size: size, Data: png.ToArray());
        }).ToList();

        using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write((ushort)0);           // reserved
        writer.Write((ushort)1);           // type: icon
        writer.Write((ushort)entries.Count);

        // The first image starts right after the directory. With 8 sizes that is 6 + 16 × 8 = 134
        // bytes.
        var offset = 6 + 16 * entries.Count;
        foreach (var (size, data) in entries)
        {
            writer.Write((byte)(size >= 256 ? 0 : size)); // 0 encodes 256
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)0);         // palette
            writer.Write((byte)0);         // reserved
            writer.Write((ushort)1);       // planes
            writer.Write((ushort)32);      // bits per pixel
            // The data length and offset are written as 4-byte ints, as the directory entry
            // requires.
            writer.Write(data.Length);
            writer.Write(offset);
            offset += data.Length;
        }
        foreach (var (_, data) in entries)
            writer.Write(data);
    }

    /// <summary>
    /// The caller must dispose the returned bitmap.
    /// </summary>
    public static Bitmap Render(int size, bool attention = false)
    {
        // GDI+ lines straddle pixel edges at half coordinates; snap glyph parts to whole units so the
        // 16px tray size keeps crisp, distinct strokes instead of a smear.
        float Snap(float value) => (float)Math.Round(value);

        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);
        var s = (float)size;
        // At 20 px and below, the LED is dropped and the wisp and tip use fixed pixel widths
        // instead of scaling with size.
        var tiny = size <= 20;
        var glow = attention ? Alert : Amber;
        var hot = attention ? AlertHot : AmberHot;

        // Charcoal tile with an amber edge.
        using (var tile = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, s - 1f, s - 1f), s * 0.22f))
        {
            using (var fill = new SolidBrush(Tile)) g.FillPath(fill, tile);
            using var edge = new Pen(Color.FromArgb(tiny ? 150 : 120, glow), Math.Max(1f, s / 28f));
            g.DrawPath(edge, tile);
        }

        // Printer: the sheet on top, the rounded body, and the output sheet below.
        var left = s * 0.36f;
        // At 32 px: left = 11.52, right = 28.16, trayTop = 9.6. The top sheet starts at Snap(11.52
        // + 16.64 × 0.2 = 14.848) = 15.
        var right = s * 0.88f;
        var trayTop = s * 0.30f;
        using (var paper = new SolidBrush(Paper))
        {
            g.FillRectangle(paper, Snap(left + (right - left) * 0.20f), Snap(trayTop),
                Snap((right - left) * 0.6f), Snap(s * 0.14f));
            using var body = Theme.RoundedRect(
                new RectangleF(Snap(left), Snap(trayTop + s * 0.16f), Snap(right - left), Snap(s * 0.26f)),
                s * 0.05f);
            g.FillPath(paper, body);
            g.FillRectangle(paper, Snap(left + (right - left) * 0.20f), Snap(trayTop + s * 0.36f),
                Snap((right - left) * 0.6f), Snap(s * 0.22f));
        }
        // The output slot in charcoal, and ruled lines on the sheet at larger sizes.
        using (var opening = new SolidBrush(Tile))
        {
            // Drawn after the lower sheet so the slot covers the sheet's top edge.
            g.FillRectangle(opening, Snap(left + (right - left) * 0.20f), Snap(trayTop + s * 0.36f),
                Snap((right - left) * 0.6f), Math.Max(1f, Snap(s * 0.04f)));
            // Ruled lines only appear from 32 px upward.
            if (size >= 32)
            {
                using var guide = new Pen(Color.FromArgb(110, Tile), Math.Max(1f, s / 64f));
                for (var line = 0; line < 2; line++)
                {
                    var lineY = trayTop + s * (0.45f + line * 0.055f);
                    g.DrawLine(guide, left + (right - left) * 0.28f, lineY,
                        left + (right - left) * (line == 0 ? 0.72f : 0.6f), lineY);
                }
            }
        }
        // The power LED on the larger sizes.
        if (!tiny)
        {
            using var led = new SolidBrush(glow);
            var radius = s * 0.035f;
            g.FillEllipse(led, right - (right - left) * 0.2f - radius, trayTop + s * 0.23f - radius,
                radius * 2f, radius * 2f);
        }

        // Nixie wisp: a curve from the glowing tip to the printer's left edge; small sizes get a
        // thinner stroke with a single halo.
        var ground = new PointF(s * 0.22f, s * 0.24f);
        var neck = new PointF(left + 0.5f, trayTop + s * 0.29f);
        using (var wisp = new GraphicsPath())
        {
            wisp.AddBezier(ground.X, ground.Y,
                ground.X, neck.Y + s * 0.04f, ground.X + s * 0.02f, neck.Y,
                neck.X, neck.Y);
            Glow(g, wisp, tiny ? 1.6f : s / 13f, tiny ? 1 : 3, glow, hot);

            // Electrode tip, glowing at the start of the wisp.
            using var tip = new GraphicsPath();
            var tipRadius = tiny ? 2.2f : s * 0.095f;
            tip.AddEllipse(ground.X - tipRadius, ground.Y - tipRadius, tipRadius * 2f, tipRadius * 2f);
            Glow(g, tip, tiny ? 1f : s / 24f, tiny ? 1 : 3, glow, hot, fill: true);
        }

        return bitmap;
    }

    /// <summary>Soft halos under a crisp hot core; a single halo for the tiny glyph.</summary>
    private static void Glow(Graphics g, GraphicsPath path, float width, int halos, Color glow, Color hot, bool fill = false)
    {
        // Outer halos are drawn first so the narrower, stronger ones land on top. With 3 halos,
        // halo 3 has alpha 40 at 3.4 × width, halo 2 has 70 at 2.6 ×, and halo 1 has 100 at 1.8 ×.
        // A single halo uses alpha 90 at 1.8 ×.
        for (var halo = halos; halo >= 1; halo--)
        {
            using var pen = new Pen(Color.FromArgb(halos == 1 ? 90 : 40 + (halos - halo) * 30, glow),
                width * (1f + halo * 0.8f))
            { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawPath(pen, path);
        }
        // The fill goes under the core stroke, so the hot outline stays visible on filled shapes.
        if (fill)
        {
            using var brush = new SolidBrush(glow);
            g.FillPath(brush, path);
        }
        using var core = new Pen(hot, width)
        { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawPath(core, path);
    }
}
