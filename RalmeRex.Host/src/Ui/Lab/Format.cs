using System.Globalization;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>Small formatting helpers shared by the console's tabs.</summary>
internal static class Format
{
    /// <summary>Millimetres with at most two decimals in the current culture: 12.7, not 12.70.</summary>
    public static string Mm(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
}
