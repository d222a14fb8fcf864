/*
 * Reshapes images for labels. Rotate turns a four-byte-per-pixel RasterImage by quarter turns.
 * Resize resamples it with one of three modes. FitWithin picks one scale factor and passes the
 * work to Resize. TrimWhite crops a 1-bit MonoBitmap to its set pixels and returns where the crop
 * sat in the source. Rotate, Resize and FitWithin return the source object itself when no change
 * is needed, so callers may get their input back.
 */
namespace RalmeRex.Core.Imaging;

/// <summary>The operations that shape an image for a label: turn it, fit it to a width, throw away its blank space.</summary>
public static class ImageOps
{
    /// <summary>Rotates by a multiple of 90 degrees.</summary>
    public static RasterImage Rotate(RasterImage src, int degrees)
    {
        // Folds negative angles into range: -90 becomes ((-90 % 360) + 360) % 360 = 270.
        degrees = ((degrees % 360) + 360) % 360;
        if (degrees == 0) return src;
        if (degrees is not (90 or 180 or 270)) throw new ArgumentException("Rotation must be a multiple of 90 degrees.", nameof(degrees));
        bool swap = degrees != 180;
        int w = swap ? src.Height : src.Width;
        int h = swap ? src.Width : src.Height;
        // The output is packed with stride w * 4, whatever stride the source had.
        var dst = new byte[w * 4 * h];
        for (int y = 0; y < src.Height; y++)
            for (int x = 0; x < src.Width; x++)
            {
                (int nx, int ny) = degrees switch
                {
                    90 => (src.Height - 1 - y, x),
                    180 => (src.Width - 1 - x, src.Height - 1 - y),
                    _ => (y, src.Width - 1 - x),
                };
                // Copies one four-byte pixel. For a 90 degree turn of a source 3 rows tall, pixel
                // (0,0) lands at (2,0), the top right.
                System.Buffer.BlockCopy(src.Pixels, y * src.Stride + x * 4, dst, ny * w * 4 + nx * 4, 4);
            }
        // A quarter turn swaps the axes, so the horizontal and vertical DPI swap too.
        return new(w, h, dst, w * 4) { DpiX = swap ? src.DpiY : src.DpiX, DpiY = swap ? src.DpiX : src.DpiY };
    }

    /// <summary>Scales to an exact size.</summary>
    /// <remarks><paramref name="quality"/> defaults to bilinear; <see cref="ScaleQuality.Nearest"/> is available for line art, and <see cref="ScaleQuality.Area"/> averages when shrinking (it blends as bilinear when enlarging).</remarks>
    public static RasterImage Resize(RasterImage src, int width, int height, ScaleQuality quality = ScaleQuality.Bilinear)
    {
        // Returns the same instance when the size already matches, with no copy.
        if (width == src.Width && height == src.Height) return src;
        var dst = new byte[width * 4 * height];
        // Source pixels per output pixel on each axis; a value above 1 means that axis shrinks.
        double sx = (double)src.Width / width, sy = (double)src.Height / height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = y * width * 4 + x * 4;
                if (quality == ScaleQuality.Nearest)
                {
                    // The clamp keeps rounded sample positions inside the last column and row.
                    int ix = Math.Min(src.Width - 1, (int)(x * sx)), iy = Math.Min(src.Height - 1, (int)(y * sy));
                    System.Buffer.BlockCopy(src.Pixels, iy * src.Stride + ix * 4, dst, o, 4);
                    continue;
                }
                // Area averaging is used only when at least one axis shrinks; otherwise the pixel
                // falls through to bilinear.
                if (quality == ScaleQuality.Area && (sx > 1 || sy > 1))
                {
                    // The box of source pixels this output pixel covers, at least one pixel wide.
                    int bx0 = (int)(x * sx), by0 = (int)(y * sy);
                    // For a width of 10 shrunk to 4, sx = 2.5, so output x = 1 covers source
                    // columns 2 to 4.
                    int bx1 = Math.Min(src.Width, Math.Max(bx0 + 1, (int)Math.Ceiling((x + 1) * sx)));
                    int by1 = Math.Min(src.Height, Math.Max(by0 + 1, (int)Math.Ceiling((y + 1) * sy)));
                    int n = (bx1 - bx0) * (by1 - by0);
                    for (int c = 0; c < 4; c++)
                    {
                        long sum = 0;
                        for (int yy = by0; yy < by1; yy++)
                            for (int xx = bx0; xx < bx1; xx++) sum += src.Pixels[yy * src.Stride + xx * 4 + c];
                        // Adding n / 2 rounds the average to the nearest value instead of
                        // truncating it.
                        dst[o + c] = (byte)((sum + n / 2) / n);
                    }
                    continue;
                }
                // Pixel centres are aligned; Math.Max clamps the -0.5 shift at the top and left
                // edges when enlarging.
                double fx = Math.Max(0, (x + 0.5) * sx - 0.5), fy = Math.Max(0, (y + 0.5) * sy - 0.5);
                // Near the last row or column the second sample is clamped, so the edge blends
                // with itself.
                int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, src.Width - 1), y1 = Math.Min(y0 + 1, src.Height - 1);
                double tx = fx - x0, ty = fy - y0;
                for (int c = 0; c < 4; c++)
                {
                    double a = src.Pixels[y0 * src.Stride + x0 * 4 + c] * (1 - tx) + src.Pixels[y0 * src.Stride + x1 * 4 + c] * tx;
                    double b = src.Pixels[y1 * src.Stride + x0 * 4 + c] * (1 - tx) + src.Pixels[y1 * src.Stride + x1 * 4 + c] * tx;
                    dst[o + c] = (byte)Math.Round(a * (1 - ty) + b * ty);
                }
            }
        // The DPI scales with the size on each axis.
        return new(width, height, dst, width * 4) { DpiX = src.DpiX * width / src.Width, DpiY = src.DpiY * height / src.Height };
    }

    /// <summary>Resizes proportionally so the image fits inside the given width and height, never scaling past 100% unless asked.</summary>
    public static RasterImage FitWithin(RasterImage src, int maxWidth, int maxHeight, bool allowUpscale, ScaleQuality quality)
    {
        // The smaller ratio makes both sides fit: 800x400 into 400x400 gives f = 0.5 and 400x200.
        double f = Math.Min((double)maxWidth / src.Width, (double)maxHeight / src.Height);
        if (!allowUpscale) f = Math.Min(f, 1);
        // A factor within 1e-4 of 1 skips resampling.
        if (Math.Abs(f - 1) < 1e-4) return src;
        // Every dimension stays at least one pixel.
        return Resize(src, Math.Max(1, (int)Math.Round(src.Width * f)), Math.Max(1, (int)Math.Round(src.Height * f)), quality);
    }

    /// <summary>Cuts a dithered image down to its ink.</summary>
    public static (MonoBitmap Image, int X, int Y) TrimWhite(MonoBitmap src)
    {
        // left starts past the last column and right at -1, so the first set pixel moves both.
        int top = 0, bottom = src.Height - 1, left = src.Width, right = -1;
        while (top <= bottom && RowEmpty(src, top)) top++;
        // A bitmap with no ink becomes a blank 1x1 bitmap at 0,0.
        if (top > bottom) return (new(1, 1), 0, 0);
        while (RowEmpty(src, bottom)) bottom--;
        for (int y = top; y <= bottom; y++)
            for (int x = 0; x < src.Width; x++)
                if (src[x, y]) { left = Math.Min(left, x); right = Math.Max(right, x); }
        // The left edge rounds down to a byte boundary.
        left &= ~7;
        // The width runs from the rounded-down left edge, so up to seven blank columns may remain
        // on the left: left = 13 becomes 8.
        var dst = new MonoBitmap(right - left + 1, bottom - top + 1);
        for (int y = 0; y < dst.Height; y++)
            for (int x = 0; x < dst.Width; x++)
                dst[x, y] = src[x + left, y + top];
        // The returned X and Y are the crop's offset in the source, so drawing it there keeps the
        // ink in place.
        return (dst, left, top);
    }

    private static bool RowEmpty(MonoBitmap m, int y)
    {
        // Compares whole packed bytes, including any bits past Width in the last byte.
        var row = m.Row(y);
        for (int i = 0; i < row.Length; i++) if (row[i] != 0) return false;
        return true;
    }
}
