/*
 * Builds and signs a CRL for an issuing CA from pairs of serial number and revocation time. The
 * CRL number and next-update time come from the caller, and the hash follows the issuer's key
 * through CertificateFactory.HashFor. PKCS#1 padding is passed only for an RSA issuer and null
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Pki;

public static class CrlFactory
{
    /// <summary>Build and sign a CRL for an issuing CA.</summary>
    public static byte[] Build(
        X509Certificate2 issuer,
        IEnumerable<(byte[] Serial, DateTimeOffset RevokedAt)> revoked,
        BigInteger crlNumber,
        DateTimeOffset nextUpdate)
    {
        var builder = new CertificateRevocationListBuilder();
        foreach (var entry in revoked)
        {
            builder.AddEntry(entry.Serial, entry.RevokedAt);
        }

        RSASignaturePadding? padding = issuer.GetRSAPublicKey() is null ? null : RSASignaturePadding.Pkcs1;
        return builder.Build(issuer, crlNumber, nextUpdate, CertificateFactory.HashFor(issuer), padding);
    }
}
