using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Security;

/// <summary>
/// Pure origin/host matching. A signing-capable certificate is bound to the
/// site that issued it — a dNSName or URI in its subjectAltName — so a valid
/// cert from one school can never sign a request from another, nor from an
/// attacker-controlled page.
/// </summary>
public static class OriginMatcher
{
    /// <summary>
    /// The origins and hostnames a certificate's subjectAltName binds it to.
    /// </summary>
    public sealed record BoundOrigins(
        IReadOnlyList<string> DnsNames,
        IReadOnlyList<string> Uris)
    {
        /// <summary>
        /// A certificate with no dNSName and no URI entries binds no origin.
        /// </summary>
        public bool IsEmpty => DnsNames.Count == 0 && Uris.Count == 0;

        /// <summary>
        /// DNS names are shown as https origins, matching the scheme gate that Matches applies to
        /// dNSName bindings.
        /// </summary>
        public IEnumerable<string> Describe() =>
            Uris.Concat(DnsNames.Select(d => $"https://{d}"));
    }

    /// <summary>Reads the dNSName and URI entries off a certificate.</summary>
    public static BoundOrigins ReadBoundOrigins(X509Certificate2 certificate)
    {
        var dns = new List<string>();
        var uris = new List<string>();
        // The subjectAltName extension OID. A cert without it yields empty lists, not null.
        X509Extension? san = certificate.Extensions["2.5.29.17"];
        if (san is null)
            return new BoundOrigins(dns, uris);

        AsnReader reader = new(san.RawData, AsnEncodingRules.DER);
        // GeneralNames is a single SEQUENCE whose elements carry implicit context tags.
        AsnReader names = reader.ReadSequence();
        while (names.HasData)
        {
            Asn1Tag tag = names.PeekTag();
            // Only [2] dNSName entries are lower-cased. [6] URIs keep their case, since
            // MatchesOriginPattern compares scheme case-insensitively and HostMatches lower-cases
            // the host anyway.
            if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 2)
                dns.Add(names.ReadCharacterString(
                    UniversalTagNumber.IA5String,
                    new Asn1Tag(TagClass.ContextSpecific, 2)).ToLowerInvariant());
            else if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 6)
                uris.Add(names.ReadCharacterString(
                    UniversalTagNumber.IA5String,
                    new Asn1Tag(TagClass.ContextSpecific, 6)));
            else
                names.ReadEncodedValue();
        }
        return new BoundOrigins(dns, uris);
    }

    /// <summary>
    /// Parses an Origin header value into an absolute http/https URI.
    /// Rejects empty values and the non-URL <c>null</c> origin (sent for
    /// sandboxed iframes and file pages).
    /// </summary>
    public static bool TryParseOrigin(string? origin, out Uri? uri)
    {
        uri = null;
        // Browsers send the literal text "null" as the Origin for opaque origins, and it must
        // never be parsed as a host.
        if (string.IsNullOrWhiteSpace(origin) || origin == "null")
            return false;
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out Uri? parsed))
            return false;
        // This rejects other schemes such as file: or ws:, which would otherwise parse as absolute
        // URIs.
        if (parsed.Scheme is not ("http" or "https"))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>
    /// This covers IP loopback addresses as well as "localhost" and any "*.localhost" name, in any
    /// case.
    /// </summary>
    public static bool IsLoopback(Uri origin) =>
        origin.IsLoopback ||
        origin.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        origin.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders an origin as scheme://host[:port] with the host lower-cased
    /// and the default port of the scheme elided, so equal origins compare
    /// equal as strings.
    /// </summary>
    public static string Normalize(Uri origin)
    {
        return origin.IsDefaultPort
            ? $"{origin.Scheme}://{origin.Host.ToLowerInvariant()}"
            : $"{origin.Scheme}://{origin.Host.ToLowerInvariant()}:{origin.Port}";
    }

    /// <summary>
    /// Whether a request origin is allowed for a key with these SAN bindings.
    /// A bound URI that matches the origin allows it. Otherwise a dNSName
    /// must match the origin's host; an https cert does not speak for
    /// arbitrary plain-HTTP origins, so the scheme gate runs first.
    /// </summary>
    public static bool Matches(BoundOrigins bound, Uri origin, bool allowHttp)
    {
        // URI bindings carry their own scheme, so they are tried before the scheme gate. That gate
        // applies only to dNSName bindings.
        foreach (string allowed in bound.Uris)
            if (MatchesOriginPattern(allowed, origin))
                return true;

        // Plain-HTTP origins pass to the dNSName check only when allowHttp is set or the origin is
        // loopback.
        if (origin.Scheme != "https" && !allowHttp && !IsLoopback(origin))
            return false;

        foreach (string dns in bound.DnsNames)
            if (HostMatches(dns, origin.Host))
                return true;
        return false;
    }

    /// <summary>
    /// Matches a bound URI against a request origin. Scheme, effective port
    /// (default port elided), and a single leading "*." label are
    /// understood. The path, query, and fragment of <paramref name="origin"/>
    /// are ignored — an origin is always just scheme://host[:port].
    /// </summary>
    public static bool MatchesOriginPattern(string pattern, Uri origin)
    {
        string normalized = pattern.TrimEnd('/');
        // Uri cannot parse a host that begins with "*", so the label is swapped for a placeholder
        // and swapped back after parsing.
        bool wildcard = normalized.Contains("://*.", StringComparison.Ordinal);
        string candidate = wildcard
            ? normalized.Replace("://*.", "://wildcard-label-placeholder.", StringComparison.Ordinal)
            : normalized;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? bound))
            return false;
        if (!string.Equals(bound.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        if (bound.Port != origin.Port)
            return false;
        // Removing the placeholder leaves the parsed suffix with its leading dot, giving "*.a.edu"
        // again for HostMatches.
        return HostMatches(
            wildcard ? "*" + bound.Host["wildcard-label-placeholder".Length..] : bound.Host,
            origin.Host);
    }

    /// <summary>
    /// Hostname match: exact (case-insensitive) against a bare dNSName entry,
    /// or "*." followed by at least one subdomain label (a bare registrable
    /// domain never satisfies it).
    /// </summary>
    public static bool HostMatches(string pattern, string host)
    {
        pattern = pattern.Trim().TrimEnd('.').ToLowerInvariant();
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        // An IP literal is matched only against an equal IP literal.
        string unbracketed = host.Trim('[', ']');
        // Uri.Host keeps the brackets on IPv6 literals, so they are stripped before parsing. An IP
        // host never matches a wildcard or DNS pattern.
        if (IPAddress.TryParse(unbracketed, out IPAddress? ip))
            return IPAddress.TryParse(
                       pattern.Trim('[', ']'), out IPAddress? patternIp) &&
                   patternIp.Equals(ip);
        if (pattern.StartsWith("*.", StringComparison.Ordinal))
        {
            // The suffix keeps its leading dot, so "*.a.edu" needs ".a.edu" and a bare "a.edu"
            // fails the label check below.
            string suffix = pattern[1..];
            if (!host.EndsWith(suffix, StringComparison.Ordinal))
                return false;
            string label = host[..^suffix.Length];
            // There must be exactly one label: "*.a.edu" matches "x.a.edu" but not "y.x.a.edu".
            return label.Length > 0 && !label.Contains('.', StringComparison.Ordinal);
        }
        return pattern == host;
    }
}
