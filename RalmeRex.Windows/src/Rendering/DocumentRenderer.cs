using RalmeRex.Core.Imaging;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Windows.Calibration;

namespace RalmeRex.Windows.Rendering;

/// <summary>
/// The Windows document renderer: PDF through PDFium, images through GDI+ (System.Drawing),
/// HTML through <see cref="WebView2HtmlRenderer"/>, which must outlive this renderer.
/// </summary>
public sealed class DocumentRenderer(WebView2HtmlRenderer html) : IDocumentRenderer
{
    /// <summary>The document keeps its own pinned reference to <paramref name="pdf"/>.</summary>
    public IPdfDocument OpenPdf(byte[] pdf) => PdfiumDocument.Open(pdf);

    /// <summary>
    /// Any format GDI+ reads (PNG, JPEG, GIF, BMP, TIFF …), first frame only, with the file's
    /// own resolution. Data GDI+ cannot read is a bad request.
    /// </summary>
    public RasterImage DecodeImage(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            using var bitmap = new Bitmap(stream);
            // ToRaster converts through 32bppArgb, which is RasterImage's BGRA byte order.
            return CalibrationLabel.ToRaster(bitmap, 96).WithDpi(bitmap.HorizontalResolution, bitmap.VerticalResolution);
        }
        catch (ArgumentException ex)
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "The image could not be decoded: " + ex.Message, ex);
        }
    }

    /// <summary>The page size given here wins over any CSS @page size.</summary>
    public Task<byte[]> HtmlToPdfAsync(string htmlOrUrl, bool isUrl, double widthIn, double heightIn, Margins marginsIn, CancellationToken ct) =>
        html.RenderAsync(htmlOrUrl, isUrl, preferCssPage: false, widthIn, heightIn, marginsIn, ct);
}
