using System.Runtime.InteropServices;
using RalmeRex.Core.Imaging;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using static RalmeRex.Windows.Native.Pdfium;

namespace RalmeRex.Windows.Rendering;

/// <summary>
/// A PDF opened with PDFium from memory. The bytes stay pinned until <see cref="Dispose"/>,
/// because FPDF_LoadMemDocument reads them in place rather than copying them.
/// </summary>
internal sealed class PdfiumDocument : IPdfDocument
{
    /// <summary>
    /// PDFium is not thread-safe: every call, for any document, goes through this one lock.
    /// </summary>
    internal static readonly Lock Sync = new();

    private static bool _initialized;

    private GCHandle _pin;
    private nint _document;

    public int PageCount { get; }

    private PdfiumDocument(GCHandle pin, nint document, int pageCount)
    {
        _pin = pin;
        _document = document;
        PageCount = pageCount;
    }

    /// <summary>
    /// A PDF PDFium cannot open (damaged, password-protected, not a PDF) is the sender's fault,
    /// so it is a bad request.
    /// </summary>
    public static PdfiumDocument Open(byte[] pdf)
    {
        lock (Sync)
        {
            if (!_initialized)
            {
                FPDF_InitLibrary();
                _initialized = true;
            }

            var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
            var document = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), pdf.Length, null);
            if (document == 0)
            {
                var error = FPDF_GetLastError();
                pin.Free();
                throw new ProtocolException(ErrorCodes.BadRequest, "The PDF could not be opened: " + error switch
                {
                    FPDF_ERR_FILE or FPDF_ERR_FORMAT => "it is damaged or not a PDF.",
                    FPDF_ERR_PASSWORD => "it is password-protected.",
                    FPDF_ERR_SECURITY => "it uses an unsupported security scheme.",
                    _ => $"PDFium error {error}.",
                });
            }
            return new PdfiumDocument(pin, document, FPDF_GetPageCount(document));
        }
    }

    public IPageSource GetPage(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, PageCount);
        lock (Sync)
        {
            var page = LoadPage(index);
            try
            {
                // Points are 1/72 in.
                return new PdfiumPage(this, index, (FPDF_GetPageWidth(page) / 72, FPDF_GetPageHeight(page) / 72));
            }
            finally
            {
                FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>Loads a page; the caller holds <see cref="Sync"/> and closes the page.</summary>
    internal nint LoadPage(int index)
    {
        ObjectDisposedException.ThrowIf(_document == 0, this);
        var page = FPDF_LoadPage(_document, index);
        return page != 0 ? page : throw new ProtocolException(ErrorCodes.BadRequest, $"Page {index + 1} of the PDF could not be read.");
    }

    public void Dispose()
    {
        lock (Sync)
        {
            // Zeroing the handle makes a second Dispose do nothing.
            if (_document == 0) return;
            FPDF_CloseDocument(_document);
            _document = 0;
            _pin.Free();
        }
    }
}

/// <summary>
/// One page of a <see cref="PdfiumDocument"/>. The page is loaded again for each render and
/// closed straight after, so a long document never holds more than one page open.
/// </summary>
internal sealed class PdfiumPage(PdfiumDocument document, int index, (double WidthIn, double HeightIn) size) : IPageSource
{
    public (double WidthIn, double HeightIn) NaturalSize => size;

    /// <summary>
    /// The page is stretched to fill the box over opaque white. For monochrome output
    /// anti-aliasing is off, so edges stay hard for the 1-bit threshold, as nearest-neighbour
    /// scaling does for images.
    /// </summary>
    public RasterImage Render(int widthPx, int heightPx, bool forMonochrome)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(widthPx);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(heightPx);
        var stride = widthPx * 4;
        var pixels = new byte[stride * heightPx];
        var flags = FPDF_ANNOT | FPDF_PRINTING;
        if (forMonochrome) flags |= FPDF_RENDER_NO_SMOOTHTEXT | FPDF_RENDER_NO_SMOOTHIMAGE | FPDF_RENDER_NO_SMOOTHPATH;

        lock (PdfiumDocument.Sync)
        {
            var page = document.LoadPage(index);
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                // BGRA over our own buffer is RasterImage's layout, so nothing is copied after.
                var bitmap = FPDFBitmap_CreateEx(widthPx, heightPx, FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), stride);
                if (bitmap == 0) throw new OutOfMemoryException($"PDFium could not make a {widthPx}x{heightPx} bitmap.");
                try
                {
                    FPDFBitmap_FillRect(bitmap, 0, 0, widthPx, heightPx, 0xFFFFFFFF);
                    FPDF_RenderPageBitmap(bitmap, page, 0, 0, widthPx, heightPx, 0, flags);
                }
                finally
                {
                    FPDFBitmap_Destroy(bitmap);
                }
            }
            finally
            {
                pin.Free();
                FPDF_ClosePage(page);
            }
        }

        return new RasterImage(widthPx, heightPx, pixels, stride) { DpiX = widthPx / size.WidthIn, DpiY = heightPx / size.HeightIn };
    }
}
