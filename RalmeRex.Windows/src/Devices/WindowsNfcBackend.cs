using RalmeRex.Core.Devices;

namespace RalmeRex.Windows.Devices;

/// <summary>
/// Combines the PC/SC readers with the ACR122U claimed over WinUSB.
/// </summary>
public sealed class WindowsNfcBackend : INfcBackend
{
    /// <summary>
    /// PC/SC readers come first, then the WinUSB reader if one is present.
    /// </summary>
    public IReadOnlyList<NfcReaderInfo> ListReaders() => PcscReaders.List().Concat(Acr122UsbReader.List()).ToList();

    /// <summary>
    /// Both watchers share one observer and token; the task ends when both loops stop.
    /// </summary>
    public Task WatchAsync(INfcObserver observer, CancellationToken ct) => Task.WhenAll(
        PcscReaders.WatchAsync(observer, ct),
        Acr122UsbReader.WatchAsync(observer, ct));
}
