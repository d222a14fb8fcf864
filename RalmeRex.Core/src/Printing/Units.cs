namespace RalmeRex.Core.Printing;

/// <summary>
/// Units are declared rather than inferred from magnitude. A missing or empty unit means inches.
/// </summary>
public static class Units
{
    /// <summary>
    /// Null and whitespace both end up as "", which means inches. Example: 50.8 mm gives 2 in, and
    /// 5.08 cm gives 2 in.
    /// </summary>
    public static double ToInches(double value, string? units) => (units ?? "in").Trim().ToLowerInvariant() switch
    {
        "mm" => value / 25.4,
        "cm" => value / 2.54,
        "in" or "inch" or "inches" or "" => value,
        _ => throw new ArgumentException($"Unknown units '{units}'. Use in, mm or cm."),
    };
}
