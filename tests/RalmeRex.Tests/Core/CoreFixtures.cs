/*
 * Test doubles shared by the core tests. There is a clock moved by hand through TimeProvider, and
 * a PKI made per test class with one root CA that issues site certificates bound to an origin.
 * There is also a prompt with a set answer that counts how often it is asked, an in-memory store
 * of remembered decisions, and a temporary folder deleted on Dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RalmeRex.Core.Pki;
using RalmeRex.Core.Security;

namespace RalmeRex.Tests.Core;

/// <summary>A clock the test moves by hand.</summary>
sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>A small PKI made per test class: one root CA and origin-bound site certificates under it.</summary>
sealed class TestPki : IDisposable
{
    public const string Origin = "https://shop.example";

    /// <summary>
    /// Made once per TestPki as an EC P-256 root; Dispose frees only this root, so callers dispose
    /// the site certificates they get.
    /// </summary>
    public X509Certificate2 Root { get; } = CertificateFactory.CreateRootCa("Test Root", "RalmeRex Tests", KeyType.EcP256);

    public X509Certificate2 Site(string origin = Origin, KeyType key = KeyType.EcP256) =>
        CertificateFactory.IssueSigningCertificate(Root, new SigningCertificateSpec
        {
            CommonName = "Site",
            Organization = "Shop",
            Origins = [origin],
            KeyType = key,
        });

    public static string Pem(X509Certificate2 cert) => cert.ExportCertificatePem();

    /// <summary>
    /// A trust store whose only root is Root, with any given revocation lists.
    /// </summary>
    public TrustStore Store(params RevocationList[] crls) => new([Root], crls: crls);

    public static string Sign(X509Certificate2 leaf, string payload, string algorithm = "SHA256")
    {
        // Uses the ECDSA private key when the certificate has one, else its RSA key. The key is
        // disposed once the signature over ComputeToSign(payload) is made.
        using var key = (AsymmetricAlgorithm?)leaf.GetECDsaPrivateKey() ?? leaf.GetRSAPrivateKey()!;
        return RequestSigning.Sign(key, RequestSigning.ComputeToSign(payload), algorithm);
    }

    public void Dispose() => Root.Dispose();
}

/// <summary>The answer a page's user gives, and how often they were asked.</summary>
sealed class FakePrompt(bool allow, bool remember) : IUserPrompt
{
    public int Asked { get; private set; }

    public Task<PromptResult> AskAsync(PromptRequest request, CancellationToken ct)
    {
        Asked++;
        return Task.FromResult(new PromptResult(allow, remember));
    }
}

/// <summary>Remembered decisions in memory.</summary>
sealed class FakeDecisions : IDecisionStore
{
    public Dictionary<(string, string), bool> Saved { get; } = new();

    /// <summary>
    /// A null fingerprint is stored and looked up as "", so Remember(origin, null, …) and
    /// Find(origin, null) refer to the same entry.
    /// </summary>
    public bool? Find(string origin, string fingerprint) => Saved.TryGetValue((origin, fingerprint ?? ""), out var allow) ? allow : null;

    public void Remember(string origin, string fingerprint, bool allow) => Saved[(origin, fingerprint ?? "")] = allow;
}

/// <summary>A temporary folder removed when the test ends.</summary>
sealed class TempDir : IDisposable
{
    /// <summary>
    /// The folder is created when the object is made and deleted with all its contents on Dispose.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("ralmerex-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
