// SigningCertificateSpec — what the operator-supplied config carries
// for one signing cert.

namespace RalmeRex.Core.Pki;

/// <summary>
/// Immutable record: settings are fixed once built, and a changed copy comes from a
/// with-expression. Only CommonName must be set; the lists default to empty arrays, never null,
/// unless a caller passes null explicitly.
/// </summary>
public sealed record SigningCertificateSpec
{
    /// <summary>CN field for the cert's Subject DN.</summary>
    public required string CommonName { get; init; }

    /// <summary>O field for the cert's Subject DN.</summary>
    public string? Organization { get; init; }

    /// <summary>Origins the cert is bound to; they become its subjectAltName.</summary>
    public IReadOnlyList<string> Origins { get; init; } = Array.Empty<string>();

    /// <summary>Cert lifetime in days. Default 825 (≈2.25 years).</summary>
    public int ValidDays { get; init; } = 825;

    /// <summary>Key generation type. RSA 3072 default.</summary>
    public KeyType KeyType { get; init; } = KeyType.Rsa3072;

    /// <summary>CRL Distribution Point URLs.</summary>
    public IReadOnlyList<string> CrlUrls { get; init; } = Array.Empty<string>();
}
