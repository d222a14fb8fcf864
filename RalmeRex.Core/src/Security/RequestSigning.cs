using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RalmeRex.Core.Security;

/// <summary>
/// Verification of request signatures: the browser hashes the JSON request with SHA-256, signs that hex
/// string with the key of the site's certificate (RSA PKCS#1 v1.5 or ECDSA), and sends the signature along
/// with the request. The agent re-hashes the received JSON itself and verifies against the public key of
/// the certificate it already chained for this origin.
/// </summary>
public static class RequestSigning
{
	public const string DefaultAlgorithm = "SHA512";

	/// <summary>Exactly what the site signs: the lower-case hex SHA-256 of the request JSON.</summary>
	public static string ComputeToSign(string payload) =>
		Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

	/// <summary>
	/// Accepts any case and dashes, so "sha-256" and "SHA256" both map to SHA-256; null falls back
	/// to SHA-512.
	/// </summary>
	public static HashAlgorithmName ParseAlgorithm(string? algorithm) => (algorithm ?? DefaultAlgorithm).Trim().ToUpperInvariant().Replace("-", "", StringComparison.Ordinal) switch
	{
		"SHA512" => HashAlgorithmName.SHA512,
		"SHA384" => HashAlgorithmName.SHA384,
		"SHA256" => HashAlgorithmName.SHA256,
		_ => throw new CryptographicException($"Unsupported signature algorithm '{algorithm}'.")
	};

	/// <summary>True when <paramref name="signatureBase64"/> is a valid signature of the hex SHA-256 of <paramref name="payload"/>
	/// under <paramref name="certificate"/>'s public key, with the hash algorithm the browser used.</summary>
	public static bool Verify(X509Certificate2 certificate, string payload, string? signatureBase64, string? algorithm)
	{
		if (string.IsNullOrWhiteSpace(signatureBase64))
		{
			return false;
		}
		byte[] signature;
		try
		{
			signature = Convert.FromBase64String(signatureBase64.Trim());
		}
		catch (FormatException)
		{
			return false;
		}
		HashAlgorithmName hash;
		try
		{
			hash = ParseAlgorithm(algorithm);
		}
		catch (CryptographicException)
		{
			return false;
		}
		// The site signs the ASCII bytes of the 64-character hex digest, not the raw hash, so
		// verification must hash those same characters again with the chosen algorithm.
		var toSign = Encoding.ASCII.GetBytes(ComputeToSign(payload));

		using (var rsa = certificate.GetRSAPublicKey())
		{
			if (rsa != null)
			{
				// Both RSA paddings are accepted, so a page may sign with either PKCS#1 v1.5 or
				// PSS.
				return rsa.VerifyData(toSign, signature, hash, RSASignaturePadding.Pkcs1) ||
					rsa.VerifyData(toSign, signature, hash, RSASignaturePadding.Pss);
			}
		}
		using (var ecdsa = certificate.GetECDsaPublicKey())
		{
			if (ecdsa != null)
			{
				// Both ECDSA encodings are tried: DER as produced by most libraries, and
				// fixed-width r||s as produced by WebCrypto.
				return ecdsa.VerifyData(toSign, signature, hash, DSASignatureFormat.Rfc3279DerSequence) ||
					ecdsa.VerifyData(toSign, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
			}
		}
		// Only RSA and ECDSA keys can verify; any other key type is a plain failure, not an
		// exception.
		return false;
	}

	/// <summary>Make the same signature the page does.</summary>
	public static string Sign(AsymmetricAlgorithm privateKey, string toSign, string? algorithm = null)
	{
		var hash = ParseAlgorithm(algorithm);
		var data = Encoding.ASCII.GetBytes(toSign);
		switch (privateKey)
		{
			case RSA rsa:
				// Signing always uses PKCS#1 v1.5 and DER for ECDSA; Verify accepts these along
				// with the alternatives.
				return Convert.ToBase64String(rsa.SignData(data, hash, RSASignaturePadding.Pkcs1));
			case ECDsa ecdsa:
				return Convert.ToBase64String(ecdsa.SignData(data, hash, DSASignatureFormat.Rfc3279DerSequence));
			default:
				throw new CryptographicException("Only RSA and ECDSA keys are supported.");
		}
	}
}
