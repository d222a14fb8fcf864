namespace RalmeRex.Core.Devices;

/// <summary>
/// One decoded scale sample. Weight is the
/// signed, already-scaled number: <c>count × 10^exponent</c>, negated while under-zero.
/// </summary>
public sealed record ScaleReading(double Weight, string Unit, string Status);

/// <summary>A scale worth binding to — the Dymo 0x0922 family's HID weighing usage page.</summary>
public static class UsbScale
{
    /// <summary>
    /// Both constants are already in NormalizeId form, so they compare directly against
    /// HidDeviceInfo fields.
    /// </summary>
    public const string DymoVendorId = "0922";
    public const string ScaleUsagePage = "008d";

    /// <summary>Plausibility guess: the scale usage page, the Dymo vendor id, or "scale" in the product name.</summary>
    public static bool LooksLikeScale(HidDeviceInfo device) =>
        device.UsagePage == ScaleUsagePage || device.VendorId == DymoVendorId ||
        device.Product.Contains("scale", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decode one HID input report. Layout:
    /// byte 1 status; byte 2 unit; byte 3 signed exponent (<c>10^exp</c>);
    /// bytes 4–5 little-endian unsigned count. Null for a report too short to hold a sample.
    /// </summary>
    public static ScaleReading? Parse(ReadOnlySpan<byte> report)
    {
        // Byte 0 is never read; the sample needs bytes 1 to 5.
        if (report.Length < 6) return null;
        var status = report[1] switch
        {
            1 => "fault", 2 => "zero", 3 => "in motion", 4 => "stable", 5 => "under zero",
            6 => "over limit", 7 => "needs calibration", 8 => "needs re-zeroing", _ => "unknown"
        };
        var unit = report[2] switch
        {
            1 => "mg", 2 => "g", 3 => "kg", 11 => "oz", 12 => "lb", _ => "?"
        };
        // Byte 3 is reinterpreted as signed, so 0xFF means exponent -1.
        var exponent = (sbyte)report[3];
        // Example: bytes 4 and 5 of 0x2C, 0x01 give a count of 300; with exponent -1 that is 30.0.
        // Rounding to 4 places removes floating noise from Pow.
        var magnitude = Math.Round((report[4] | report[5] << 8) * Math.Pow(10, exponent), 4);
        // Only status 5 flips the sign; the raw count is unsigned, so "under zero" is the sole
        // source of a negative weight.
        return new ScaleReading(report[1] == 5 ? -magnitude : magnitude, unit, status);
    }
}
