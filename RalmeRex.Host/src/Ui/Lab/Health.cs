using RalmeRex.Core.Security;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
/// One thing the person running this PC should know about. The reasons are intentionally not
/// just "trust invalid": each one says what's wrong, what it does to their printing, and what
/// (if anything) they can do about it, since they're the ones who get asked.
/// </summary>
internal sealed record HealthIssue(HealthLevel Level, string Title, string Detail, string? Page = null);

internal sealed record HealthReport(HealthLevel Level, string Summary, IReadOnlyList<HealthIssue> Issues)
{
    public const string MeterValue = "1.048596";

    /// <summary>False only when printing can't work at all, which is when Divergence is the odd one out.</summary>
    public bool MeterLit => Level != HealthLevel.Diverged;

    /// <summary>
    /// Any level other than Stable or Drifting falls to the default, so a new level would read as
    /// "Not ready to print".
    /// </summary>
    public string Headline => Level switch
    {
        HealthLevel.Stable => "Ready to print",
        HealthLevel.Drifting => "Needs attention",
        _ => "Not ready to print",
    };
}

/// <summary>
/// Everything the status page needs, gathered in one place. Kept as data rather than reaching out
/// to Windows itself, so it can be verified on any machine, the way the rest of this is tested.
/// </summary>
internal sealed record HealthInputs
{
    public bool Listening { get; init; }
    public string ListenerState { get; init; } = "";
    public int? Port { get; init; }
    public int Pages { get; init; }

    public TrustMode Mode { get; init; }

    /// <summary>Set when the policy file exists but can't be read; Strict is in effect and this is why.</summary>
    public string? PolicyError { get; init; }

    public int TrustedRoots { get; init; }

    public IReadOnlyList<(string Scope, DateTimeOffset NextUpdate)> StaleCrls { get; init; }
        = [];

    public string? CrlFetchError { get; init; }
    public IReadOnlyList<string> TrustLoadErrors { get; init; } = [];

    public bool HtmlAvailable { get; init; } = true;

    /// <summary>Printer name paired with a plain reason, already translated from Windows's own strings.</summary>
    public IReadOnlyList<(string Printer, string Problem)> PrinterProblems { get; init; } = [];
}

/// <summary>
/// The single question: is printing going to work, and if not, why not?
///
/// Pure on purpose. Every state this describes should have a test that reaches it on a clean
/// install and one that reaches something else, because the failure that would otherwise ship is
/// saying "Stable" when a page can't print or "Diverged" when nothing is wrong.
/// </summary>
internal static class Health
{
    public static HealthReport Evaluate(HealthInputs i)
    {
        var issues = new List<HealthIssue>();

        // The only check that yields Diverged; everything else still lets some printing happen, so
        // it stays at Drifting.
        if (!i.Listening)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Diverged,
                "Not accepting print requests",
                Sentence(i.ListenerState) + " Web pages can't print from this PC until it's resolved.",
                Page: "status"));
        }

        if (i.PolicyError is not null)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                "The policy file can't be read",
                i.PolicyError + " RalmeRex is running in Strict mode until IT fixes it.",
                Page: "security"));
        }

        // Zero roots is reported under both modes, with wording that follows the mode: Strict
        // refuses every page, otherwise pages must ask first.
        if (i.TrustedRoots == 0)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                "No trusted certificate authority",
                i.Mode == TrustMode.Strict
                    ? "No site can be verified, so every page is refused. Install your organisation's root certificate."
                    : "No site can be verified, so pages have to ask before printing. Install your organisation's root certificate.",
                Page: "security"));
        }

        // One issue per stale list, so several expired scopes each get their own entry and all
        // count toward "+N more".
        foreach (var (scope, nextUpdate) in i.StaleCrls)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                "A revocation list is out of date",
                $"The list from {scope} expired {nextUpdate.ToLocalTime():MMM d, h:mm tt}. Revoked site certificates may still be accepted until it's renewed.",
                Page: "security"));
        }

        if (i.CrlFetchError is { } fetchError)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                "Revocation lists can't be downloaded",
                fetchError,
                Page: "security"));
        }

        if (i.TrustLoadErrors.Count > 0)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                "Some trust files couldn't be read",
                i.TrustLoadErrors[0] + (i.TrustLoadErrors.Count > 1 ? $" (and {i.TrustLoadErrors.Count - 1} more)" : ""),
                Page: "security"));
        }

        if (!i.HtmlAvailable)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                "HTML printing is unavailable",
                "The Microsoft Edge WebView2 Runtime isn't installed, so HTML labels and slips can't be printed. "
                + "PDFs, images and raw commands still work.",
                Page: "status"));
        }

        foreach (var (printer, problem) in i.PrinterProblems)
        {
            issues.Add(new HealthIssue(
                HealthLevel.Drifting,
                $"{printer}: {problem}",
                "Jobs wait in the queue until this is fixed at the printer.",
                Page: "printers"));
        }

        // Relies on HealthLevel ordering Stable < Drifting < Diverged, so Max picks the worst
        // issue; reordering the enum would change every report's level.
        var level = issues.Count == 0
            ? HealthLevel.Stable
            : issues.Max(x => x.Level);

        var summary = level == HealthLevel.Stable
            ? $"Listening on ws://localhost:{i.Port}"
              + (i.Pages != 0 ? $"; {i.Pages} page{(i.Pages == 1 ? "" : "s")} connected." : "; no pages connected right now.")
            : issues.First(x => x.Level == level).Title + (issues.Count > 1 ? $" (+{issues.Count - 1} more)" : "");

        return new HealthReport(level, summary, issues);
    }

    /// <summary>
    /// Turns a raw listener state into a sentence: "port in use" becomes "Port in use.". Null or
    /// blank means the listener hasn't reported yet, which is why it never indexes s[0] on an empty
    /// string.
    /// </summary>
    private static string Sentence(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "It is starting up.";
        }

        s = char.ToUpperInvariant(s[0]) + s[1..];
        return s.EndsWith('.') ? s : s + ".";
    }
}
