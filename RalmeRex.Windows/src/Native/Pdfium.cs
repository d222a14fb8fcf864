using System.Runtime.InteropServices;

namespace RalmeRex.Windows.Native;

/// <summary>
/// pdfium.dll (NuGet bblanchon.PDFium.Win32): only the calls that open a PDF from memory, size
/// its pages and draw one into a bitmap. PDFium is not thread-safe, so callers serialize every
/// call through one lock.
/// </summary>
internal static class Pdfium
{
    private const string Dll = "pdfium.dll";

    /// <summary>FPDF_ERR_*, as FPDF_GetLastError reports them.</summary>
    public const uint FPDF_ERR_FILE = 2;
    public const uint FPDF_ERR_FORMAT = 3;
    public const uint FPDF_ERR_PASSWORD = 4;
    public const uint FPDF_ERR_SECURITY = 5;

    /// <summary>Page rendering flags for FPDF_RenderPageBitmap.</summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_PRINTING = 0x800;
    public const int FPDF_RENDER_NO_SMOOTHTEXT = 0x1000;
    public const int FPDF_RENDER_NO_SMOOTHIMAGE = 0x2000;
    public const int FPDF_RENDER_NO_SMOOTHPATH = 0x4000;

    /// <summary>FPDFBitmap_BGRA: four bytes per pixel, blue, green, red, alpha.</summary>
    public const int FPDFBitmap_BGRA = 4;

    [DllImport(Dll)]
    public static extern void FPDF_InitLibrary();

    /// <summary>The buffer must stay valid, and unmoved, until FPDF_CloseDocument.</summary>
    [DllImport(Dll)]
    public static extern nint FPDF_LoadMemDocument(nint dataBuf, int size, [MarshalAs(UnmanagedType.LPStr)] string? password);

    [DllImport(Dll)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Dll)]
    public static extern int FPDF_GetPageCount(nint document);

    [DllImport(Dll)]
    public static extern nint FPDF_LoadPage(nint document, int pageIndex);

    /// <summary>Width in points (1/72 in), page rotation included.</summary>
    [DllImport(Dll)]
    public static extern double FPDF_GetPageWidth(nint page);

    /// <summary>Height in points (1/72 in), page rotation included.</summary>
    [DllImport(Dll)]
    public static extern double FPDF_GetPageHeight(nint page);

    /// <summary>A bitmap over the caller's buffer (<paramref name="firstScan"/>), which
    /// FPDFBitmap_Destroy leaves alone.</summary>
    [DllImport(Dll)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    /// <summary><paramref name="color"/> is 8888 ARGB.</summary>
    [DllImport(Dll)]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Dll)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    [DllImport(Dll)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Dll)]
    public static extern void FPDF_ClosePage(nint page);

    [DllImport(Dll)]
    public static extern void FPDF_CloseDocument(nint document);
}
