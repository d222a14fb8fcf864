using RalmeRex.Core.Imaging;

namespace RalmeRex.Core.Printing;

/// <summary>
/// An image page. <paramref name="quality"/> fixes how it is scaled — <c>null</c> picks the method per
/// destination (nearest-neighbour for monochrome output, area averaging otherwise).
/// </summary>
public sealed class ImagePage(RasterImage image, ScaleQuality? quality = null) : IPageSource
{
    /// <summary>
    /// Inches come from pixels over DPI per axis, e.g. 1200 px at 300 DPI is 4 in; a zero DPI
    /// yields infinity.
    /// </summary>
    public (double WidthIn, double HeightIn) NaturalSize => (image.Width / image.DpiX, image.Height / image.DpiY);

    /// <summary>
    /// An explicit quality always wins; otherwise monochrome output uses nearest-neighbour and
    /// everything else area averaging.
    /// </summary>
    public RasterImage Render(int widthPx, int heightPx, bool forMonochrome) =>
        ImageOps.Resize(image, widthPx, heightPx, quality ?? (forMonochrome ? ScaleQuality.Nearest : ScaleQuality.Area));
}
