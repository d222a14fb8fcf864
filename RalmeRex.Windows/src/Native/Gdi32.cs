using System.Runtime.InteropServices;

namespace RalmeRex.Windows.Native;

/// <summary>
/// gdi32.dll: el DC de una impresora y lo justo para imprimir mapas de bits en él
/// (documento, páginas, StretchDIBits y las medidas del dispositivo).
/// </summary>
internal static class Gdi32
{
    /// <summary>GetDeviceCaps indices.</summary>
    public const int HORZRES = 8;
    public const int VERTRES = 10;
    public const int LOGPIXELSX = 88;
    public const int LOGPIXELSY = 90;
    public const int PHYSICALWIDTH = 110;
    public const int PHYSICALHEIGHT = 111;
    public const int PHYSICALOFFSETX = 112;
    public const int PHYSICALOFFSETY = 113;

    /// <summary>The colour table holds RGB values.</summary>
    public const uint DIB_RGB_COLORS = 0;
    /// <summary>The source replaces the destination.</summary>
    public const uint SRCCOPY = 0x00CC_0020;
    /// <summary>Uncompressed bitmap.</summary>
    public const uint BI_RGB = 0;
    /// <summary>StretchDIBits' failure value.</summary>
    public const int GDI_ERROR = -1;

    /// <summary>DOCINFOW for StartDoc; a null lpszOutput sends the job to the printer's port.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DOCINFOW
    {
        public int cbSize;
        public string lpszDocName;
        public string? lpszOutput;
        public string? lpszDatatype;
        public uint fwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        /// <summary>Positive: rows are stored bottom-up.</summary>
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// BITMAPINFO with a two-entry colour table, enough for a 1-bit bitmap; 32-bit bitmaps have no
    /// table and the entries are ignored.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] bmiColors;
    }

    /// <summary>
    /// A DC for <paramref name="pwszDevice"/> with driver "WINSPOOL" and the given DEVMODE (or the
    /// driver's defaults when <paramref name="pdm"/> is zero). Zero on failure; DeleteDC frees it.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern nint CreateDCW(string pwszDriver, string pwszDevice, string? pszPort, nint pdm);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern int GetDeviceCaps(nint hdc, int index);

    /// <summary>Returns the print job's id, or a value of zero or less on failure.</summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern int StartDocW(nint hdc, ref DOCINFOW lpdi);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int StartPage(nint hdc);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int EndPage(nint hdc);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int EndDoc(nint hdc);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int AbortDoc(nint hdc);

    /// <summary>Returns the number of scan lines drawn, or 0 / GDI_ERROR on failure.</summary>
    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int StretchDIBits(
        nint hdc, int xDest, int yDest, int DestWidth, int DestHeight,
        int xSrc, int ySrc, int SrcWidth, int SrcHeight,
        byte[] lpBits, ref BITMAPINFO lpbmi, uint iUsage, uint rop);
}
