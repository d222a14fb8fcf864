using Microsoft.Extensions.Logging;

namespace RalmeRex.Core.Printing;

/// <summary>One printer's capabilities, defaults, and identity.</summary>
/// <param name="Name">The printer's name as the spooler reports it.</param>
/// <param name="Driver">The installed driver's name.</param>
/// <param name="Port">The port the printer is attached to.</param>
/// <param name="Location">Free-text location from the printer's properties.</param>
/// <param name="Comment">Free-text administrator comment, if any.</param>
/// <param name="IsDefault">True for the one printer the user has marked as the default.</param>
/// <param name="IsColor">True when the driver advertises color output.</param>
/// <param name="SupportsDuplex">True when the driver offers two-sided printing.</param>
/// <param name="IsXpsDriver">True when the driver advertises the XPS datatype.</param>
/// <param name="Datatypes">Datatypes the driver accepts.</param>
/// <param name="Resolutions">Supported resolutions, as <c>[x, y]</c> dpi pairs.</param>
/// <param name="Papers">Paper sizes the driver accepts.</param>
/// <param name="PaperSources">Paper-source bins the driver accepts.</param>
/// <param name="DefaultPaper">The printer's configured default paper size, if any.</param>
/// <param name="Profile">Profile data for the printer, if any.</param>
/// <param name="Status">The printer's queue and online status.</param>
public sealed record PrinterDetails(
    string Name,
    string Driver,
    string Port,
    string Location,
    string Comment,
    bool IsDefault,
    bool IsColor,
    bool SupportsDuplex,
    bool IsXpsDriver,
    IReadOnlyList<string> Datatypes,
    IReadOnlyList<int[]> Resolutions,
    IReadOnlyList<PaperInfo> Papers,
    IReadOnlyList<string> PaperSources,
    PaperInfo? DefaultPaper,
    PrinterProfile? Profile,
    PrinterStatusInfo Status);

/// <summary>The online state and any attention-needed flags for one printer queue.</summary>
/// <param name="Name">The printer's name as the spooler reports it.</param>
/// <param name="Online">True when the queue is online.</param>
/// <param name="Flags">Human-readable problem flags.</param>
/// <param name="JobsQueued">Number of jobs currently waiting in the queue.</param>
/// <param name="Summary">One-line status summary suitable for display in a list.</param>
public sealed record PrinterStatusInfo(
    string Name,
    bool Online,
    IReadOnlyList<string> Flags,
    int JobsQueued,
    string Summary);

/// <summary>A print job's progress snapshot and completion outcome.</summary>
/// <param name="JobId">The spooler-assigned job id.</param>
/// <param name="Printer">The printer the job was submitted to.</param>
/// <param name="Document">The document name the job is printing.</param>
/// <param name="Flags">Human-readable status flags.</param>
/// <param name="PagesPrinted">Pages the spooler reports it has sent to the printer so far.</param>
/// <param name="TotalPages">Total pages in the document, when the spooler reports it.</param>
/// <param name="Done">True once the job has finished.</param>
/// <param name="Failed">True when the job ended in an error rather than a clean finish.</param>
public sealed record JobStatusInfo(
    int JobId,
    string Printer,
    string Document,
    IReadOnlyList<string> Flags,
    int PagesPrinted,
    int TotalPages,
    bool Done,
    bool Failed);

/// <summary>The result of submitting a document to a printer's spooler.</summary>
/// <param name="JobId">The spooler-assigned job id.</param>
/// <param name="BytesSent">Bytes actually written to the spooler.</param>
/// <param name="Datatype">The datatype the document was submitted as.</param>
public sealed record SpoolResult(int JobId, long BytesSent, string Datatype);
