/*
 * Immutable value records holding a printer's details and a named paper size.
 */
namespace RalmeRex.Core.Printing;

public sealed record PrinterSummary(string Name, string Driver, string Port, bool IsDefault, bool IsNetwork, bool IsShared);

public sealed record PaperInfo(string Name, int Id, double WidthIn, double HeightIn);
