using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Security;

/// <summary>Pure PEM / certificate parsing helpers.</summary>
public static class PemUtil
{
    /// <summary>
    /// Decodes the PEM block starting at the first header carrying the given
    /// label, or null when the bytes are not PEM with that label. The body is
    /// decoded only after the framework's PemEncoding.TryFind has accepted
    /// the block.
    /// </summary>
    public static byte[]? TryDecodePem(ReadOnlySpan<byte> data, string label)
    {
        // DER starts with a SEQUENCE tag, so such input is not PEM.
        if (data.Length == 0 || data[0] == 0x30)
            return null;
        // This is reached only for input that does not begin with a DER SEQUENCE byte.
        string text;
        try
        {
            text = System.Text.Encoding.ASCII.GetString(data);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return null;
        }
        string marker = "-----BEGIN " + label + "-----";
        int begin = text.IndexOf(marker, StringComparison.Ordinal);
        if (begin < 0)
            return null;
        // TryFind is run on the text from the matched header onward, so it sees the labelled block
        // first and not an earlier block with another label.
        if (!PemEncoding.TryFind(text.AsSpan(begin), out PemFields fields))
            return null;
        // The span comes from the same slice passed to TryFind, because the ranges in fields are
        // relative to that slice.
        ReadOnlySpan<char> body = text.AsSpan(begin);
        return Convert.FromBase64String(body[fields.Base64Data].ToString());
    }

    /// <summary>
    /// Loads every CERTIFICATE block from PEM text, or a single certificate
    /// from bare base64 DER. Empty text yields an empty collection.
    /// </summary>
    public static X509Certificate2Collection LoadCertificates(string text)
    {
        var collection = new X509Certificate2Collection();
        if (string.IsNullOrWhiteSpace(text))
            return collection;

        const string begin = "-----BEGIN CERTIFICATE-----";
        // With any PEM certificate header present, every CERTIFICATE block is imported and other
        // blocks are skipped.
        if (text.Contains(begin, StringComparison.Ordinal))
        {
            collection.ImportFromPem(text.AsSpan());
            return collection;
        }
        // Bare base64 DER.
        byte[] der = Convert.FromBase64String(text.Trim());
        collection.Add(X509CertificateLoader.LoadCertificate(der));
        return collection;
    }

    public static X509Certificate2Collection LoadCertificateFile(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        // A leading SEQUENCE byte means binary DER, which holds exactly one certificate. Anything
        // else is treated as text.
        if (raw.Length > 0 && raw[0] == 0x30)
        {
            X509Certificate2 loaded = X509CertificateLoader.LoadCertificate(raw);
            return new X509Certificate2Collection { loaded };
        }
        return LoadCertificates(System.Text.Encoding.ASCII.GetString(raw));
    }

    /// <summary>
    /// The result is upper-case hex with no separators: 64 characters for the 32-byte SHA-256 hash.
    /// </summary>
    public static string Sha256Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
}
