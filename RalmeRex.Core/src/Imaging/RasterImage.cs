namespace RalmeRex.Core.Imaging;

/// <summary>An opaque colour image: 32-bit BGRA, rows padded to <see cref="Stride"/>.
/// Deliberately free of any UI or codec assembly.</summary>
public sealed class RasterImage
{
    public int Width { get; }
    public int Height { get; }
    /// <summary>Bytes per row; at least four per pixel.</summary>
    public int Stride { get; }
    public byte[] Pixels { get; }

    /// <summary>Resolution metadata.</summary>
    public double DpiX { get; init; } = 96;
    public double DpiY { get; init; } = 96;

    public RasterImage(int width, int height, byte[] pixels, int stride)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Stride must hold four bytes per pixel and the buffer must cover every row, so
        // LuminanceAt needs no bounds check.
        if (stride < width * 4 || pixels.Length < stride * height)
            throw new ArgumentException("Pixel buffer is too small for the given dimensions.");

        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels;
    }

    /// <summary>
    /// Shares the same pixel array; writes through either image show in both.
    /// </summary>
    public RasterImage WithDpi(double dpiX, double dpiY) =>
        new(Width, Height, Pixels, Stride) { DpiX = dpiX, DpiY = dpiY };

    /// <summary>
    /// Every byte 0xFF gives opaque white, and the stride is exactly four bytes per pixel.
    /// </summary>
    public static RasterImage CreateWhite(int width, int height, double dpiX = 96, double dpiY = 96)
    {
        var pixels = new byte[width * 4 * height];
        Array.Fill(pixels, (byte)0xFF);
        return new RasterImage(width, height, pixels, width * 4) { DpiX = dpiX, DpiY = dpiY };
    }

    /// <summary>Rec. 601 luma of the pixel over an opaque white background, 0..255.</summary>
    public byte LuminanceAt(int x, int y)
    {
        var i = y * Stride + x * 4;
        int blue = Pixels[i];
        int green = Pixels[i + 1];
        int red = Pixels[i + 2];
        int alpha = Pixels[i + 3];
        // Weights sum to 1000, so white gives exactly 255.
        var luma = (red * 299 + green * 587 + blue * 114) / 1000;
        if (alpha < 255)
            luma = (luma * alpha + 255 * (255 - alpha)) / 255;
        return (byte)luma;
    }
}
