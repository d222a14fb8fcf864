/*
 * Enumerates HID interfaces through SetupAPI using metadata-only handles and opens a chosen one
 * for overlapped, report-sized reads. List builds each HidDeviceInfo from attributes, capabilities
 * and descriptor strings. The InputReportLength it records is what Open checks and what HidStream
 * uses to size each read. A device whose capabilities could not be read therefore has length 0 and
 * cannot be opened.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeRex.Core.Devices;
using RalmeRex.Windows.Native;
using Microsoft.Win32.SafeHandles;

namespace RalmeRex.Windows.Devices;

/// <summary>HID over SetupAPI + overlapped reads. Writing a report is not implemented — ours are receive-only.</summary>
public sealed class WindowsHidBackend : IHidBackend
{
    public IReadOnlyList<HidDeviceInfo> List()
    {
        Hid.HidD_GetHidGuid(out var guid);
        var devices = new List<HidDeviceInfo>();
        foreach (var path in SetupApi.InterfacePaths(guid))
        {
            // Metadata only: asking for read+write on a claimed interface can fail where a metadata handle opens fine.
            using var handle = Kernel32.Open(path, 0, share: false);
            if (handle.IsInvalid) continue;

            // Size must be set before the call. Devices whose attributes cannot be read are
            // skipped.
            var attributes = new Hid.HIDD_ATTRIBUTES { Size = Marshal.SizeOf<Hid.HIDD_ATTRIBUTES>() };
            if (!Hid.HidD_GetAttributes(handle, ref attributes)) continue;

            // Null when the preparsed data or caps cannot be read. The usage fields then become
            // empty strings and the report length becomes 0.
            var caps = Capabilities(handle);
            devices.Add(new HidDeviceInfo
            {
                VendorId = attributes.VendorID.ToString("x4", System.Globalization.CultureInfo.InvariantCulture),
                ProductId = attributes.ProductID.ToString("x4", System.Globalization.CultureInfo.InvariantCulture),
                UsagePage = caps?.UsagePage.ToString("x4", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Usage = caps?.Usage.ToString("x4", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                InputReportLength = caps?.InputReportByteLength ?? 0,
                Serial = HidString(handle, Hid.HidD_GetSerialNumberString),
                Manufacturer = HidString(handle, Hid.HidD_GetManufacturerString),
                Product = HidString(handle, Hid.HidD_GetProductString),
                Path = path,
            });
        }
        return devices;
    }

    public IHidStream Open(HidDeviceInfo device)
    {
        if (device.InputReportLength <= 0) throw new InvalidOperationException("the device has no input reports");

        var handle = Kernel32.Open(device.Path, 0xC0000000u, true);
        if (handle.IsInvalid)
        {
            // A collection may grant write to nobody while still answering reads; only writes would fail.
            handle.Dispose();
            // The retry keeps the same sharing flag and asks for a narrower access mask.
            handle = Kernel32.Open(device.Path, 0x80000000u, true);
        }
        if (handle.IsInvalid)
        {
            // The last error is captured before Dispose can overwrite it.
            var error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            handle.Dispose();
            throw error;
        }
        return new HidStream(handle, device.InputReportLength);
    }

    private static Hid.HIDP_CAPS? Capabilities(SafeFileHandle handle)
    {
        if (!Hid.HidD_GetPreparsedData(handle, out var preparsed)) return null;
        // The preparsed data is freed in every case after the caps are copied out.
        try { return Hid.HidP_GetCaps(preparsed, out var caps) == Hid.HIDP_STATUS_SUCCESS ? caps : null; }
        finally { Hid.HidD_FreePreparsedData(preparsed); }
    }

    /// <summary>HidD_GetProductString and friends write null-terminated UTF-16 into a caller buffer.</summary>
    private static string HidString(SafeFileHandle handle, StringGetter getter)
    {
        // 256 bytes hold at most 128 UTF-16 characters, including the terminator.
        var buffer = new byte[256];
        if (!getter(handle, buffer, buffer.Length)) return "";
        // The whole buffer is decoded and then cut at the first NUL. If there is none, all 128
        // characters are kept before trimming.
        var text = System.Text.Encoding.Unicode.GetString(buffer);
        var terminator = text.IndexOf('\0', StringComparison.Ordinal);
        return (terminator < 0 ? text : text[..terminator]).Trim();
    }

    private sealed class HidStream : IHidStream
    {
        private readonly FileStream _stream;
        private int _reportLength;

        public HidStream(SafeFileHandle handle, int reportLength)
        {
            _reportLength = reportLength;
            // With bufferSize 0 every read goes straight to the device. isAsync makes the reads
            // overlapped, so waiting for a report holds no thread.
            _stream = new FileStream(handle, FileAccess.Read, bufferSize: 0, isAsync: true);
        }

        public async Task<byte[]> ReadReportAsync(CancellationToken ct)
        {
            var buffer = new byte[_reportLength];
            var read = await _stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            // A read of zero bytes means the handle no longer delivers data and is reported as a
            // disconnect.
            if (read <= 0) throw new IOException("The device was disconnected.");
            // A short report is copied down to its actual length, while a full one is returned
            // without copying.
            return read == buffer.Length ? buffer : buffer[..read];
        }

        public void Dispose() => _stream.Dispose();
    }

    private delegate bool StringGetter(SafeFileHandle handle, byte[] buffer, int length);
}
