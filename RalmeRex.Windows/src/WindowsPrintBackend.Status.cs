using RalmeRex.Core.Printing;

namespace RalmeRex.Windows;

public sealed partial class WindowsPrintBackend
{
    /// <summary>
    /// PRINTER_ATTRIBUTE_WORK_OFFLINE: the user set "Use Printer Offline". The status bits do not
    /// show it, so it is added as the "work-offline" flag.
    /// </summary>
    private const uint PrinterAttributeWorkOffline = 0x0000_0400;

    /// <summary>Flags that mean the queue cannot reach its printer.</summary>
    private static readonly string[] OfflineFlags = ["offline", "work-offline", "server-offline", "not-available"];

    /// <summary>
    /// The status of one queue from its PRINTER_INFO_2: each set status bit becomes its name from
    /// <see cref="PrinterStatusBits"/>, in bit order. The queue is online unless a flag says it
    /// cannot reach the printer; a paused queue stays online. The summary names the flags that
    /// stop jobs from printing (<see cref="BlockingFlags"/>), else the other flags, else the queue
    /// length, else "ready".
    /// </summary>
    internal static PrinterStatusInfo BuildStatus(string printerName, PrinterRow info)
    {
        var flags = PrinterStatusBits.Where(b => (info.Status & b.Bit) != 0).Select(b => b.Name).ToList();
        if ((info.Attributes & PrinterAttributeWorkOffline) != 0) flags.Add("work-offline");

        var blocking = flags.Where(f => BlockingFlags.Contains(f)).ToList();
        string summary = blocking.Count > 0 ? string.Join(", ", blocking)
            : flags.Count > 0 ? string.Join(", ", flags)
            : info.Jobs > 0 ? $"{info.Jobs} job{(info.Jobs == 1 ? "" : "s")} queued"
            : "ready";

        return new PrinterStatusInfo(
            Name: printerName,
            Online: !flags.Any(f => OfflineFlags.Contains(f)),
            Flags: flags,
            JobsQueued: (int)info.Jobs,
            Summary: summary);
    }
}
