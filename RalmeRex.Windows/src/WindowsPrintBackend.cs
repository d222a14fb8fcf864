/*
 * Wraps the Windows print spooler (winspool) behind IPrintBackend: it lists printers, reads
 * per-printer details, status and job queues, clears queues, and spools raw bytes or rendered
 * pages. Native queries follow the usual two-call pattern: first ask for the needed buffer size,
 * then allocate unmanaged memory, fill it and free it in a finally block. ListPrinters keeps a
 * short-lived cache that InvalidateCache empties. Each public per-printer method opens its own
 * PrinterHandle and disposes it before returning. Raw sends choose a spooler datatype from the
 * driver version and the print processor's datatypes unless the caller names one.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Windows.Native;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static RalmeRex.Windows.Native.WinSpool;

namespace RalmeRex.Windows;

/// <summary>
/// <see cref="IPrintBackend"/> against winspool directly.
/// </summary>
public sealed partial class WindowsPrintBackend : IPrintBackend
{
    private readonly ILogger _log;
    private readonly Lock _cacheGate = new();
    /// <summary>
    /// The default tuple has When at DateTime.MinValue and a null Value, so both the initial state
    /// and a reset by InvalidateCache count as a cache miss.
    /// </summary>
    private (DateTime When, IReadOnlyList<PrinterSummary> Value) _cache;
    private PresetStore _presets;

    public WindowsPrintBackend(PresetStore presets, ILogger<WindowsPrintBackend>? logger = null)
    {
        _presets = presets;
        _log = logger ?? (ILogger)NullLogger.Instance;
    }

    // ---- enumeration ---------------------------------------------------

    public IReadOnlyList<PrinterSummary> ListPrinters()
    {
        // The check happens under the lock, but enumeration runs outside it. Two callers that miss
        // together both query the spooler, and the later store wins.
        lock (_cacheGate)
            if (DateTime.UtcNow - _cache.When < TimeSpan.FromSeconds(3) && _cache.Value != null)
                return _cache.Value;

        var list = new List<PrinterSummary>();
        var rows = EnumPrinterInfo2();
        var defaultName = GetDefaultPrinter();
        foreach (var row in rows)
        {
            // Rows without a name are dropped because PrinterRow.From turns a null name into an
            // empty string.
            if (row.Name.Length == 0) continue;
            list.Add(new PrinterSummary(
                Name: row.Name,
                Driver: row.Driver,
                Port: row.Port,
                IsDefault: string.Equals(row.Name, defaultName, StringComparison.OrdinalIgnoreCase),
                IsNetwork: (row.Attributes & 0x10 /*PRINTER_ATTRIBUTE_NETWORK*/) != 0,
                IsShared: (row.Attributes & 0x08 /*PRINTER_ATTRIBUTE_SHARED*/) != 0));
        }
        // Sorting is case-insensitive, so "hp" and "HP Laser" sort together regardless of the
        // spooler's order.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        lock (_cacheGate) _cache = (DateTime.UtcNow, list);
        return list;
    }

    public void InvalidateCache()
    {
        lock (_cacheGate) _cache = default;
    }

    public string? GetDefaultPrinter()
    {
        int needed = 0;
        // The first call passes no buffer only to learn the size. A zero size is read as "no
        // default printer".
        GetDefaultPrinterW(null, ref needed);
        if (needed == 0) return null;
        var buf = new char[needed];
        // The returned count includes the terminating null, so needed - 1 trims it. For example,
        // "Office" reports 7 and yields 6 characters.
        return !GetDefaultPrinterW(buf, ref needed) ? null : new string(buf, 0, needed - 1);
    }

    private static List<PrinterRow> EnumPrinterInfo2()
    {
        // The first call has a zero-length buffer and only reports the byte count for level-2
        // records. A result of 0 means there are no printers.
        EnumPrintersW(6u /*PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS*/, null, 2, IntPtr.Zero, 0, out int needed, out _);
        if (needed == 0) return new List<PrinterRow>();

        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrintersW(6u /*PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS*/, null, 2, buf, needed, out _, out int returned))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not list printers.");

            // Records are read as an array of PRINTER_INFO_2 at fixed stride from the buffer
            // start. The strings they point to live in the same buffer, so PrinterRow.From must
            // copy them before the finally frees it.
            int stride = Marshal.SizeOf<PRINTER_INFO_2>();
            var result = new List<PrinterRow>(returned);
            for (int i = 0; i < returned; i++)
                result.Add(PrinterRow.From(Marshal.PtrToStructure<PRINTER_INFO_2>(buf + i * stride)));
            return result;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static PrinterRow GetInfo2(PrinterHandle printer)
    {
        GetPrinterW(printer.Handle, 2, IntPtr.Zero, 0, out int needed);
        // Unlike enumeration, a zero size here is treated as a failure, because an open handle
        // should always yield one record.
        if (needed == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not query \"{printer.Name}\".");
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetPrinterW(printer.Handle, 2, buf, needed, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not query \"{printer.Name}\".");
            return PrinterRow.From(Marshal.PtrToStructure<PRINTER_INFO_2>(buf));
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// DRIVER_INFO_2 cVersion: 2 = NT4, 3 = modern drivers, 4 = the v4
    /// driver model. Falls back to 3 when the driver cannot be queried.
    /// </summary>
    private static int GetDriverVersion(PrinterHandle printer)
    {
        GetPrinterDriverW(printer.Handle, null, 2, IntPtr.Zero, 0, out int needed);
        if (needed == 0) return 3;
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            // The first field of DRIVER_INFO_2 is cVersion, so reading one Int32 at the buffer
            // start gives the version. A failed second call also falls back to 3.
            return GetPrinterDriverW(printer.Handle, null, 2, buf, needed, out _) ? Marshal.ReadInt32(buf) : 3;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// An unknown processor or any failed query gives an empty list. ChooseDatatype treats an empty
    /// list as permission to use RAW.
    /// </summary>
    private static List<string> GetDatatypes(string? printProcessor)
    {
        if (string.IsNullOrEmpty(printProcessor)) return new List<string>();
        EnumPrintProcessorDatatypesW(null, printProcessor, 1, IntPtr.Zero, 0, out int needed, out _);
        if (needed == 0) return new List<string>();
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrintProcessorDatatypesW(null, printProcessor, 1, buf, needed, out _, out int returned))
                return new List<string>();
            var list = new List<string>(returned);
            for (int i = 0; i < returned; i++)
            {
                // Level-1 datatype records hold one string pointer each, so entry i sits at i *
                // IntPtr.Size.
                IntPtr p = Marshal.ReadIntPtr(buf, i * IntPtr.Size);
                list.Add(Marshal.PtrToStringUni(p) ?? "");
            }
            return list;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // ---- details -------------------------------------------------------

    /// <summary>Decode a winspool.h <c>*_STATUS_*</c> bitmask.</summary>
    private static readonly (uint Bit, string Name)[] PrinterStatusBits =
    [
        (0x0000_0001, "paused"), (0x0000_0002, "error"), (0x0000_0004, "pending-deletion"),
        (0x0000_0008, "paper-jam"), (0x0000_0010, "paper-out"), (0x0000_0020, "manual-feed"),
        (0x0000_0040, "paper-problem"), (0x0000_0080, "offline"), (0x0000_0100, "io-active"),
        (0x0000_0200, "busy"), (0x0000_0400, "printing"), (0x0000_0800, "output-bin-full"),
        (0x0000_1000, "not-available"), (0x0000_2000, "waiting"), (0x0000_4000, "processing"),
        (0x0000_8000, "initializing"), (0x0001_0000, "warming-up"), (0x0002_0000, "toner-low"),
        (0x0004_0000, "no-toner"), (0x0008_0000, "page-punt"), (0x0010_0000, "user-intervention"),
        (0x0020_0000, "out-of-memory"), (0x0040_0000, "door-open"), (0x0080_0000, "server-unknown"),
        (0x0100_0000, "power-save"), (0x0200_0000, "server-offline"), (0x0400_0000, "driver-update-needed"),
    ];

    private static readonly string[] BlockingFlags =
    [
        "error", "paper-jam", "paper-out", "paper-problem", "offline", "not-available",
        "no-toner", "user-intervention", "door-open", "server-offline", "paused", "work-offline",
    ];

    public PrinterDetails GetDetails(string printerName)
    {
        using var printer = PrinterHandle.Open(printerName);
        var info = GetInfo2(printer);

        var driverName = info.Driver;
        var port = info.Port;

        // The same DeviceCaps instance feeds papers, colour, duplex, resolutions and bin names
        // below.
        var dc = new DeviceCaps(printerName, port);
        var papers = dc.Papers();

        PaperInfo? def = null;
        try
        {
            var dm = DevMode.GetDefault(printer);
            // A default paper is taken from the capability list by DEVMODE paper id. Otherwise it
            // is built from the DEVMODE size, which is in tenths of a millimetre, so 2159 x 2794
            // divides by 254 to 8.5 x 11 inches. If no DEVMODE is available, only a Win32Exception
            // is swallowed and DefaultPaper stays null.
            def = papers.FirstOrDefault(p => p.Id == dm.PaperSize)
                  ?? (dm.PaperWidth > 0 && dm.PaperLength > 0
                      ? new PaperInfo("Custom", dm.PaperSize, dm.PaperWidth / 254.0, dm.PaperLength / 254.0)
                      : null);
        }
        catch (Win32Exception e) { _log.LogDebug(e, "No default DEVMODE for {Printer}", printerName); }

        int driverVersion = GetDriverVersion(printer);

        return new PrinterDetails(
            Name: printerName, Driver: driverName, Port: port,
            Location: info.Location, Comment: info.Comment,
            IsDefault: string.Equals(printerName, GetDefaultPrinter(), StringComparison.OrdinalIgnoreCase),
            IsColor: dc.IsColor(), SupportsDuplex: dc.SupportsDuplex(),
            IsXpsDriver: driverVersion >= 4,
            Datatypes: GetDatatypes(info.PrintProcessor),
            Resolutions: dc.Resolutions(), Papers: papers, PaperSources: dc.BinNames(),
            DefaultPaper: def,
            Profile: PrinterProfiles.Guess(printerName, driverName, port),
            Status: BuildStatus(printerName, info));
    }

    public PrinterStatusInfo GetStatus(string printerName)
    {
        using var printer = PrinterHandle.Open(printerName);
        return BuildStatus(printerName, GetInfo2(printer));
    }

    public IReadOnlyList<JobStatusInfo> GetJobs(string printerName)
    {
        using var printer = PrinterHandle.Open(printerName);
        // Level-1 records for up to 999 jobs are read, starting at the first queued job.
        EnumJobsW(printer.Handle, 0, 999, 1, IntPtr.Zero, 0, out int needed, out _);
        if (needed == 0) return Array.Empty<JobStatusInfo>();

        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumJobsW(printer.Handle, 0, 999, 1, buf, needed, out _, out int returned))
                return Array.Empty<JobStatusInfo>();
            int stride = Marshal.SizeOf<JOB_INFO_1>();
            var list = new List<JobStatusInfo>(returned);
            for (int i = 0; i < returned; i++)
            {
                var ji = Marshal.PtrToStructure<JOB_INFO_1>(buf + i * stride);
                // Flags list the set status bits in table order, then any free-text driver status.
                // For example, status 0x90 gives ["printing", "printed"], and Done becomes true.
                var flags = JobStatusBits.Where(b => (ji.Status & b.Bit) != 0).Select(b => b.Name).ToList();
                string? driverStatus = Marshal.PtrToStringUni(ji.pStatus);
                if (!string.IsNullOrWhiteSpace(driverStatus)) flags.Add(driverStatus!.Trim());
                bool done = flags.Contains("printed") || flags.Contains("complete");
                // Failed is set when any of these names appears among the flags. This includes a
                // driver status string that happens to equal one of them, such as "offline".
                bool blocked = flags.Any(f => f is "error" or "offline" or "paper-out" or "blocked"
                                               or "user-intervention" or "deleted");
                list.Add(new JobStatusInfo(
                    JobId: (int)ji.JobId, Printer: printerName,
                    Document: Marshal.PtrToStringUni(ji.pDocument) ?? "",
                    Flags: flags, PagesPrinted: (int)ji.PagesPrinted, TotalPages: (int)ji.TotalPages,
                    Done: done, Failed: blocked));
            }
            return list;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public int ClearQueue(string printerName)
    {
        // Deletion uses this handle, while GetJobs opens and closes its own. The job list is a
        // snapshot, and jobs added afterwards are not touched.
        using var p = PrinterHandle.Open(printerName);
        int n = 0;
        foreach (var j in GetJobs(printerName))
        {
            // The return value counts only jobs the spooler accepted for deletion. Failures are
            // logged with their Win32 error, and the loop continues.
            if (SetJobW(p.Handle, (uint)j.JobId, 0, IntPtr.Zero, 5u /*JOB_CONTROL_DELETE*/)) n++;
            else _log.LogInformation("Could not delete job {Job} on {Printer} (error {Error})",
                j.JobId, printerName, Marshal.GetLastWin32Error());
        }
        return n;
    }

    // ---- raw data ------------------------------------------------------

    public Task<SpoolResult> SendRawAsync(string printerName, byte[] data, RawSendOptions options, CancellationToken ct)
        => Task.Run(() => SendRaw(printerName, data, options), ct);

    private SpoolResult SendRaw(string printerName, byte[] data, RawSendOptions options)
    {
        using var printer = PrinterHandle.Open(printerName);

        string datatype = ChooseDatatype(printer, options.Datatype);

        var doc = new DOC_INFO_1 { pDocName = options.JobName, pOutputFile = options.OutputFile, pDatatype = datatype };
        int job = StartDocPrinterW(printer.Handle, 1, ref doc);
        // This failure is thrown before the try block, so no AbortPrinter runs for a job that was
        // never created.
        if (job <= 0)
            throw new ProtocolException(ErrorCodes.PrintFailed,
                $"The spooler refused the job for \"{printerName}\": {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

        // ended turns true only after EndDocPrinter succeeds. Any earlier exit, thrown or
        // otherwise, makes the finally block abort the spool job.
        bool ended = false;
        long written = 0;
        try
        {
            if (!StartPagePrinter(printer.Handle))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            unsafe
            {
                fixed (byte* p = data)
                {
                    int off = 0;
                    // Data goes out in pieces of at most 64 KiB. For example, 150,000 bytes with
                    // full writes are sent as 65,536, then 65,536, then 18,928.
                    const int Chunk = 64 * 1024;
                    while (off < data.Length)
                    {
                        int len = Math.Min(Chunk, data.Length - off);
                        // The offset advances by the bytes actually written, so a short write
                        // resends the remainder on the next pass. A zero-byte write counts as
                        // failure to avoid looping forever.
                        if (!WritePrinter(printer.Handle, p + off, len, out int w) || w <= 0)
                            throw new Win32Exception(Marshal.GetLastWin32Error(),
                                $"Writing to \"{printerName}\" failed after {written} bytes.");
                        off += w; written += w;
                    }
                }
            }

            // EndPagePrinter's result is not checked. Only EndDocPrinter decides whether the job
            // finished.
            EndPagePrinter(printer.Handle);
            ended = EndDocPrinter(printer.Handle);
            if (!ended)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The spooler could not finish the job.");

            return new SpoolResult(job, written, datatype);
        }
        catch (Win32Exception e)
        {
            // Every native failure surfaces to callers as a ProtocolException with PrintFailed,
            // keeping the Win32Exception as the inner exception.
            throw new ProtocolException(ErrorCodes.PrintFailed, e.Message, e);
        }
        finally
        {
            if (!ended) AbortPrinter(printer.Handle);
        }
    }

    /// <summary>
    /// <paramref name="requested"/> may be a datatype ("XPS_PASS"), "RAW", or
    /// "auto". Auto prefers XPS_PASS on v4 drivers whose processor lists it,
    /// then RAW, then XPS_PASS, and otherwise falls back to RAW.
    /// </summary>
    private string ChooseDatatype(PrinterHandle printer, string? requested)
    {
        // Any explicit datatype is passed through after trimming and upper-casing, so " xps_pass "
        // becomes "XPS_PASS". It is not checked against the processor's list.
        if (!string.IsNullOrWhiteSpace(requested) && !requested.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return requested.Trim().ToUpperInvariant();

        var info = GetInfo2(printer);
        var supported = GetDatatypes(info.PrintProcessor);

        // Tracing the auto rules: a v4 driver listing XPS_PASS and RAW gets XPS_PASS, and a v3
        // driver with the same list gets RAW. A processor listing only XPS_PASS gets XPS_PASS on
        // either version.
        if (GetDriverVersion(printer) >= 4 && supported.Contains("XPS_PASS", StringComparer.OrdinalIgnoreCase))
            return "XPS_PASS";
        if (supported.Count == 0 || supported.Contains("RAW", StringComparer.OrdinalIgnoreCase))
            return "RAW";
        if (supported.Contains("XPS_PASS", StringComparer.OrdinalIgnoreCase))
            return "XPS_PASS";

        // This point is reached only when the list is non-empty and has neither RAW nor XPS_PASS.
        _log.LogWarning("{Printer} lists datatypes {Types}; trying RAW anyway", printer.Name, string.Join(",", supported));
        return "RAW";
    }

    // ---- pixels --------------------------------------------------------

    public Task<PixelResult> PrintPagesAsync(string printerName, IReadOnlyList<IPageSource> pages,
                                             PixelJobOptions options, CancellationToken ct)
        => Task.Run(() => new GdiPagePrinter(_log).Print(printerName, pages, options, ct), ct);

    /// <summary>
    /// Preset lookup is delegated entirely to the PresetStore given to the constructor.
    /// </summary>
    public byte[] LoadPreset(string printerName, string presetName) => _presets.Load(printerName, presetName);

    /// <summary>PRINTER_INFO_2 flattened to managed strings.</summary>
    internal sealed record PrinterRow(string Name, string Driver, string Port, string Comment,
                                     string Location, string? PrintProcessor,
                                     uint Attributes, uint Status, uint Jobs)
    {
        /// <summary>
        /// Every string is copied out of the native buffer at once, because the caller frees that
        /// buffer right after this returns.
        /// </summary>
        public static PrinterRow From(PRINTER_INFO_2 i) => new(
            Name: Marshal.PtrToStringUni(i.pPrinterName) ?? "",
            Driver: Marshal.PtrToStringUni(i.pDriverName),
            Port: Marshal.PtrToStringUni(i.pPortName),
            Comment: Marshal.PtrToStringUni(i.pComment),
            Location: Marshal.PtrToStringUni(i.pLocation),
            PrintProcessor: Marshal.PtrToStringUni(i.pPrintProcessor),
            Attributes: i.Attributes, Status: i.Status, Jobs: i.cJobs);
    }

    /// <summary>
    /// Job status bits are mapped to names in ascending bit order, which sets the order of the
    /// Flags list in GetJobs.
    /// </summary>
    private static readonly (uint Bit, string Name)[] JobStatusBits =
    [
        (0x0000_0001, "paused"), (0x0000_0002, "error"), (0x0000_0004, "deleting"),
        (0x0000_0008, "spooling"), (0x0000_0010, "printing"), (0x0000_0020, "offline"),
        (0x0000_0040, "paper-out"), (0x0000_0080, "printed"), (0x0000_0100, "deleted"),
        (0x0000_0200, "blocked"), (0x0000_0400, "user-intervention"), (0x0000_0800, "restart"),
        (0x0000_1000, "complete"), (0x0000_2000, "retained"), (0x0000_4000, "rendering-locally"),
    ];
}
