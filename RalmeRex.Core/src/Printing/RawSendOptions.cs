namespace RalmeRex.Core.Printing;

/// <summary>Parameters for a RAW job.</summary>
public sealed record RawSendOptions(string JobName, string Datatype, string? OutputFile, TimeSpan Timeout);
