namespace RalmeRex.Core.Printing;

/// <summary>
/// The driver's single OS printing seam.
/// </summary>
public interface IPrintBackend
{
    /// <summary>
    /// The single entry point to OS printing; every method except ListPrinters and
    /// GetDefaultPrinter addresses a queue by its name.
    /// </summary>
    IReadOnlyList<PrinterSummary> ListPrinters();

    /// <summary>The default printer's name.</summary>
    string GetDefaultPrinter();

    /// <summary>
    /// Configured capabilities, as opposed to the live state that GetStatus returns.
    /// </summary>
    PrinterDetails GetDetails(string printerName);

    /// <summary>Live queue status.</summary>
    PrinterStatusInfo GetStatus(string printerName);

    /// <summary>
    /// Jobs currently in the named queue; ClearQueue cancels these and returns how many.
    /// </summary>
    IReadOnlyList<JobStatusInfo> GetJobs(string printerName);

    /// <summary>Cancel the queued jobs; returns the count canceled.</summary>
    int ClearQueue(string printerName);

    /// <summary>Write raw bytes to a printer queue as one job.</summary>
    Task<SpoolResult> SendRawAsync(string printerName, byte[] data, RawSendOptions options, CancellationToken ct);

    /// <summary>Rasterize the given pages and send them as one pixel job.</summary>
    Task<PixelResult> PrintPagesAsync(string printerName, IReadOnlyList<IPageSource> pages, PixelJobOptions options, CancellationToken ct);

    /// <summary>Raw bytes of a built-in command preset.</summary>
    byte[] LoadPreset(string printerName, string presetName);
}
