using System.Runtime.InteropServices;

namespace RalmeRex.Windows.Native;

/// <summary>
/// winspool.drv: colas de impresión, trabajos, DEVMODE y capacidades del driver, con P/Invoke
/// directo a las funciones W (Unicode).
/// </summary>
internal static class WinSpool
{
    private const string Dll = "winspool.drv";

    /// <summary>DocumentProperties modes (fMode).</summary>
    public const int DM_OUT_BUFFER = 2;
    public const int DM_IN_PROMPT = 4;
    public const int DM_IN_BUFFER = 8;

    /// <summary>What DocumentProperties returns when the user cancels the driver's dialog.</summary>
    public const int IDCANCEL = 2;

    /// <summary>DeviceCapabilities indices (DC_*).</summary>
    public const ushort DC_PAPERS = 2;
    public const ushort DC_PAPERSIZE = 3;
    public const ushort DC_BINS = 6;
    public const ushort DC_DUPLEX = 7;
    public const ushort DC_BINNAMES = 12;
    public const ushort DC_ENUMRESOLUTIONS = 13;
    public const ushort DC_PAPERNAMES = 16;
    public const ushort DC_COLORDEVICE = 32;

    /// <summary>
    /// PRINTER_INFO_2 with every field in the SDK's order. The strings are pointers into the
    /// caller's buffer, so they are read with Marshal.PtrToStringUni before the buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PRINTER_INFO_2
    {
        public nint pServerName;
        public nint pPrinterName;
        public nint pShareName;
        public nint pPortName;
        public nint pDriverName;
        public nint pComment;
        public nint pLocation;
        public nint pDevMode;
        public nint pSepFile;
        public nint pPrintProcessor;
        public nint pDatatype;
        public nint pParameters;
        public nint pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    /// <summary>JOB_INFO_1 as EnumJobs level 1 writes it; the strings point into the same buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JOB_INFO_1
    {
        public uint JobId;
        public nint pPrinterName;
        public nint pMachineName;
        public nint pUserName;
        public nint pDocument;
        public nint pDatatype;
        public nint pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    /// <summary>DOC_INFO_1 for StartDocPrinter; a null pOutputFile sends the job to the port.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DOC_INFO_1
    {
        public string pDocName;
        public string? pOutputFile;
        public string pDatatype;
    }

    /// <summary>
    /// Every handle opened here must later go through ClosePrinter (see PrinterHandle).
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool OpenPrinterW(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool ClosePrinter(nint hPrinter);

    /// <summary>
    /// With fMode 0 it returns the size the driver's DEVMODE needs; otherwise IDOK, IDCANCEL or a
    /// negative value on failure.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern int DocumentPropertiesW(
        nint hWnd, nint hPrinter, string pDeviceName, nint pDevModeOutput, nint pDevModeInput, int fMode);

    /// <summary>
    /// On input pcchBuffer is the buffer's length in characters; on failure it is set to the length
    /// needed, counting the terminating null.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool GetDefaultPrinterW(char[]? pszBuffer, ref int pcchBuffer);

    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool EnumPrintersW(
        uint Flags, string? Name, int Level, nint pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool GetPrinterW(nint hPrinter, int Level, nint pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool GetPrinterDriverW(
        nint hPrinter, string? pEnvironment, int Level, nint pDriverInfo, int cbBuf, out int pcbNeeded);

    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool EnumPrintProcessorDatatypesW(
        string? pName, string pPrintProcessorName, int Level, nint pDatatypes, int cbBuf,
        out int pcbNeeded, out int pcReturned);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool EnumJobsW(
        nint hPrinter, int FirstJob, int NoJobs, int Level, nint pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    /// <summary>With Level 0 and no job buffer, only Command is applied (JOB_CONTROL_*).</summary>
    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool SetJobW(nint hPrinter, uint JobId, int Level, nint pJob, uint Command);

    /// <summary>Returns the new job's id, or 0 when the spooler refuses the job.</summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern int StartDocPrinterW(nint hPrinter, int Level, ref DOC_INFO_1 pDocInfo);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool StartPagePrinter(nint hPrinter);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe bool WritePrinter(nint hPrinter, byte* pBuf, int cbBuf, out int pcWritten);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool EndPagePrinter(nint hPrinter);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool EndDocPrinter(nint hPrinter);

    [DllImport(Dll, ExactSpelling = true, SetLastError = true)]
    public static extern bool AbortPrinter(nint hPrinter);

    /// <summary>
    /// With a null pOutput it returns how many entries the capability has; -1 means the driver
    /// could not answer.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern int DeviceCapabilitiesW(
        string pDevice, string? pPort, ushort fwCapability, nint pOutput, nint pDevMode);
}
