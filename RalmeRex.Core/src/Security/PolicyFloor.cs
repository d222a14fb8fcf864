namespace RalmeRex.Core.Security;

/// <summary>
/// A trust-policy file layered over the embedded bundle may add
/// restrictions, never remove them: without this floor a stray or
/// malicious file would silently relax enforcement.
/// </summary>
public static class PolicyFloor
{
    /// <summary>
    /// The candidate with every relaxation replaced by the baseline's value.
    /// Tightenings survive: lowering clock skew, caps, or the rate limit,
    /// dropping ports, hosts, or origins, and adding blocked origins,
    /// fingerprints, and CRL URLs.
    /// </summary>
    public static TrustPolicy StricterOf(TrustPolicy baseline, TrustPolicy candidate)
    {
        // Every field is set explicitly, so any TrustPolicy property not listed here keeps its
        // default value, not either side's value.
        var merged = new TrustPolicy
        {
            // Strict when either side is Strict.
            Mode = baseline.Mode == TrustMode.Strict || candidate.Mode == TrustMode.Strict
                ? TrustMode.Strict
                : TrustMode.Prompt,
            // Origins stay the customizer's to narrow: dropping one only
            // shrinks the trusted set. Matching is not textual containment,
            // so a candidate entry survives only when a baseline entry
            // covers it outright; anything else is dropped.
            AllowedUnsignedOrigins = KeepCovered(
                baseline.AllowedUnsignedOrigins,
                candidate.AllowedUnsignedOrigins,
                OriginCovers),
            AllowHttpOrigins = baseline.AllowHttpOrigins && candidate.AllowHttpOrigins,
            AllowRememberedDecisions = baseline.AllowRememberedDecisions &&
                                       candidate.AllowRememberedDecisions,
            AllowUrlFetch = baseline.AllowUrlFetch && candidate.AllowUrlFetch,
            // Hosts stay narrowable by the candidate: dropping one shrinks
            // the trusted set. A candidate host survives only when a
            // baseline host covers it outright; anything else is dropped.
            UrlFetchAllowedHosts = KeepCovered(
                baseline.UrlFetchAllowedHosts,
                candidate.UrlFetchAllowedHosts,
                HostCovers),
            AllowRawTcp = baseline.AllowRawTcp && candidate.AllowRawTcp,
            RawTcpAllowedPorts = baseline.RawTcpAllowedPorts
                .Intersect(candidate.RawTcpAllowedPorts)
                .Order()
                .ToList(),
            AllowPrintToFile = baseline.AllowPrintToFile && candidate.AllowPrintToFile,
            AllowRequestSigning = baseline.AllowRequestSigning && candidate.AllowRequestSigning,
            RequireOriginBinding = baseline.RequireOriginBinding || candidate.RequireOriginBinding,
            RequireSigningEku = baseline.RequireSigningEku || candidate.RequireSigningEku,
            RequireFreshCrl = baseline.RequireFreshCrl || candidate.RequireFreshCrl,
            LockUserSettings = baseline.LockUserSettings || candidate.LockUserSettings,
            BlockedOrigins = Union(
                baseline.BlockedOrigins, candidate.BlockedOrigins),
            BlockedCertificateFingerprints = Union(
                baseline.BlockedCertificateFingerprints,
                candidate.BlockedCertificateFingerprints),
            CrlUrls = Union(baseline.CrlUrls, candidate.CrlUrls),
            ClockSkewSeconds = Math.Min(
                baseline.ClockSkewSeconds, candidate.ClockSkewSeconds),
            UrlFetchMaxBytes = Math.Min(
                baseline.UrlFetchMaxBytes, candidate.UrlFetchMaxBytes),
            CrlRefreshHours = Math.Min(
                baseline.CrlRefreshHours, candidate.CrlRefreshHours),
            MaxGrantMinutes = Math.Min(
                baseline.MaxGrantMinutes, candidate.MaxGrantMinutes),
            // A non-positive value disables the agent's cap, so a lower
            // positive one is the stricter direction; zero means unset and
            // inherits the other side.
            MaxRequestsPerMinute = Tighter(
                baseline.MaxRequestsPerMinute, candidate.MaxRequestsPerMinute),
            EnableWss = baseline.EnableWss && candidate.EnableWss,
        };
        // The merge is symmetric in the booleans, Min fields and unions. The candidate-only lists
        // are the origins and hosts, which KeepCovered filters, and the ports, which are
        // intersected.
        return merged;
    }

    /// <summary>
    /// One readable line for each setting the floor changed in the
    /// candidate; empty when the candidate already is at least as strict
    /// as the baseline.
    /// </summary>
    public static IReadOnlyList<string> Overrides(
        TrustPolicy baseline, TrustPolicy candidate)
    {
        // Reporting compares against the floored result, so each line names only a setting the
        // floor actually changed.
        TrustPolicy floored = StricterOf(baseline, candidate);
        var records = new List<string>();

        if (floored.Mode != candidate.Mode)
            records.Add($"mode stays {floored.Mode}");
        if (floored.AllowRequestSigning != candidate.AllowRequestSigning)
            records.Add("per-request signing stays off");
        if (floored.AllowRememberedDecisions != candidate.AllowRememberedDecisions)
            records.Add("remembered Allow decisions stay off");
        // List changes are detected by count alone. KeepCovered removes blanks and duplicates as
        // well as uncovered entries, and all of these show up here as "not allowed".
        if (floored.AllowedUnsignedOrigins.Count != candidate.AllowedUnsignedOrigins.Count)
            records.Add(
                $"{candidate.AllowedUnsignedOrigins.Count - floored.AllowedUnsignedOrigins.Count} unsigned origin(s) not allowed");
        if (floored.RequireOriginBinding != candidate.RequireOriginBinding)
            records.Add("origin binding stays required");
        if (floored.RequireSigningEku != candidate.RequireSigningEku)
            records.Add("the signing EKU stays required");
        if (floored.AllowPrintToFile != candidate.AllowPrintToFile)
            records.Add("print to file stays off");
        if (floored.AllowHttpOrigins != candidate.AllowHttpOrigins)
            records.Add("plain-HTTP origins stay off");
        if (floored.AllowUrlFetch != candidate.AllowUrlFetch)
            records.Add("downloading print data stays off");
        if (floored.AllowRawTcp != candidate.AllowRawTcp)
            records.Add("raw network printing stays off");
        if (floored.EnableWss != candidate.EnableWss)
            records.Add("wss stays off");
        // Per Min, a candidate value above the baseline is lowered to the baseline. For example,
        // 120 with a baseline of 60 reports "capped at 60".
        if (floored.MaxGrantMinutes != candidate.MaxGrantMinutes)
            records.Add($"grants stay capped at {floored.MaxGrantMinutes} minutes");
        // With Tighter, a candidate of 0 against a baseline of 30 is reported as staying
        // 30/minute.
        if (floored.MaxRequestsPerMinute != candidate.MaxRequestsPerMinute)
            records.Add(
                $"the rate limit stays {floored.MaxRequestsPerMinute}/minute");
        if (floored.ClockSkewSeconds != candidate.ClockSkewSeconds)
            records.Add($"clock skew stays {floored.ClockSkewSeconds}s");
        if (floored.CrlRefreshHours != candidate.CrlRefreshHours)
            records.Add($"revocation lists stay refreshed every {floored.CrlRefreshHours} hours");
        if (floored.UrlFetchMaxBytes != candidate.UrlFetchMaxBytes)
            records.Add("the download size cap stays");
        if (floored.UrlFetchAllowedHosts.Count != candidate.UrlFetchAllowedHosts.Count)
            records.Add("extra download hosts not allowed");
        if (floored.RawTcpAllowedPorts.Count != candidate.RawTcpAllowedPorts.Count)
            records.Add("extra raw printing ports not allowed");
        if (floored.LockUserSettings != candidate.LockUserSettings)
            records.Add("staff printer settings stay locked");
        if (floored.RequireFreshCrl != candidate.RequireFreshCrl)
            records.Add("up-to-date revocation lists stay required");
        return records;
    }

    /// <summary>
    /// Whether the floor leaves every reported setting of the candidate
    /// unchanged.
    /// </summary>
    public static bool IsAtLeastAsStrict(TrustPolicy baseline, TrustPolicy candidate) =>
        Overrides(baseline, candidate).Count == 0;

    /// <summary>
    /// The stricter of two limits where a non-positive value means no limit.
    /// </summary>
    static int Tighter(int baseline, int candidate)
    {
        // A non-positive value is the agent's disabled marker and is the
        // laxest setting, so a baseline cap survives a candidate 0 and the
        // lower positive cap wins otherwise.
        if (baseline <= 0) return candidate;
        // This is reached only when the baseline is positive. For example, baseline 30 with
        // candidate 0 gives 30, and baseline 30 with candidate 20 gives 20.
        if (candidate <= 0) return baseline;
        return Math.Min(baseline, candidate);
    }
    /// <summary>
    /// Entries are trimmed, blanks are dropped, and values are de-duplicated case-insensitively.
    /// The first spelling seen is kept, and baseline values come first.
    /// </summary>
    static List<string> Union(
        IEnumerable<string> baseline, IEnumerable<string> candidate) =>
        baseline.Concat(candidate)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    /// <summary>
    /// Only candidate entries survive, so the result can never hold an entry the candidate left
    /// out, even one the baseline lists.
    /// </summary>
    static List<string> KeepCovered(
        List<string> baseline, List<string> candidate,
        Func<string, string, bool> covers)
    {
        var kept = new List<string>();
        foreach (string entry in candidate)
        {
            if (string.IsNullOrWhiteSpace(entry))
                continue;
            string trimmed = entry.Trim();
            // Blank baseline entries cover nothing. Baseline entries are trimmed before being
            // compared.
            bool covered = baseline.Any(b =>
                !string.IsNullOrWhiteSpace(b) && covers(b.Trim(), trimmed));
            // Duplicates are removed case-insensitively, so the first spelling in the candidate is
            // kept.
            if (covered &&
                !kept.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                kept.Add(trimmed);
        }
        return kept;
    }

    /// <summary>
    /// Whether the baseline origin covers the candidate. "*" covers any
    /// origin and equal entries cover each other. Otherwise the candidate
    /// must be a concrete origin: it is covered by a baseline origin that
    /// normalizes to the same value, or by a baseline pattern it matches.
    /// </summary>
    static bool OriginCovers(string baseline, string candidate)
    {
        // Only the exact text "*" is a catch-all. Whitespace is already trimmed by KeepCovered.
        if (baseline == "*")
            return true;
        if (string.Equals(baseline, candidate, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!OriginMatcher.TryParseOrigin(candidate, out Uri? request))
            return false; // the candidate is a pattern spanning other origins
        if (!OriginMatcher.TryParseOrigin(baseline, out Uri? baselineOrigin))
            return OriginMatcher.MatchesOriginPattern(baseline, request!);
        return OriginMatcher.Normalize(baselineOrigin!) ==
               OriginMatcher.Normalize(request!);
    }

    /// <summary>
    /// Whether the baseline host covers the candidate: "*" covers any host,
    /// equal entries (case-insensitive) cover each other, and otherwise a
    /// concrete candidate host is covered when it matches the baseline via
    /// HostMatches. A wildcard candidate is never covered that way.
    /// </summary>
    static bool HostCovers(string baseline, string candidate)
    {
        if (baseline == "*" || string.Equals(
                baseline, candidate, StringComparison.OrdinalIgnoreCase))
            return true;
        // A candidate starting with "*" could span many hosts, so only a "*" baseline or an
        // identical baseline entry covers it.
        return !candidate.StartsWith('*') &&
               OriginMatcher.HostMatches(baseline, candidate);
    }
}
