/*
 * Shows on a console page the trust policy in force, the installed root and issuing certificates,
 * the revocation lists, and any errors from reading trust files, as rows in four cards. The
 * constructor builds the cards and two buttons and subscribes to the policy's Reloaded event.
 * LoadAsync rebuilds every card's rows from Services.Policy and Services.Crls. It runs when the
 * page refreshes, after a policy reload, and after a manual download. Dispose removes the same
 * delegate it stored in _reloaded.
 */
using System.Security.Cryptography.X509Certificates;
using RalmeRex.Core.Security;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>What this PC trusts and what IT has set. Read-only except for forcing a revocation download.</summary>
internal sealed class SecurityPage : ConsolePage
{
    private readonly KeyValueCard _policy = new() { Heading = "Policy", KeyWidth = 210 };
    private readonly KeyValueCard _trust = new() { Heading = "Trusted certificate authorities", KeyWidth = 210 };
    private readonly KeyValueCard _revocation = new() { Heading = "Revocation", KeyWidth = 210 };
    /// <summary>
    /// Stays hidden until LoadAsync finds at least one trust-file load error.
    /// </summary>
    private readonly KeyValueCard _problems = new() { Heading = "Problems reading trust files", KeyWidth = 210, Visible = false };
    private readonly ThemedButton _refreshCrls;

    public SecurityPage(ConsoleServices services) : base(services)
    {
        var stack = NewStack();
        stack.Controls.Add(_policy);
        stack.Controls.Add(_trust);
        stack.Controls.Add(_revocation);
        stack.Controls.Add(_problems);

        var actions = new ButtonRow();
        // LoadAsync resets Enabled on each load, so the button is usable only when the policy
        // lists at least one revocation-list URL.
        _refreshCrls = actions.Add(new ThemedButton { Text = "Download revocation lists now", Glyph = "\uE72C" });
        var openTrust = actions.Add(new ThemedButton { Text = "Open trust folder", Kind = ButtonKind.Ghost });
        stack.Controls.Add(actions);
        stack.Controls.Add(Note(Services.Policy.PolicyFromBuild
            ? "The policy and the certificate authority are built into this version of the program, so only the pharmacy's own portals can use it. A file on this PC can make the rules stricter, never looser, and nothing here can be changed."
            : "These settings come from IT (policy.json and the trust folders) and can't be changed here."));
        Controls.Add(stack);

        _refreshCrls.Click += async (_, _) =>
        {
            // The button is disabled during the forced download so a second click cannot start
            // another one; finally restores it from the URL count even if the download throws.
            _refreshCrls.Enabled = false;
            try { await Services.Crls.RefreshAsync(force: true); }
            finally { _refreshCrls.Enabled = Services.Policy.Policy.CrlUrls.Count > 0; }
            // If RefreshAsync on Crls throws, the exception leaves the handler after finally and
            // the page is not reloaded.
            await RefreshAsync();
        };
        openTrust.Click += (_, _) =>
        {
            var dirs = Services.Paths.RootTrustDirs;
            // Opens the last entry of RootTrustDirs.
            StatusPage.OpenFolder(dirs[^1]);
        };
        // The delegate is kept in a field because Dispose must remove this same instance; a new
        // lambda there would not match and the subscription would stay.
        _reloaded = () => OnUi(() => _ = RefreshAsync());
        Services.Policy.Reloaded += _reloaded;
    }

    public override string Key => "security";
    public override string Title => "Security";
    public override string Glyph => "\uEA18";
    public override string Subtitle => "Which sites this PC trusts, and the rules IT has set.";
    public override TimeSpan? RefreshEvery => TimeSpan.FromSeconds(15);
    private readonly Action _reloaded;

    protected override Task LoadAsync()
    {
        // Joins items with commas, or returns the given placeholder when the collection is empty.
        string List(IReadOnlyCollection<string> items, string none) =>
            items.Count == 0 ? none : string.Join(", ", items);
        static string OnOff(bool on) => on ? "Yes" : "No";

        var policy = Services.Policy.Policy;
        var store = Services.Policy.Store;
        var now = DateTimeOffset.UtcNow;

        _policy.SetRows(
        [
            new KeyValueCard.Row("Mode", policy.Mode == TrustMode.Strict
                    ? "Strict: only trusted, signed sites; nobody is asked"
                    : "Prompt: trusted sites print; others ask the person at the PC",
                Services.Policy.LoadError is null ? StatusTone.Neutral : StatusTone.Warn,
                Services.Policy.LoadError),

            new KeyValueCard.Row("Policy", Services.Policy.PolicySource,
                Services.Policy.PolicyFromBuild ? StatusTone.Ok : StatusTone.Neutral,
                Services.Policy.PolicyFromBuild
                    ? "The policy is compiled into this build. A file on this PC can make it stricter, never looser."
                    : null),

            .. Services.Policy.PolicyRefusals.Count > 0
                ? new[] { new KeyValueCard.Row("Not applied",
                    "A policy file asked for settings this build does not allow: "
                    + string.Join(", ", Services.Policy.PolicyRefusals), StatusTone.Warn) }
                : Array.Empty<KeyValueCard.Row>(),

            .. Services.Policy.IgnoredOverrides.Count > 0
                ? new[] { new KeyValueCard.Row("Ignored command line", string.Join("  ·  ", Services.Policy.IgnoredOverrides),
                    StatusTone.Warn, "This build carries its own policy and trust, which a command line cannot change.") }
                : Array.Empty<KeyValueCard.Row>(),

            new KeyValueCard.Row("Per-request signing (v1)",
                policy.AllowRequestSigning ? "Accepted from trusted sites" : "Off: trusted sites must use session grants"),
            new KeyValueCard.Row("Longest session grant", $"{policy.MaxGrantMinutes} minutes"),
            new KeyValueCard.Row("Unsigned pages allowed", List(policy.AllowedUnsignedOrigins, "None")),
            new KeyValueCard.Row("Blocked pages", List(policy.BlockedOrigins, "None")),
            new KeyValueCard.Row("Blocked certificates",
                policy.BlockedCertificateFingerprints.Count == 0 ? "None" : $"{policy.BlockedCertificateFingerprints.Count}"),
            new KeyValueCard.Row("Downloads", policy.AllowUrlFetch
                ? "From the page's own site" + (policy.UrlFetchAllowedHosts.Count > 0
                    ? " and " + string.Join(", ", policy.UrlFetchAllowedHosts) : "")
                : "Off"),
            new KeyValueCard.Row("Network printing", policy.AllowRawTcp
                ? "Raw, to ports " + Ranges(policy.RawTcpAllowedPorts)
                : "Off"),
            new KeyValueCard.Row("Print to file", OnOff(policy.AllowPrintToFile)),
            new KeyValueCard.Row("Staff printer settings",
                policy.LockUserSettings ? "Locked: only IT's settings apply" : "Allowed (each Windows account)"),
            new KeyValueCard.Row("Secure connections (wss)", policy.EnableWss ? "On" : "Off (ws://localhost only)"),
            new KeyValueCard.Row("Requests per minute",
                policy.MaxRequestsPerMinute <= 0 ? "Unlimited" : policy.MaxRequestsPerMinute.ToString(System.Globalization.CultureInfo.CurrentCulture)),
        ]);

        // Installed root certificates. One PC can hold a built-in one and ones IT added, so the two
        // are told apart by thumbprint.
        var built = Services.Policy.EmbeddedRootThumbprints;
        // Roots come first, then issuing certificates; a root whose thumbprint matches a built-in
        // one is labelled so it can be told apart from roots IT added.
        var rows = store.Roots.Select(r => Describe(built.Contains(r.Thumbprint) ? "Root (built in)" : "Root", r, now))
            .Concat(store.Intermediates.Select(c => Describe("Issuing", c, now)))
            .ToList();
        // With nothing installed, a single warning row takes the place of the list and names the
        // searched trust folders in its detail.
        _trust.SetRows(rows.Count > 0 ? rows
        :
        [
            new KeyValueCard.Row("None", "No root certificate is installed, so no site can be verified.",
                StatusTone.Warn, string.Join("  ·  ", Services.Paths.TrustDirs)),
        ]);

        // Revocation lists.
        var lists = store.RevocationLists.Select(c =>
        {
            // A list counts as stale only when it has a NextUpdate earlier than now; a list with
            // no NextUpdate shows "(no expiry)" with an Ok tone.
            var stale = c.NextUpdate is { } next && next < now;
            return new KeyValueCard.Row(CommonName(c.Issuer),
                stale ? $"Out of date since {c.NextUpdate!.Value.ToLocalTime():g}" : $"Current until {(c.NextUpdate is { } n ? n.ToLocalTime().ToString("g") : "(no expiry)")}",
                stale ? StatusTone.Warn : StatusTone.Ok,
                $"{c.RevokedSerials.Count} revoked · published {c.ThisUpdate.ToLocalTime():g}");
        }).ToList();
        // The placeholder keeps the card from being empty, and the Downloads row is always added
        // after it.
        if (lists.Count == 0) lists.Add(new KeyValueCard.Row("Lists", "None installed"));
        // Picks the first case that applies: no URLs configured, then the last error, then the
        // last success time, then "Not yet". The warning tone depends only on LastError, even when
        // no URLs are configured.
        lists.Add(new KeyValueCard.Row("Downloads",
            policy.CrlUrls.Count == 0 ? "Not configured (lists are deployed as files)"
            : Services.Crls.LastError is { } error ? error
            : Services.Crls.LastSuccess is { } at ? $"Last downloaded {at.ToLocalTime():g}"
            : "Not yet",
            Services.Crls.LastError is null ? StatusTone.Neutral : StatusTone.Warn,
            policy.CrlUrls.Count == 0 ? null
            : $"Every {policy.CrlRefreshHours} h from {string.Join(", ", policy.CrlUrls)}" +
              (policy.RequireFreshCrl ? " · out-of-date lists are enforced" : "")));
        _revocation.SetRows(lists);
        // The button is enabled only when there is something to download.
        _refreshCrls.Enabled = policy.CrlUrls.Count > 0;

        // Errors are numbered from #1 in the order the store reports them.
        _problems.SetRows(store.LoadErrors.Select((e, i) => new KeyValueCard.Row($"#{i + 1}", e, StatusTone.Warn)).ToList());
        _problems.Visible = store.LoadErrors.Count > 0;

        // Forces a layout pass so the cards resize to their new row counts.
        Controls[0].PerformLayout();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Grades expiry by comparing NotAfter in UTC against now. For example, a certificate ending in
    /// 30 days is Warn with "(renew soon)", one already past is Bad with "(expired)", and anything
    /// 90 or more days out is Neutral.
    /// </summary>
    private static KeyValueCard.Row Describe(string kind, X509Certificate2 c, DateTimeOffset now)
    {
        var until = c.NotAfter.ToUniversalTime();
        var tone = until < now ? StatusTone.Bad : until < now.AddDays(90) ? StatusTone.Warn : StatusTone.Neutral;
        return new KeyValueCard.Row(
            $"{kind}: {c.GetNameInfo(X509NameType.SimpleName, false)}",
            $"Valid until {c.NotAfter:yyyy-MM-dd}" +
            (tone == StatusTone.Bad ? " (expired)" : tone == StatusTone.Warn ? " (renew soon)" : ""),
            tone,
            $"SHA-256 {PemUtil.Sha256Fingerprint(c)}");
    }

    /// <summary>
    /// Compresses a port list by removing duplicates, sorting, and joining runs. For example, 9100,
    /// 515, 9101, 516, 9102, 9100 becomes sorted 515, 516, 9100, 9101, 9102 and prints as "515,
    /// 516, 9100-9102". A run of two prints as a pair, and a run of three or more prints as a
    /// range.
    /// </summary>
    internal static string Ranges(IEnumerable<int> ports)
    {
        var sorted = ports.Distinct().Order().ToList();
        var parts = new List<string>();
        for (var i = 0; i < sorted.Count;)
        {
            var start = i;
            while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1) i++;
            parts.Add(i > start + 1 ? $"{sorted[start]}-{sorted[i]}"
                : i == start + 1 ? $"{sorted[start]}, {sorted[i]}" : $"{sorted[start]}");
            // Steps past the run so the next loop pass begins a new one.
            i++;
        }
        return string.Join(", ", parts);
    }

    private static string CommonName(X500DistinguishedName name)
        => name.EnumerateRelativeDistinguishedNames(true)
            .FirstOrDefault(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.3")
            ?.GetSingleElementValue() ?? name.Name;

    protected override void Dispose(bool disposing)
    {
        // Unhooks from Reloaded so the policy service no longer calls into this disposed page.
        if (disposing) Services.Policy.Reloaded -= _reloaded;
        base.Dispose(disposing);
    }
}
