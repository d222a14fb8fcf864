/*
 * Decides whether a PEM bundle can vouch for a connecting origin. It picks a leaf and reads its
 * fingerprint, names and bound origins, then runs the checks in a fixed order: policy block list,
 * validity dates, chain building to locally installed roots, per-issuer CRL revocation, CA name
 * constraints, the optional signing EKU and origin binding. The first failing check returns its
 * status and message, and only a bundle that passes all of them is Trusted. Every result produced
 * after parsing carries the leaf details, so callers can show them whatever the outcome.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using RalmeRex.Core.Pki;

namespace RalmeRex.Core.Security;

/// <summary>Result of validating an origin certificate.</summary>
public sealed record CertificateValidation(
    CertificateStatus Status,
    string Message,
    X509Certificate2? Leaf = null,
    string? Fingerprint = null,
    string? CommonName = null,
    string? Organization = null,
    IReadOnlyList<string>? BoundOrigins = null)
{
    /// <summary>
    /// Only Trusted counts; WrongUsage, OriginMismatch and every other status are treated as
    /// untrusted.
    /// </summary>
    public bool IsTrusted => Status == CertificateStatus.Trusted;
}

/// <summary>Validates an origin certificate against the local trust store and policy.</summary>
public sealed class CertificateValidator
{
    /// <summary>
    /// The store supplies the roots, intermediates and CRLs, while the policy supplies the block
    /// list and the Require switches; both are assigned only in the constructor.
    /// </summary>
    private TrustStore _store;
    private TrustPolicy _policy;
    private readonly TimeProvider _clock;

    /// <summary>Creates a validator over the supplied trust store and policy, reading the
    /// current time from <paramref name="clock"/> (defaults to the system clock; pass an
    /// injected <see cref="TimeProvider"/> for testability).</summary>
    public CertificateValidator(TrustStore store, TrustPolicy policy, TimeProvider? clock = null)
    {
        _store = store;
        _policy = policy;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Validates <paramref name="certificatePem"/> (leaf + chain, CRLs if available) and
    /// the binding to <paramref name="origin"/>. The leaf is the certificate that names the
    /// origins; anything else in the bundle is chain material.</summary>
    public CertificateValidation Validate(string certificatePem, Uri? origin)
    {
        if (string.IsNullOrWhiteSpace(certificatePem))
        {
            // Blank or whitespace-only input returns no leaf details at all.
            return new CertificateValidation(CertificateStatus.NoCertificate, "No certificate was provided.");
        }

        X509Certificate2Collection collection;
        try
        {
            // Any exception thrown while parsing becomes a Malformed result that carries the
            // exception text.
            collection = PemUtil.LoadCertificates(certificatePem);
        }
        catch (Exception ex)
        {
            return new CertificateValidation(CertificateStatus.Malformed, $"Certificate could not be read: {ex.Message}");
        }

        if (collection.Count == 0)
        {
            return new CertificateValidation(CertificateStatus.Malformed, "Certificate bundle is empty.");
        }

        // Takes the first certificate without the CA basic constraint, so a bundle ordered
        // [intermediate, site] still picks the site certificate. If every certificate is a CA, it
        // falls back to the first one.
        var leaf = collection.FirstOrDefault(c => !IsCa(c)) ?? collection[0];
        var fp = PemUtil.Sha256Fingerprint(leaf);
        var cn = leaf.GetNameInfo(X509NameType.SimpleName, false);
        var org = ReadRdn(leaf.SubjectName, "2.5.4.10" /* Organization */);
        var bound = OriginMatcher.ReadBoundOrigins(leaf);

        CertificateValidation Result(CertificateStatus status, string msg) =>
            new(status, msg, leaf, fp, cn, org, bound.Describe().ToList());

        if (_policy.BlockedCertificateFingerprints.Any(f => NormalizeFingerprint(f) == fp))
        {
            return Result(CertificateStatus.Blocked, "This certificate has been blocked by policy.");
        }

        var now = _clock.GetUtcNow();
        // NotBefore and NotAfter are converted to UTC before they are compared with the clock's
        // UTC time.
        if (now < leaf.NotBefore.ToUniversalTime())
        {
            return Result(CertificateStatus.NotYetValid, $"Certificate is not valid until {leaf.NotBefore:u}.");
        }
        if (now > leaf.NotAfter.ToUniversalTime())
        {
            return Result(CertificateStatus.Expired, $"Certificate expired on {leaf.NotAfter:u}.");
        }

        // With CustomRootTrust and no roots, no chain could ever build, so this returns early.
        if (_store.Roots.Count == 0)
        {
            return Result(CertificateStatus.Untrusted, "No trusted root CA is installed.");
        }

        // Chain + revocation against the local store.
        using var chain = new X509Chain();
        // Only the local store's roots anchor trust; the machine's system store plays no part.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(_store.Roots.ToArray());
        chain.ChainPolicy.ExtraStore.AddRange(_store.Intermediates.ToArray());
        // The bundle's other certificates may help path building but only as extra material, never
        // as anchors.
        foreach (var extra in collection)
        {
            if (!ReferenceEquals(extra, leaf))
            {
                chain.ChainPolicy.ExtraStore.Add(extra);
            }
        }
        // Revocation is checked against the local CRLs below, and downloads are off, so chain
        // building never fetches anything over the network.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // we do our own CRL check
        chain.ChainPolicy.DisableCertificateDownloads = true;
        // Uses the injected clock, so the chain check agrees with the date checks above.
        chain.ChainPolicy.VerificationTime = now.UtcDateTime;

        if (!chain.Build(leaf))
        {
            var flags = chain.ChainStatus.Select(s => s.Status).ToHashSet();
            // The leaf's own dates already passed, so this flag points to another certificate in
            // the chain.
            if (flags.Contains(X509ChainStatusFlags.NotTimeValid))
            {
                return Result(CertificateStatus.Expired, "A certificate in the chain is outside its validity period.");
            }
            var detail = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0));
            return Result(CertificateStatus.Untrusted, $"Certificate does not chain to a trusted root. {detail}".Trim());
        }

        // Revocation using local CRLs, issuer by issuer along the chain.
        for (var i = 0; i < chain.ChainElements.Count - 1; i++)
        {
            // Pairs each element with the next one as its issuer. The root, which is last, is
            // never checked against a CRL; with three elements, the leaf is checked against the
            // intermediate's CRLs and the intermediate against the root's.
            var subject = chain.ChainElements[i].Certificate;
            var issuer = chain.ChainElements[i + 1].Certificate;
            var issuerCrls = _store.RevocationLists.Where(crl => crl.IsSignedBy(issuer)).ToList();
            if (issuerCrls.Any(crl => crl.IsRevoked(subject)))
            {
                return Result(CertificateStatus.Revoked, $"Certificate '{subject.GetNameInfo(X509NameType.SimpleName, false)}' has been revoked.");
            }
            // Fresh means at least one CRL from this issuer has no NextUpdate or a NextUpdate not
            // yet passed. If the issuer has no CRL at all, this also fails.
            if (_policy.RequireFreshCrl && !issuerCrls.Any(crl => crl.NextUpdate is null || crl.NextUpdate.Value >= now))
            {
                return Result(CertificateStatus.Untrusted, $"No current revocation list from '{issuer.GetNameInfo(X509NameType.SimpleName, false)}' (policy requires fresh CRLs).");
            }
        }

        // Name constraints: every CA above the leaf may restrict what it certifies. This is what
        // makes a per-site CA safe — a CA that may only sign for its own domain cannot produce a
        // certificate for another one. They are enforced explicitly here.
        var subjects = bound.DnsNames.Concat(bound.Uris.Select(HostOf).OfType<string>()).ToList();
        // Starts at 1 to skip the leaf. Each CA that carries name constraints must allow every DNS
        // name and every URI host. A leaf with no bound names gives an empty list and passes.
        for (var i = 1; i < chain.ChainElements.Count; i++)
        {
            var caCert = chain.ChainElements[i].Certificate;
            var constraints = NameConstraints.From(caCert);
            if (constraints is null)
            {
                continue;
            }
            var refused = subjects.FirstOrDefault(host => !constraints.Allows(host));
            if (refused is not null)
            {
                return Result(CertificateStatus.Untrusted, $"'{caCert.GetNameInfo(X509NameType.SimpleName, false)}' may not certify {refused}.");
            }
        }

        // Optional request-signing EKU.
        if (_policy.RequireSigningEku && !HasSigningEku(leaf))
        {
            return Result(CertificateStatus.WrongUsage, "Certificate is not authorised for RalmeRex request signing.");
        }

        // Origin binding.
        if (_policy.RequireOriginBinding)
        {
            // The origin is only consulted when the policy requires binding; otherwise a trusted
            // chain is enough.
            if (origin is null)
            {
                return Result(CertificateStatus.OriginMismatch, "The connecting page did not send an Origin.");
            }
            if (bound.IsEmpty)
            {
                return Result(CertificateStatus.OriginMismatch, "Certificate does not list any allowed origins.");
            }
            if (!OriginMatcher.Matches(bound, origin, _policy.AllowHttpOrigins))
            {
                return Result(CertificateStatus.OriginMismatch, $"Certificate is not valid for {OriginMatcher.Normalize(origin)}.");
            }
        }

        return Result(CertificateStatus.Trusted, "Trusted");
    }

    /// <summary>True if the certificate's EKU extension contains the RalmeRex request-signing OID.</summary>
    public static bool HasSigningEku(X509Certificate2 cert)
    {
        // A certificate without any EKU extension returns false.
        return cert.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .Any(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o => o.Value == PkiConstants.RequestSigningEku));
    }

    private static string? HostOf(string uri)
    {
        var rest = uri.Contains("://", StringComparison.Ordinal) ? uri[(uri.IndexOf("://", StringComparison.Ordinal) + 3)..] : uri;
        if (rest.StartsWith('['))
        {
            var bracket = rest.IndexOf(']');
            return bracket > 0 ? rest[..(bracket + 1)] : null;
        }
        var cut = rest.IndexOfAny(['/', ':']);
        var host = cut >= 0 ? rest[..cut] : rest;
        return host.Length == 0 ? null : host;
    }

    /// <summary>
    /// The CA basic-constraints flag alone decides this; certificates without the extension count
    /// as non-CA.
    /// </summary>
    private static bool IsCa(X509Certificate2 c)
        => c.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority);

    /// <summary>
    /// Keeps hex digits only and uppercases them, so "ab:cd:ef" becomes "ABCDEF".
    /// </summary>
    private static string NormalizeFingerprint(string f)
        => new string(f.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Returns the value of the first single-valued RDN with this OID and skips multi-valued RDNs.
    /// It returns null if there is no match.
    /// </summary>
    private static string? ReadRdn(X500DistinguishedName name, string oid)
        => name.EnumerateRelativeDistinguishedNames(true)
            .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
            .Select(rdn => rdn.GetSingleElementValue())
            .FirstOrDefault();
}
