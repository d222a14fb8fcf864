namespace RalmeRex.Core.Printing;

public sealed record PrintOutcome(
    string Printer,
    string Mode,
    IReadOnlyList<int> JobIds,
    int Pages,
    long Bytes,
    string? Language,
    string Status,
    IReadOnlyList<string> Warnings);

/// <summary>Ambient facts about where a print came from, for rules that care about origin.</summary>
public sealed record PrintContext(string? OriginHost);
