using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Security;

/// <summary>
/// X.509 CRL parsing and verification.
/// </summary>
public sealed class RevocationList
{
	private readonly byte[] _tbs;
	private readonly string _signatureOid;
	private readonly byte[] _signature;

	public X500DistinguishedName Issuer { get; }

	public DateTimeOffset ThisUpdate { get; }

	public DateTimeOffset? NextUpdate { get; }

	public IReadOnlySet<string> RevokedSerials { get; }

	private RevocationList(X500DistinguishedName issuer, DateTimeOffset thisUpdate, DateTimeOffset? nextUpdate, HashSet<string> revoked, byte[] tbs, string signatureOid, byte[] signature)
	{
		Issuer = issuer;
		ThisUpdate = thisUpdate;
		NextUpdate = nextUpdate;
		RevokedSerials = revoked;
		_tbs = tbs;
		_signatureOid = signatureOid;
		_signature = signature;
	}

	/// <summary>Parse a DER or PEM-encoded CRL.</summary>
	public static RevocationList Parse(ReadOnlySpan<byte> data)
	{
		var certificateList = new AsnReader(PemUtil.TryDecodePem(data, "X509 CRL") ?? data.ToArray(), AsnEncodingRules.DER).ReadSequence();

		// CertificateList  ::=  SEQUENCE  {
		//   tbsCertList          TBSCertList,
		//   signatureAlgorithm   AlgorithmIdentifier,
		//   signatureValue       BIT STRING  }
		var tbsBytes = certificateList.PeekEncodedValue().ToArray();
		var tbs = certificateList.ReadSequence();
		var signatureOid = certificateList.ReadSequence().ReadObjectIdentifier();
		var signature = certificateList.ReadBitString(out _);

		//   TBSCertList  ::=  SEQUENCE  {
		//     version                 Version OPTIONAL, -- v2
		//     signature               AlgorithmIdentifier,
		//     issuer                  Name,
		//     thisUpdate              Time,
		//     nextUpdate              Time OPTIONAL,
		//     revokedCertificates     SEQUENCE OF SEQUENCE { userCertificate CertificateSerialNumber, ... } OPTIONAL,
		//     crlExtensions           [0] EXPLICIT Extensions OPTIONAL }
		if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
		{
			tbs.ReadInteger(); // version
		}
		tbs.ReadSequence(); // signature algorithm, repeated inside the tbs
		var issuer = new X500DistinguishedName(tbs.ReadEncodedValue().ToArray());
		var thisUpdate = ReadTime(tbs);
		DateTimeOffset? nextUpdate = null;
		// nextUpdate is optional; a time tag here is the only way to tell it from the revoked list
		// that follows.
		if (tbs.HasData && IsTime(tbs.PeekTag()))
		{
			nextUpdate = ReadTime(tbs);
		}
		var revoked = new HashSet<string>(StringComparer.Ordinal);
		// An empty CRL omits the revoked sequence entirely; the [0] extensions tag is not a
		// SEQUENCE, so it is skipped here.
		if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
		{
			var entries = tbs.ReadSequence();
			while (entries.HasData)
			{
				var entry = entries.ReadSequence();
				// Only the serial is kept; entry extensions such as reason codes are not read.
				revoked.Add(NormalizeSerial(entry.ReadIntegerBytes().Span));
			}
		}
		// crlExtensions ([0]) are ignored
		return new RevocationList(issuer, thisUpdate, nextUpdate, revoked, tbsBytes, signatureOid, signature);
	}

	/// <summary>True when this CRL's signature verifies against <paramref name="issuer"/>'s public key.</summary>
	public bool IsSignedBy(X509Certificate2 issuer)
	{
		// The issuer name is compared byte for byte, so two encodings of the same name do not
		// match.
		if (!issuer.SubjectName.RawData.AsSpan().SequenceEqual(Issuer.RawData))
		{
			return false;
		}
		var (hash, ecdsa) = _signatureOid switch
		{
			"1.2.840.113549.1.1.11" => (HashAlgorithmName.SHA256, false),
			"1.2.840.113549.1.1.12" => (HashAlgorithmName.SHA384, false),
			"1.2.840.113549.1.1.13" => (HashAlgorithmName.SHA512, false),
			"1.2.840.10045.4.3.2" => (HashAlgorithmName.SHA256, true),
			"1.2.840.10045.4.3.3" => (HashAlgorithmName.SHA384, true),
			"1.2.840.10045.4.3.4" => (HashAlgorithmName.SHA512, true),
			_ => (default, false)
		};
		// An unknown signature algorithm leaves the hash default with a null name and is treated
		// as unsigned.
		if (hash.Name == null)
		{
			return false;
		}
		if (ecdsa)
		{
			using var key = issuer.GetECDsaPublicKey();
			return key?.VerifyData(_tbs, _signature, hash, DSASignatureFormat.Rfc3279DerSequence) ?? false;
		}
		using var rsa = issuer.GetRSAPublicKey();
		// RSA-PSS CRLs use a different OID and are rejected above, so only PKCS#1 v1.5 is checked
		// here.
		return rsa?.VerifyData(_tbs, _signature, hash, RSASignaturePadding.Pkcs1) ?? false;
	}

	/// <summary>True when <paramref name="certificate"/>'s serial number appears on this list.</summary>
	public bool IsRevoked(X509Certificate2 certificate) =>
		RevokedSerials.Contains(NormalizeSerial(certificate.SerialNumberBytes.Span));

	/// <summary>Canonical form of a DER INTEGER's content bytes: hex without leading zero padding.</summary>
	public static string NormalizeSerial(ReadOnlySpan<byte> serial)
	{
		var start = 0;
		// At least one byte is kept, so a zero serial gives "00" rather than an empty string; e.g.
		// 00 8F 01 becomes "8F01", matching the serial with or without its sign padding.
		while (start < serial.Length - 1 && serial[start] == 0)
		{
			start++;
		}
		return Convert.ToHexString(serial[start..]);
	}

	private static bool IsTime(Asn1Tag tag) =>
		tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UtcTime)) ||
		tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.GeneralizedTime));

	private static DateTimeOffset ReadTime(AsnReader reader) =>
		reader.PeekTag().HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UtcTime))
			? reader.ReadUtcTime()
			: reader.ReadGeneralizedTime();
}
