/*
 * Turns a printer's status flags, online state and queue length into one short title and a tone
 * for the console. Describe tests its cases in a fixed order and returns on the first match, so
 * faults outrank offline, offline outranks paused, and a queue count only shows when nothing else
 * applies.
 */
using RalmeRex.Core.Printing;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
/// What a printer's status flags mean to a person printing a page.
/// </summary>
internal static class PrinterStatusText
{
    public static (string Title, StatusTone Tone) Describe(PrinterStatusInfo status)
    {
        // Flag names are compared case-insensitively; a printer flagged both "paper-out" and
        // "offline" reports only the paper.
        if (status.Flags.Contains("paper-out", StringComparer.OrdinalIgnoreCase))
        {
            return ("Out of labels or paper", StatusTone.Bad);
        }
        if (status.Flags.Contains("paper-jam", StringComparer.OrdinalIgnoreCase))
        {
            return ("Paper jam", StatusTone.Bad);
        }
        if (status.Flags.Contains("door-open", StringComparer.OrdinalIgnoreCase))
        {
            return ("Cover open", StatusTone.Bad);
        }
        if (status.Flags.Contains("no-toner", StringComparer.OrdinalIgnoreCase))
        {
            return ("Out of ink or toner", StatusTone.Bad);
        }
        if (status.Flags.Contains("user-intervention", StringComparer.OrdinalIgnoreCase)
            || status.Flags.Contains("paper-problem", StringComparer.OrdinalIgnoreCase)
            || status.Flags.Contains("error", StringComparer.OrdinalIgnoreCase))
        {
            return ("Needs attention", StatusTone.Bad);
        }
        // Online being false is enough on its own, even with no flags set.
        if (!status.Online || status.Flags.Contains("offline", StringComparer.OrdinalIgnoreCase)
            || status.Flags.Contains("not-available", StringComparer.OrdinalIgnoreCase))
        {
            return ("Offline", StatusTone.Warn);
        }
        if (status.Flags.Contains("paused", StringComparer.OrdinalIgnoreCase))
        {
            return ("Paused", StatusTone.Warn);
        }
        if (status.Flags.Contains("printing", StringComparer.OrdinalIgnoreCase)
            || status.Flags.Contains("busy", StringComparer.OrdinalIgnoreCase)
            || status.Flags.Contains("io-active", StringComparer.OrdinalIgnoreCase))
        {
            return ("Printing", StatusTone.Ok);
        }
        if (status.JobsQueued > 0)
        {
            // For example, one queued job reads "1 job waiting" and three read "3 jobs waiting".
            return ($"{status.JobsQueued} job{(status.JobsQueued == 1 ? "" : "s")} waiting", StatusTone.Neutral);
        }
        return ("Ready", StatusTone.Ok);
    }
}
