/*
 * An enum that JSON serialization writes and reads by member name, not by number.
 */
using System.Text.Json.Serialization;

namespace RalmeRex.Core.Printing;

/// <summary>Coarse printer category.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PrinterKind>))]
public enum PrinterKind
{
    Unknown,
    ThermalLabel,
    ColorLabel,
    Receipt,
    Office,
    Virtual,
}
