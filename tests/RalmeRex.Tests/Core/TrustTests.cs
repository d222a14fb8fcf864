/*
 * Tests the certificate and signature checks that decide whether a site may use the agent. A
 * shared test PKI supplies a root and site certificates, and the policy requires origin binding,
 * the signing usage and grants of at most ten minutes. Cases cover a chain through a
 * name-constrained intermediate, each refusal status the validator reports, and request signatures
 * in DER and fixed-width ECDSA forms. They also cover session grants, which must match one
 * connection's challenge, its origin, the lifetime limits and a trusted certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RalmeRex.Core.Pki;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

public sealed class TrustTests : IDisposable
{
    readonly TestPki _pki = new();
    /// <summary>
    /// The policy is an instance field, so each test gets a fresh copy and can add blocked
    /// fingerprints or the CRL rule without affecting the others.
    /// </summary>
    readonly TrustPolicy _policy = new() { RequireOriginBinding = true, RequireSigningEku = true, MaxGrantMinutes = 10 };

    public void Dispose() => _pki.Dispose();

    [Fact]
    public void SiteCertificateThroughConstrainedIntermediateIsTrustedForItsOrigin()
    {
        // The intermediate only permits names under shop.example, and the leaf's origin must
        // satisfy that constraint for the result to be Trusted.
        using var ca = CertificateFactory.CreateIntermediateCa(_pki.Root, "Shop CA", keyType: KeyType.EcP256, permittedDomains: ["shop.example"]);
        using var leaf = CertificateFactory.IssueSigningCertificate(ca, new SigningCertificateSpec
        {
            CommonName = "Shop", Organization = "Shop Ltd", Origins = [TestPki.Origin], KeyType = KeyType.EcP256,
        });
        // The intermediate travels only in the bundle, ahead of the leaf; the validator must still pick the leaf.
        var bundle = CertificateFactory.ExportChainPem(ca, leaf);

        var result = new CertificateValidator(_pki.Store(), _policy).Validate(bundle, new Uri(TestPki.Origin));

        // Name and organization are read from the leaf, not the intermediate, and BoundOrigins
        // lists the origins the leaf was issued for.
        Assert.Equal(CertificateStatus.Trusted, result.Status);
        Assert.Equal("Shop", result.CommonName);
        Assert.Equal("Shop Ltd", result.Organization);
        Assert.Equal([TestPki.Origin], result.BoundOrigins);

        // A wildcard covers the names an exclusion under its base domain takes out.
        Assert.False(new NameConstraints([], [".shop.example"]).Allows("*.shop.example"));
        Assert.False(new NameConstraints([], ["pay.shop.example"]).Allows("*.shop.example"));
        // An exclusion under a different base domain leaves the wildcard allowed.
        Assert.True(new NameConstraints([], ["pay.other.example"]).Allows("*.shop.example"));
    }

    [Theory]
    [InlineData("other-origin", CertificateStatus.OriginMismatch, "not valid for")]
    [InlineData("no-signing-eku", CertificateStatus.WrongUsage, "request signing")]
    [InlineData("blocked", CertificateStatus.Blocked, "blocked")]
    [InlineData("revoked", CertificateStatus.Revoked, "revoked")]
    [InlineData("stale-crl", CertificateStatus.Untrusted, "revocation list")]
    [InlineData("foreign-root", CertificateStatus.Untrusted, "does not chain")]
    public void ValidatorRefusesCertificatesThePolicyDoesNotTrust(string kind, CertificateStatus expected, string reason)
    {
        // Time checks use the injected clock, which the stale-CRL case moves forward after
        // building its list.
        var now = DateTimeOffset.UtcNow;
        var clock = new TestClock(now);
        var crls = new List<RevocationList>();
        using var foreign = CertificateFactory.CreateRootCa("Foreign Root", keyType: KeyType.EcP256);
        // Each kind builds the leaf that triggers its refusal: a site certificate for another
        // origin, an update-signing certificate without the request-signing usage, or a
        // certificate under an unrelated root. The remaining kinds use a normal site certificate
        // and change the policy or the revocation lists instead.
        using var leaf = kind switch
        {
            "other-origin" => _pki.Site("https://other.example"),
            "no-signing-eku" => CertificateFactory.IssueUpdateSigningCertificate(_pki.Root, "Updater", "Shop", KeyType.EcP256),
            "foreign-root" => CertificateFactory.IssueSigningCertificate(foreign, new SigningCertificateSpec { CommonName = "X", Origins = [TestPki.Origin], KeyType = KeyType.EcP256 }),
            _ => _pki.Site(),
        };
        switch (kind)
        {
            case "blocked":
                // Configured fingerprints may carry separators and lower case.
                _policy.BlockedCertificateFingerprints.Add(string.Join(':', Convert.ToHexStringLower(leaf.GetCertHash(HashAlgorithmName.SHA256)).Chunk(2).Select(c => new string(c))));
                break;
            case "revoked":
                // The root-signed list names the leaf's serial as revoked now, and its next update
                // a day away keeps it fresh.
                crls.Add(RevocationList.Parse(CrlFactory.Build(_pki.Root, [(leaf.SerialNumberBytes.ToArray(), now)], 1, now.AddDays(1))));
                break;
            case "stale-crl":
                _policy.RequireFreshCrl = true;
                // The empty list's next update is one hour away, so moving the clock two hours on
                // makes it stale while RequireFreshCrl is set.
                crls.Add(RevocationList.Parse(CrlFactory.Build(_pki.Root, [], 1, now.AddHours(1))));
                clock.Now = now.AddHours(2);
                break;
        }

        var result = new CertificateValidator(_pki.Store([.. crls]), _policy, clock).Validate(TestPki.Pem(leaf), new Uri(TestPki.Origin));

        Assert.Equal(expected, result.Status);
        Assert.Contains(reason, result.Message);
    }

    /// <summary>
    /// SHA256 and sha-384 show that algorithm names are accepted in more than one spelling and
    /// case.
    /// </summary>
    [Theory]
    [InlineData(KeyType.EcP256, "SHA256")]
    [InlineData(KeyType.Rsa2048, "sha-384")]
    public void RequestSignatureVerifiesOnlyTheSignedPayload(KeyType key, string algorithm)
    {
        using var leaf = _pki.Site(key: key);
        const string payload = """{"call":"print","timestamp":1}""";
        var signature = TestPki.Sign(leaf, payload, algorithm);

        Assert.True(RequestSigning.Verify(leaf, payload, signature, algorithm));
        // Changing the timestamp breaks the signature, and a non-base64 signature gives false
        // rather than an exception.
        Assert.False(RequestSigning.Verify(leaf, payload.Replace("1", "2"), signature, algorithm));
        Assert.False(RequestSigning.Verify(leaf, payload, "not base64!", algorithm));
        // Only ECDSA keys have a fixed-width form, so the RSA case skips this block.
        if (leaf.GetECDsaPrivateKey() is { } ec)
        {
            // WebCrypto sends ECDSA signatures as fixed-width r||s rather than DER.
            var p1363 = ec.SignData(System.Text.Encoding.ASCII.GetBytes(RequestSigning.ComputeToSign(payload)), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            Assert.True(RequestSigning.Verify(leaf, payload, Convert.ToBase64String(p1363), algorithm));
        }
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("challenge")]
    [InlineData("origin")]
    [InlineData("too-long")]
    [InlineData("expired")]
    [InlineData("untrusted-session")]
    public void GrantIsRefusedUnlessSignedForThisSessionWithinPolicy(string kind)
    {
        using var leaf = _pki.Site();
        var now = DateTimeOffset.UtcNow;
        // The gate reads the policy and a validator through callbacks. Opening a session with the
        // site certificate must succeed for every kind except untrusted-session.
        var gate = new AccessGate(() => _policy, () => new CertificateValidator(_pki.Store(), _policy), new FakeDecisions(), new FakePrompt(true, false));
        var session = new SessionSecurity(new Uri(TestPki.Origin), TimeSpan.FromMinutes(5));
        if (kind != "untrusted-session")
            Assert.True(gate.OpenSession(session, TestPki.Pem(leaf)).IsTrusted);

        // Each kind breaks one thing: another origin, another connection's challenge, a 30-minute
        // lifetime over the policy's 10, an issue time ten minutes back with a 5-minute lifetime,
        // a scope swapped after signing, or a session never opened with a trusted certificate.
        var grant = SessionGrant.Create(
            kind == "origin" ? "https://other.example" : TestPki.Origin,
            kind == "challenge" ? "another-connection" : session.Challenge,
            [Scopes.Print],
            kind == "expired" ? now.AddMinutes(-10) : now,
            TimeSpan.FromMinutes(kind == "too-long" ? 30 : 5));
        var signature = TestPki.Sign(leaf, grant);
        if (kind == "tampered")
            grant = grant.Replace(Scopes.Print, Scopes.DevicesHid);

        // Every failure reports InvalidGrant, so the code alone does not reveal which check
        // refused the grant.
        var error = Assert.Throws<ProtocolException>(() => SessionGrant.Verify(grant, signature, "SHA256", session, _policy, now));
        Assert.Equal(ErrorCodes.InvalidGrant, error.Code);
    }
}
