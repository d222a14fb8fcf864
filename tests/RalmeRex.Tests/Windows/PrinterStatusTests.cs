/*
 * Checks that WindowsPrintBackend.BuildStatus turns a printer row's status bits, attributes and
 * queued job count into flags, an online state, a job count and a one-line summary.
 */
using RalmeRex.Windows;

namespace RalmeRex.Tests.Windows;

public sealed class PrinterStatusTests
{
    /// <summary>PRINTER_INFO_2 Status bits and attributes, as the Lab pages, tray and printer.status events read them.</summary>
    [Theory]
    [InlineData(0x0000u, 0u, 0u, "", true, "ready")]
    [InlineData(0x0000u, 0u, 2u, "", true, "2 jobs queued")]
    [InlineData(0x0400u, 0u, 1u, "printing", true, "printing")]
    [InlineData(0x2_0400u, 0u, 0u, "printing,toner-low", true, "printing, toner-low")]
    [InlineData(0x0090u, 0u, 3u, "paper-out,offline", false, "paper-out, offline")]
    [InlineData(0x0001u, 0u, 1u, "paused", true, "paused")]
    [InlineData(0x1000u, 0u, 0u, "not-available", false, "not-available")]
    [InlineData(0x0400u, 0x400u, 0u, "printing,work-offline", false, "work-offline")]
    public void BuildStatusMapsStatusBitsToFlagsOnlineAndSummary(uint status, uint attributes, uint jobs, string flags, bool online, string summary)
    {
        // Only attributes, status and jobs vary between cases. For example, attribute 0x400 on a
        // printing printer adds work-offline, clears online and becomes the whole summary, while
        // two jobs on a ready printer give "2 jobs queued".
        var row = new WindowsPrintBackend.PrinterRow("Zebra", "ZDesigner ZD421", "USB001", "", "", "winprint", attributes, status, jobs);

        var info = WindowsPrintBackend.BuildStatus("Zebra", row);

        Assert.Equal(flags, string.Join(",", info.Flags));
        Assert.Equal(("Zebra", online, (int)jobs, summary), (info.Name, info.Online, info.JobsQueued, info.Summary));
    }
}
