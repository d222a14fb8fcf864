/*
 * Turns a BGRA raster into a 1-bit bitmap by comparing each pixel's luminance, taken over white,
 * with a threshold. The comparison is done directly, against a 4×4 Bayer offset, or with error
 * diffusion. Error diffusion uses Atkinson or Floyd–Steinberg weights over three rolling float
 * rows of carried error. Invert flips each output decision without changing how error is diffused.
 */
namespace RalmeRex.Core.Imaging;

public sealed record MonoOptions
{
    /// <summary>
    /// Luminance at or below this value yields true; Convert clamps it to 0..255 first.
    /// </summary>
    public int Threshold { get; init; } = 128;
    public DitherMode Dither { get; init; } = DitherMode.None;
    /// <summary>Invert so that light pixels become black. Off by default.</summary>
    public bool Invert { get; init; } = false;
}

/// <summary>Converts to true 1-bit; the dither runs directly on luminance.</summary>
public static class Monochrome
{
    /// <summary>
    /// Holds each value 0..15 once; a cell's offset from the threshold is (value − 7.5) × 16.
    /// </summary>
    private static readonly int[,] Bayer4 =
    {
        { 0, 8, 2, 10 },
        { 12, 4, 14, 6 },
        { 3, 11, 1, 9 },
        { 15, 7, 13, 5 },
    };

    public static MonoBitmap Convert(RasterImage source, MonoOptions? options = null)
    {
        options ??= new MonoOptions();
        var threshold = Math.Clamp(options.Threshold, 0, 255);
        var mono = new MonoBitmap(source.Width, source.Height);

        switch (options.Dither)
        {
            case DitherMode.None:
                // Luminance 128 with threshold 128 gives true, because the comparison includes
                // equality.
                for (var y = 0; y < source.Height; y++)
                    for (var x = 0; x < source.Width; x++)
                        mono[x, y] = (source.LuminanceAt(x, y) <= threshold) != options.Invert;
                break;

            case DitherMode.Ordered:
                for (var y = 0; y < source.Height; y++)
                    for (var x = 0; x < source.Width; x++)
                    {
                        // Bayer offset of ±120 around the threshold.
                        var adjusted = threshold + (Bayer4[y & 3, x & 3] - 7.5) * 16.0;
                        mono[x, y] = (source.LuminanceAt(x, y) <= adjusted) != options.Invert;
                    }
                break;

            default:
                // Every mode other than None and Ordered, Atkinson included, ends up in error
                // diffusion.
                ErrorDiffuse(source, mono, threshold, options);
                break;
        }

        return mono;
    }

    private static void ErrorDiffuse(RasterImage source, MonoBitmap mono, int threshold, MonoOptions options)
    {
        var width = source.Width;
        var height = source.Height;

        // Three rolling rows with a two-pixel margin each side
        var rows = new float[3][];
        for (var i = 0; i < 3; i++)
            rows[i] = new float[width + 4];

        var atkinson = options.Dither == DitherMode.Atkinson;

        for (var y = 0; y < height; y++)
        {
            // Each buffer holds the error carried into its row, with column x at index x + 2, so
            // spills past either edge land in the margins without bounds checks.
            var current = rows[y % 3];
            var next = rows[(y + 1) % 3];
            var later = rows[(y + 2) % 3];
            Array.Clear(later);

            for (var x = 0; x < width; x++)
            {
                var value = source.LuminanceAt(x, y) + current[x + 2];
                var black = value <= threshold;
                mono[x, y] = black != options.Invert;

                // Error is what the rounding lost: a value of 100 becomes black and leaves +100 to
                // spread, while 200 becomes white and leaves −55.
                var error = value - (black ? 0f : 255f);
                if (atkinson)
                {
                    // Six eighths of the error are passed on and the remaining two eighths are
                    // dropped.
                    var share = error / 8f;
                    current[x + 3] += share;
                    current[x + 4] += share;
                    next[x + 1] += share;
                    next[x + 2] += share;
                    next[x + 3] += share;
                    later[x + 2] += share;
                }
                else
                {
                    // Weights of 7, 3, 5 and 1 sixteenths sum to one, so all error is kept; an
                    // error of +100 sends 43.75 to the right-hand pixel.
                    current[x + 3] += error * 7f / 16f;
                    next[x + 1] += error * 3f / 16f;
                    next[x + 2] += error * 5f / 16f;
                    next[x + 3] += error * 1f / 16f;
                }
            }

            // Cleared so this buffer starts empty when it comes round again as the row two ahead.
            Array.Clear(current);
        }
    }
}
