using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Security;

/// <summary>
/// X.509 Name Constraints (RFC 5280 section 4.2.1.10) — only the DNS-name
/// part. A CA cert may carry this extension to bound which hostnames the
/// certificates it issues are allowed to speak for. If such a constraint
/// were ignored, a CA issued for "example.edu" could sign a certificate for
/// "google.com" that a strict client trusts outright.
/// </summary>
/// <remarks>
/// The .NET 10 framework exposes no helper for this extension —
/// <c>X509ExtensionCollection</c> only auto-decodes a fixed list of OIDs —
/// so the value is decoded by hand.
/// </remarks>
public sealed record NameConstraints(
    IReadOnlyList<string> Permitted,
    IReadOnlyList<string> Excluded)
{
    /// <summary>
    /// The Name Constraints extension OID; the indexer on Extensions looks it up by this dotted
    /// string.
    /// </summary>
    private const string Oid = "2.5.29.30";

    /// <summary>
    /// Reads the extension off a CA cert. Null when the cert carries none,
    /// which is the overwhelming common case.
    /// </summary>
    public static NameConstraints? From(X509Certificate2 ca)
    {
        // The indexer returns null when the cert has no extension with this OID, so From returns
        // null rather than an empty constraint set.
        X509Extension? extension = ca.Extensions[Oid];
        return extension is null ? null : Parse(extension.RawData);
    }

    /// <summary>
    /// Parses the ASN.1 value. Subtrees tagged [0] are permitted, all others
    /// excluded. From each GeneralSubtree only the base is kept, and only
    /// when it is a [2] dNSName or a [6] uniformResourceIdentifier, lower-cased;
    /// any other base and the minimum / maximum fields are skipped.
    /// </summary>
    public static NameConstraints Parse(byte[] der)
    {
        var permitted = new List<string>();
        var excluded = new List<string>();

        // The outer SEQUENCE holds up to two optional tagged fields, [0] permittedSubtrees and [1]
        // excludedSubtrees, in that order.
        AsnReader outer = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        while (outer.HasData)
        {
            Asn1Tag tag = outer.PeekTag();
            // Any tag other than [0] is treated as excluded, so an unexpected tag adds
            // restrictions and never widens the permitted set.
            List<string> target = tag.TagValue == 0 ? permitted : excluded;
            // The expected tag is rebuilt from the peeked tag number so that ReadSequence accepts
            // the implicit context tag instead of a universal SEQUENCE.
            AsnReader subtrees = outer.ReadSequence(new Asn1Tag(
                TagClass.ContextSpecific, tag.TagValue, isConstructed: true));
            while (subtrees.HasData)
            {
                // Each GeneralSubtree is its own SEQUENCE: a base GeneralName, then optional
                // minimum and maximum.
                AsnReader subtree = subtrees.ReadSequence();
                Asn1Tag name = subtree.PeekTag();
                if (name.TagClass == TagClass.ContextSpecific &&
                    name.TagValue is 2 or 6)
                {
                    // The tag number must be carried into the read, because ReadCharacterString
                    // checks the implicit tag against the one it is given.
                    // Entries are lower-cased so that the Ordinal comparisons in Within act
                    // case-insensitively on ASCII hostnames.
                    target.Add(subtree.ReadCharacterString(
                        UniversalTagNumber.IA5String,
                        new Asn1Tag(TagClass.ContextSpecific, name.TagValue)).ToLowerInvariant());
                }
                else
                {
                    // Other GeneralName kinds, such as IP or directory names, are consumed whole
                    // so the reader stays aligned on the next field.
                    subtree.ReadEncodedValue();
                }
                // minimum and maximum are skipped.
                while (subtree.HasData)
                    subtree.ReadEncodedValue();
            }
        }
        return new NameConstraints(permitted, excluded);
    }

    /// <summary>
    /// Whether a hostname falls inside the permitted set and outside every
    /// excluded one. An empty permitted set permits the whole hostname
    /// namespace minus the excluded entries, per RFC 5280 4.2.1.10.
    /// </summary>
    public bool Allows(string host)
    {
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        // A wildcard host is checked by its base domain, so "*.a.edu" is tested as "a.edu", and
        // is also refused when an exclusion lies under that base, since it covers those names.
        var wildcard = host.StartsWith("*.", StringComparison.Ordinal);
        if (wildcard)
            host = host[2..];
        // Exclusions are checked first and override any permitted match.
        if (Excluded.Any(e => Within(host, e) || wildcard && e.EndsWith("." + host, StringComparison.Ordinal)))
            return false;
        return Permitted.Count == 0 || Permitted.Any(p => Within(host, p));
    }

    /// <summary>
    /// RFC 5280 matching: ".x" matches any subdomain (not x itself),
    /// "x" matches x and any subdomain of it.
    /// </summary>
    private static bool Within(string host, string constraint)
    {
        // A leading dot gives subdomain-only matching: ".a.edu" matches "x.a.edu" but not "a.edu".
        if (constraint.StartsWith('.'))
            return host.EndsWith(constraint, StringComparison.Ordinal);
        // Prefixing the dot keeps a label boundary, so "a.edu" matches "x.a.edu" but never
        // "xa.edu".
        return host == constraint ||
               host.EndsWith("." + constraint, StringComparison.Ordinal);
    }
}
