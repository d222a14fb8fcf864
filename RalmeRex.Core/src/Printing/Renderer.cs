using RalmeRex.Core.Imaging;

namespace RalmeRex.Core.Printing;

/// <summary>Document rasterization and HTML/PDF conversion.</summary>
public interface IDocumentRenderer
{
    /// <summary>Open a PDF document for rasterization.</summary>
    IPdfDocument OpenPdf(byte[] pdf);

    /// <summary>Decode an image to a raster.</summary>
    RasterImage DecodeImage(byte[] data);

    /// <summary>
    /// Render an HTML string or URL to PDF bytes at the given page size (inches) and margins
    /// (inches).
    /// </summary>
    Task<byte[]> HtmlToPdfAsync(string htmlOrUrl, bool isUrl, double widthIn, double heightIn, Margins marginsIn, CancellationToken ct);
}

/// <summary>A loaded PDF document.</summary>
public interface IPdfDocument : IDisposable
{
    /// <summary>
    /// Valid page indices run from 0 to PageCount - 1.
    /// </summary>
    int PageCount { get; }

    /// <summary>One page by index (0-based).</summary>
    IPageSource GetPage(int index);
}

/// <summary>A page with natural inch dimensions and a rasterizer.</summary>
public interface IPageSource
{
    /// <summary>Natural (width, height) in inches.</summary>
    (double WidthIn, double HeightIn) NaturalSize { get; }

    /// <summary>Render into a width × height pixel box.</summary>
    RasterImage Render(int widthPx, int heightPx, bool forMonochrome);
}
