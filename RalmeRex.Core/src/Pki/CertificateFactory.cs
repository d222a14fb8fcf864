/*
 * Creates X.509 keys and certificates for a small private PKI: a self-signed root, intermediates
 * that the root signs, and leaf certificates for update signing and origin-bound request signing,
 * plus a separate self-signed localhost CA and the server certificate it issues. Each creator
 * makes a fresh subject key and builds a CertificateRequest through NewRequest. It then adds
 * extensions and either self-signs or passes the request to Sign. Sign adds the authority key
 * identifier, caps validity at the issuer's expiry, signs with the issuer's private key and
 * attaches the subject key. The ASN.1 helpers hand-encode the SAN and NameConstraints extensions.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Pki;

public static class CertificateFactory
{
    /// <summary>
    /// Maps each KeyType to a new key of that size or curve; the caller owns and disposes the
    /// returned key.
    /// </summary>
    public static AsymmetricAlgorithm CreateKey(KeyType type) => type switch
    {
        KeyType.Rsa2048 => RSA.Create(2048),
        KeyType.Rsa3072 => RSA.Create(3072),
        KeyType.Rsa4096 => RSA.Create(4096),
        KeyType.EcP256 => ECDsa.Create(ECCurve.NamedCurves.nistP256),
        KeyType.EcP384 => ECDsa.Create(ECCurve.NamedCurves.nistP384),
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>
    /// A self-signed root has no separate issuer, so its hash comes from its own key, e.g. SHA-256
    /// for the default RSA 4096. The default pathLength of 1 allows one CA level, such as
    /// CreateIntermediateCa, beneath it.
    /// </summary>
    public static X509Certificate2 CreateRootCa(
        string commonName, string? organization = null, KeyType keyType = KeyType.Rsa4096, int years = 20, int pathLength = 1)
    {
        using var key = CreateKey(keyType);
        var req = NewRequest(BuildName(commonName, organization), key, HashFor(key));

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, pathLength, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        // Backdating notBefore by five minutes means a verifier whose clock runs slightly behind
        // still accepts the new certificate.
        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        return req.CreateSelfSigned(now, now.AddYears(years));
    }

    /// <summary>
    /// Issues a CA signed by issuer. The hash follows the issuer's key because the issuer produces
    /// the signature. The lifetime is years times 365.25 days, and Sign shortens it if the issuer
    /// expires sooner.
    /// </summary>
    public static X509Certificate2 CreateIntermediateCa(
        X509Certificate2 issuer, string commonName, string? organization = null,
        KeyType keyType = KeyType.Rsa3072, int years = 10, IReadOnlyList<string>? crlUrls = null,
        IReadOnlyList<string>? permittedDomains = null)
    {
        using var key = CreateKey(keyType);
        var req = NewRequest(BuildName(commonName, organization), key, HashFor(issuer));

        // A path length of 0 lets this CA issue only end-entity certificates, not further CAs.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        // Name constraints are added only for a non-empty list; null or empty leaves the CA
        // unconstrained.
        if (permittedDomains is { Count: > 0 })
        {
            req.CertificateExtensions.Add(BuildNameConstraints(permittedDomains));
        }
        AddCrlDistributionPoints(req, crlUrls);

        return Sign(req, issuer, key, TimeSpan.FromDays(365.25 * years));
    }

    /// <summary>Signer for agent updates.</summary>
    public static X509Certificate2 IssueUpdateSigningCertificate(
        X509Certificate2 issuer, string commonName, string organization,
        KeyType keyType = KeyType.EcP384, int years = 3)
    {
        using var key = CreateKey(keyType);
        var req = NewRequest(BuildName(commonName, organization), key, HashFor(issuer));

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(PkiConstants.UpdateSigningEku, "RalmeRex update signing") }, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        return Sign(req, issuer, key, TimeSpan.FromDays(365.25 * years));
    }

    /// <summary>
    /// Issue an origin-bound request signer. The origins become the SAN of the certificate.
    /// </summary>
    public static X509Certificate2 IssueSigningCertificate(X509Certificate2 issuer, SigningCertificateSpec spec)
    {
        if (spec.Origins.Count == 0)
        {
            throw new ArgumentException("At least one origin is required; the agent only accepts origin-bound certificates.", nameof(spec));
        }

        using var key = CreateKey(spec.KeyType);
        var req = NewRequest(BuildName(spec.CommonName, spec.Organization), key, HashFor(issuer));

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(PkiConstants.RequestSigningEku, "RalmeRex request signing") }, false));
        req.CertificateExtensions.Add(BuildSan(spec.Origins));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        AddCrlDistributionPoints(req, spec.CrlUrls);

        return Sign(req, issuer, key, TimeSpan.FromDays(spec.ValidDays));
    }

    /// <summary>
    /// Always RSA 2048 with SHA-256, valid for 20 years from five minutes ago, with path length 0.
    /// The machine name appears in the common name, which keeps CAs from different machines apart.
    /// </summary>
    public static X509Certificate2 CreateLocalhostCa(string machineName)
    {
        using var key = CreateKey(KeyType.Rsa2048);
        var req = NewRequest(
            BuildName($"RalmeRex Localhost CA ({machineName})", "RalmeRex"),
            key, HashAlgorithmName.SHA256);

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        // Name-constrained to loopback names and addresses.
        req.CertificateExtensions.Add(BuildLocalhostNameConstraints());

        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        return req.CreateSelfSigned(now, now.AddYears(20));
    }

    public static X509Certificate2 IssueLocalhostServerCertificate(
        X509Certificate2 localhostCa, int validDays = 397)
    {
        using var key = CreateKey(KeyType.Rsa2048);
        var req = NewRequest(new X500DistinguishedName("CN=localhost"), key, HashAlgorithmName.SHA256);

        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(PkiConstants.ServerAuthEku) }, false));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));

        return Sign(req, localhostCa, key, TimeSpan.FromDays(validDays));
    }

    // --------------------------------------------------------------- extensions

    /// <summary>
    /// Non-critical SAN of origins: an http(s) origin is a uniformResourceIdentifier ([6]),
    /// an IP literal is an iPAddress ([7]), and a bare hostname is a dNSName ([2]).
    /// </summary>
    public static X509Extension BuildSan(IEnumerable<string> origins)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            foreach (var origin in origins.Select(o => o.Trim()).Where(o => o.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (origin.Contains("://", StringComparison.Ordinal))
                {
                    var trimmed = origin.TrimEnd('/');
                    if (!trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException($"Origin '{origin}' must use http or https.");
                    }

                    var authorityStart = trimmed.IndexOf("://", StringComparison.Ordinal) + 3;
                    if (trimmed.IndexOf('/', authorityStart) >= 0)
                    {
                        throw new ArgumentException($"Origin '{origin}' must not contain a path.");
                    }
                    writer.WriteCharacterString(
                        UniversalTagNumber.IA5String, trimmed.ToLowerInvariant(),
                        new Asn1Tag(TagClass.ContextSpecific, 6));
                }
                else if (IPAddress.TryParse(origin, out var ip))
                {
                    // GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6, the lengths an
                    // iPAddress entry expects.
                    writer.WriteOctetString(ip.GetAddressBytes(), new Asn1Tag(TagClass.ContextSpecific, 7));
                }
                else
                {
                    writer.WriteCharacterString(
                        UniversalTagNumber.IA5String, origin.ToLowerInvariant(),
                        new Asn1Tag(TagClass.ContextSpecific, 2));
                }
            }
        }
        return new X509Extension("2.5.29.17", writer.Encode(), false);
    }

    /// <summary>
    /// Critical NameConstraints restricting an intermediate to permittedSubtrees of the given
    /// domains (a dNSName base plus URI bases for the domain and its subdomains).
    /// </summary>
    public static X509Extension BuildNameConstraints(IEnumerable<string> domains)
    {
        var clean = domains.Select(d => d.Trim().TrimStart('*').Trim('.').ToLowerInvariant()).Where(d => d.Length > 0).Distinct().ToList();
        // Input that cleans down to nothing, such as "*" or "..", is dropped here, so a list of
        // only such entries throws.
        if (clean.Count == 0) throw new ArgumentException("At least one domain is required.", nameof(domains));

        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // The [0] tag marks permittedSubtrees; no excludedSubtrees are written.
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            {
                foreach (var domain in clean)
                {
                    // The check runs after cleaning. A scheme, path, port or IPv6 literal is
                    // rejected, and any subtrees already written for earlier domains are discarded
                    // with the writer.
                    if (domain.Contains("://", StringComparison.Ordinal) ||
                        domain.Contains('/', StringComparison.Ordinal) ||
                        domain.Contains(':', StringComparison.Ordinal))
                    {
                        throw new ArgumentException($"'{domain}' must be a bare domain such as example.com.", nameof(domains));
                    }

                    using (writer.PushSequence())
                    {
                        writer.WriteCharacterString(
                            UniversalTagNumber.IA5String, domain, new Asn1Tag(TagClass.ContextSpecific, 2));
                    }
                    using (writer.PushSequence())
                    {
                        writer.WriteCharacterString(
                            UniversalTagNumber.IA5String, domain, new Asn1Tag(TagClass.ContextSpecific, 6));
                    }
                    using (writer.PushSequence())
                    {
                        writer.WriteCharacterString(
                            UniversalTagNumber.IA5String, "." + domain, new Asn1Tag(TagClass.ContextSpecific, 6));
                    }
                }
            }
        }
        // NameConstraints is marked critical, so a verifier that cannot process it must reject the
        // chain.
        return new X509Extension("2.5.29.30", writer.Encode(), true);
    }

    // --------------------------------------------------------------- signing

    public static HashAlgorithmName HashFor(AsymmetricAlgorithm key) => key switch
    {
        ECDsa ec => ec.KeySize >= 521 ? HashAlgorithmName.SHA512 : ec.KeySize >= 384 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256,
        RSA => HashAlgorithmName.SHA256,
        _ => HashAlgorithmName.SHA256
    };

    public static HashAlgorithmName HashFor(X509Certificate2 issuer)
    {
        // GetECDsaPublicKey returns null when the issuer's key is not ECDSA, and then SHA-256 is
        // used, matching the RSA branch above.
        using var ec = issuer.GetECDsaPublicKey();
        return ec is null ? HashAlgorithmName.SHA256 : HashFor(ec);
    }

    /// <summary>
    /// Permits only the dNSName "localhost" and two iPAddress ranges. Each iPAddress value is an
    /// address followed by a mask of the same length, so the 8-byte value is an IPv4 pair and the
    /// 32-byte value an IPv6 pair.
    /// </summary>
    static X509Extension BuildLocalhostNameConstraints()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
        {
            using (writer.PushSequence())
                writer.WriteCharacterString(UniversalTagNumber.IA5String, "localhost", new Asn1Tag(TagClass.ContextSpecific, 2));

            using (writer.PushSequence())
                writer.WriteOctetString(new byte[] { 127, 0, 0, 0, 255, 0, 0, 0 }, new Asn1Tag(TagClass.ContextSpecific, 7));

            using (writer.PushSequence())
            {
                // Traced: bytes 0 to 14 stay zero, byte 15 is 1, and bytes 16 to 31 are 0xff. That
                // is the IPv6 address ::1 with a full 128-bit mask, so it matches that one address
                // only.
                var mask = new byte[32];
                mask[15] = 0x01;
                Array.Fill(mask, (byte)0xff, 16, 16);
                writer.WriteOctetString(mask, new Asn1Tag(TagClass.ContextSpecific, 7));
            }
        }
        return new X509Extension("2.5.29.30", writer.Encode(), true);
    }

    static void AddCrlDistributionPoints(CertificateRequest request, IReadOnlyList<string>? urls)
    {
        // The CRL distribution point extension is added non-critical, and only when at least one
        // URL is given.
        if (urls is { Count: > 0 })
        {
            request.CertificateExtensions.Add(
                CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(urls, false));
        }
    }

    /// <summary>
    /// RSA keys sign with PKCS#1 v1.5 padding; any key that is neither RSA nor ECDSA is rejected.
    /// </summary>
    static CertificateRequest NewRequest(X500DistinguishedName subject, AsymmetricAlgorithm key, HashAlgorithmName hash)
        => key switch
        {
            RSA rsa => new CertificateRequest(subject, rsa, hash, RSASignaturePadding.Pkcs1),
            ECDsa ec => new CertificateRequest(subject, ec, hash),
            _ => throw new NotSupportedException()
        };

    /// <summary>
    /// Shared signing path for every issued, non-self-signed certificate. It changes the request by
    /// adding the authority key identifier, so the same request should go through Sign only once.
    /// </summary>
    static X509Certificate2 Sign(CertificateRequest request, X509Certificate2 issuer, AsymmetricAlgorithm subjectKey, TimeSpan lifetime)
    {
        if (!issuer.HasPrivateKey)
        {
            throw new InvalidOperationException("The issuing CA certificate has no private key loaded.");
        }

        request.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));

        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        var notAfter = now + lifetime;
        // If issuer expires before now + lifetime, the child's notAfter is pulled back to the
        // issuer's notAfter. For example, a 10-year intermediate under a root with 3 years left
        // gets about 3 years.
        if (notAfter > issuer.NotAfter)
        {
            notAfter = issuer.NotAfter.ToUniversalTime();
        }

        // The issuer's RSA private key is tried first, then ECDSA, so the signature algorithm
        // follows the issuer's key type, not the subject's.
        X509SignatureGenerator generator = issuer.GetRSAPrivateKey() is { } issuerRsa
            ? X509SignatureGenerator.CreateForRSA(issuerRsa, RSASignaturePadding.Pkcs1)
            : X509SignatureGenerator.CreateForECDsa(issuer.GetECDsaPrivateKey()
                ?? throw new NotSupportedException("Issuer key must be RSA or ECDSA."));

        // Create returns a certificate without a private key; Reload pairs it with subjectKey so
        // the caller gets a usable signing certificate.
        using var signed = request.Create(issuer.SubjectName, generator, now, notAfter, NewSerial());
        return Reload(signed, subjectKey);
    }

    /// <summary>
    /// X.509 serial number: 16 random bytes with the top bit of the first octet cleared, so the
    /// value is positive, and its low bit set, so the first octet is never zero.
    /// </summary>
    public static byte[] NewSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        // Worked example: a first byte of 0x80 becomes 0x00 after the mask and 0x01 after the OR,
        // and 0xFE becomes 0x7E then 0x7F. The first byte always lies between 0x01 and 0x7F.
        serial[0] &= 0x7f;
        serial[0] |= 0x01;
        return serial;
    }

    /// <summary>
    /// Chooses the CopyWithPrivateKey overload that matches the key type; a key that is neither RSA
    /// nor ECDSA is not supported.
    /// </summary>
    static X509Certificate2 Reload(X509Certificate2 publicOnly, AsymmetricAlgorithm key) => key switch
    {
        RSA rsa => publicOnly.CopyWithPrivateKey(rsa),
        ECDsa ec => publicOnly.CopyWithPrivateKey(ec),
        _ => throw new NotSupportedException()
    };

    static X500DistinguishedName BuildName(string commonName, string? organization)
    {
        var builder = new X500DistinguishedNameBuilder();
        // The organization is left out when it is null or whitespace, so the name may hold only
        // the CN; when present, O is added before CN.
        if (!string.IsNullOrWhiteSpace(organization))
        {
            builder.AddOrganizationName(organization);
        }
        builder.AddCommonName(commonName);
        return builder.Build();
    }

    /// <summary>PKCS#8 PEM, encrypted when a password is given.</summary>
    public static string ExportPrivateKeyPem(X509Certificate2 cert, string? password = null)
    {
        // The certificate's RSA key is tried first, then ECDSA. A certificate without a private
        // key throws instead of returning an empty string.
        using var key = (AsymmetricAlgorithm?)cert.GetRSAPrivateKey() ?? cert.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException("Certificate has no private key.");
        if (string.IsNullOrEmpty(password))
        {
            return key.ExportPkcs8PrivateKeyPem();
        }
        // Encryption uses AES-256-CBC with a SHA-256 key derivation of 600,000 iterations; an
        // empty password is treated like no password and gives plain PEM.
        return key.ExportEncryptedPkcs8PrivateKeyPem(
            password.AsSpan(),
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 600_000));
    }

    /// <summary>Concatenated PEM certificates, in the given order.</summary>
    public static string ExportChainPem(params X509Certificate2[] chain)
    {
        // Each certificate PEM is followed by a line break, so an empty chain gives an empty
        // string.
        var sb = new System.Text.StringBuilder();
        foreach (var cert in chain)
        {
            sb.AppendLine(cert.ExportCertificatePem());
        }
        return sb.ToString();
    }
}
