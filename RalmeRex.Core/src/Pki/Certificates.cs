namespace RalmeRex.Core.Pki;

/// <summary>Signing key type.</summary>
public enum KeyType
{
    Rsa2048,
    Rsa3072,
    Rsa4096,
    EcP256,
    EcP384,
}

/// <summary>
/// The OID arc this driver signs under, and the extended key usages derived from it.
/// </summary>
public static class PkiConstants
{
    /// <summary>
    /// The arc lives under 2.25, the UUID-derived OID space; the EKUs below are numbered children
    /// of it.
    /// </summary>
    public const string ArcOid = "2.25." + "253360493063792808920676242707897484913";
    public const string RequestSigningEku = ArcOid + ".1";
    public const string UpdateSigningEku = ArcOid + ".2";
    /// <summary>
    /// The standard TLS server-authentication EKU, listed beside the driver's own EKUs.
    /// </summary>
    public const string ServerAuthEku = "1.3.6.1.5.5.7.3.1";
}
