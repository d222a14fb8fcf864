using RalmeRex.Core.Imaging;

namespace RalmeRex.Core.Printing;

/// <summary>
/// A page rotated a multiple of 90° for <see cref="PixelJobOptions.AutoRotate"/> — the inner page is rendered at
/// the transposed size when turned a quarter-turn, then rotated into place.
/// </summary>
public sealed class RotatedPage : IPageSource
{
    private readonly IPageSource _inner;
    private readonly int _degrees;

    /// <summary>Wraps the page, normalising the angle to 0/90/180/270.</summary>
    public RotatedPage(IPageSource inner, int degrees)
    {
        _inner = inner;
        // Double modulo keeps negative angles in range, since C# % keeps the dividend's sign: -90
        // gives -90, then +360 gives 270, then % 360 leaves 270; 450 gives 90.
        _degrees = ((degrees % 360) + 360) % 360;
    }

    /// <summary>
    /// Only 90 and 270 swap axes; 0 and 180 keep the inner page's width and height.
    /// </summary>
    private bool Swaps => _degrees is 90 or 270;

    /// <summary>The inner page's size, transposed when rotated a quarter-turn.</summary>
    public (double WidthIn, double HeightIn) NaturalSize =>
        Swaps ? (_inner.NaturalSize.HeightIn, _inner.NaturalSize.WidthIn) : _inner.NaturalSize;

    /// <summary>
    /// Renders the inner page so that, once rotated, it is <paramref name="widthPx"/> × <paramref name="heightPx"/>.
    /// </summary>
    public RasterImage Render(int widthPx, int heightPx, bool forMonochrome)
    {
        // For a quarter-turn the inner page is asked for the transposed size, so after rotation
        // the result is widthPx × heightPx; e.g. 800×600 requested renders 600×800 first.
        var render = Swaps ? _inner.Render(heightPx, widthPx, forMonochrome) : _inner.Render(widthPx, heightPx, forMonochrome);
        return ImageOps.Rotate(render, _degrees);
    }
}
