namespace RalmeRex.Core.Printing;

/// <summary>One entry in the job history log.</summary>
/// <remarks>
/// The agent keeps its own log of what it printed and its outcome. Requester and user are
/// optional.
/// </remarks>
/// <param name="At">When the job finished.</param>
/// <param name="Origin">Who asked, as far as the request reports it.</param>
/// <param name="Site">Which of that origin's sites, if the request said.</param>
/// <param name="User">The on-screen user identity, if the request carried one.</param>
/// <param name="Printer">Printer the job targeted.</param>
/// <param name="Alias">Caller alias for the printer.</param>
/// <param name="Mode">Print mode.</param>
/// <param name="Language">Driver used.</param>
/// <param name="Pages">Pages printed.</param>
/// <param name="Bytes">Bytes sent to the printer.</param>
/// <param name="DurationMs">End-to-end duration.</param>
/// <param name="Status">Outcome of the job.</param>
/// <param name="ErrorCode">Protocol error code when the job failed.</param>
/// <param name="Error">Human-readable error when the job failed.</param>
/// <param name="JobIds">Spool job ids per document, when known.</param>
/// <param name="WarningCount">Number of non-fatal issues encountered along the way.</param>
public sealed record JobRecord(
    DateTimeOffset At,
    string? Origin,
    string? Site,
    string? User,
    string Printer,
    string Alias,
    string Mode,
    string Language,
    int Pages,
    long Bytes,
    long DurationMs,
    string Status,
    string? ErrorCode,
    string? Error,
    IReadOnlyList<int> JobIds,
    int WarningCount);
