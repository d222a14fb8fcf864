/*
 * Lists the USB devices SetupAPI reports, keeping only those whose instance ID yields a vendor and
 * product ID. Each one is turned into a UsbDeviceInfo with its description and service. Distinct
 * removes entries that compare equal.
 */
using RalmeRex.Core.Devices;
using RalmeRex.Windows.Native;

namespace RalmeRex.Windows.Devices;

/// <summary>USB inventory backed by SetupAPI and the device's instance ID.</summary>
public sealed class WindowsUsbInventory : IUsbInventory
{
    /// <inheritdoc />
    public IReadOnlyList<UsbDeviceInfo> List()
        => SetupApi.UsbDevices()
            .Select(d => (Ids: UsbIds.Parse(d.InstanceId), d))
            .Where(x => x.Ids != null)
            .Select(x => new UsbDeviceInfo(x.Ids!.Value.Vendor, x.Ids.Value.Product, x.d.Description, x.d.Service))
            .Distinct()
            .ToList();
}

internal static class UsbIds
{
    /// <summary>"USB\VID_04A9&PID_2728&MI_00\…" → ("04a9", "2728"), lower-case hex.</summary>
    public static (string Vendor, string Product)? Parse(string instanceId)
    {
        // Upper-casing makes the prefix search case-insensitive; the IDs are lower-cased again on
        // return.
        var s = instanceId.ToUpperInvariant();
        var v = s.IndexOf("VID_", StringComparison.Ordinal);
        var p = s.IndexOf("PID_", StringComparison.Ordinal);
        // Each prefix must be followed by at least four characters, or the ID is rejected as null.
        if (v < 0 || p < 0 || v + 8 > s.Length || p + 8 > s.Length)
        {
            return null;
        }
        return (s.Substring(v + 4, 4).ToLowerInvariant(), s.Substring(p + 4, 4).ToLowerInvariant());
    }
}
