using System.Collections.Generic;
using System.Globalization;
using RalmeRex.Core.Protocol;
using System.Text.Json.Serialization;

namespace RalmeRex.Core.Devices;

/// <summary>One HID interface as enumerated.</summary>
public sealed record HidDeviceInfo
{
    public required string VendorId { get; init; }
    public required string ProductId { get; init; }
    /// <summary>
    /// Optional descriptor fields default to empty rather than null, so comparisons like
    /// HidSelector.Matches never meet a null.
    /// </summary>
    public string UsagePage { get; init; } = "";
    public string Usage { get; init; } = "";
    public string Serial { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Product { get; init; } = "";
    public int InputReportLength { get; init; }
    /// <summary>
    /// Kept out of JSON output; the path is only what Open needs to reach the device, not part of
    /// the reported identity.
    /// </summary>
    [JsonIgnore]
    public string Path { get; init; } = "";
}

/// <summary>Backend-neutral USB HID enumeration and stream boundary.</summary>
public interface IHidBackend
{
    IReadOnlyList<HidDeviceInfo> List();
    IHidStream Open(HidDeviceInfo device);
}

/// <summary>A device's input-report stream.</summary>
public interface IHidStream : IDisposable
{
    /// <summary>One input report.</summary>
    Task<byte[]> ReadReportAsync(CancellationToken ct);
}

/// <summary>Which HID interface to open.</summary>
public sealed record HidSelector(
    string VendorId,
    string ProductId,
    string? UsagePage = null,
    string? Serial = null)
{
    /// <summary>Whether <paramref name="device"/> is the interface named (usage page optional, serial optional).</summary>
    public bool Matches(HidDeviceInfo device) =>
        device.VendorId == VendorId && device.ProductId == ProductId &&
        (string.IsNullOrEmpty(UsagePage) || device.UsagePage == UsagePage) &&
        (string.IsNullOrEmpty(Serial) || string.Equals(device.Serial, Serial, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lowercase 4-digit hex id; accepts an optional <c>0x</c> prefix and 1–4 hex digits.</summary>
    public static string NormalizeId(string value)
    {
        // A null value is treated as empty, so it fails the length check below with a BadRequest
        // rather than throwing a null reference.
        var text = (value ?? "").Trim().ToLowerInvariant();
        if (text.StartsWith("0x", StringComparison.Ordinal)) text = text[2..];
        // Length is checked before parsing so that over-long input is rejected even when it is
        // valid hex, e.g. "10922".
        if (text.Length is < 1 or > 4 || !int.TryParse(text, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out var n))
        {
            throw new ProtocolException(ErrorCodes.BadRequest,
                $"\"{value}\" is not a USB vendor/product id (hex, e.g. 0922).");
        }
        // Zero-padding makes ids compare by plain string equality: "0x922", "922" and "0922" all
        // become "0922".
        return n.ToString("x4", CultureInfo.InvariantCulture);
    }

    /// <summary>Build a selector from a wire descriptor, normalizing ids.</summary>
    public static HidSelector Create(string vendorId, string productId, string? usagePage = null, string? serial = null) =>
        new(NormalizeId(vendorId), NormalizeId(productId),
            string.IsNullOrWhiteSpace(usagePage) ? null : NormalizeId(usagePage),
            string.IsNullOrWhiteSpace(serial) ? null : serial.Trim());

    /// <summary>
    /// Prints as vendor:product, e.g. "0922:8003"; usage page and serial are left out.
    /// </summary>
    public override string ToString() => $"{VendorId}:{ProductId}";
}
