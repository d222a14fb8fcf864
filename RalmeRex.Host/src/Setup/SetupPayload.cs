using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalmeRex.Core.Security;

namespace RalmeRex.Host.Setup;

/// <summary>
/// What the installer file carries: the pharmacy's security policy, the portals allowed to use it, and its
/// extra certificate authorities (for pharmacies that do not use a public one).
///
/// Each part is read from the file's embedded resources first. When a part is not embedded, the matching
/// file beside the installer is used instead.
///
/// Everything is OPTIONAL: a build that carries nothing still installs, and <see cref="IsComplete"/>
/// tells whether a policy and at least one certificate authority were found.
/// </summary>
internal sealed class SetupPayload
{
    public const string PolicyResource = "RalmeRex.Setup.policy.json";
    public const string OriginsResource = "RalmeRex.Setup.portal-origins.txt";
    public const string RootPrefix = "RalmeRex.Setup.root.";

    /// <summary>null when no policy was found, neither built in nor beside the file.</summary>
    public string? PolicyJson { get; private init; }

    public IReadOnlyList<PayloadCertificate> Roots { get; private init; } = Array.Empty<PayloadCertificate>();
    public IReadOnlyList<string> PortalOrigins { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> Notes { get; private init; } = Array.Empty<string>();

    /// <summary>Resource names that share <see cref="RootPrefix"/>, whether or not each parsed.</summary>
    public int EmbeddedRootFiles { get; private init; }

    /// <summary>True when a policy and at least one certificate authority were found.</summary>
    public bool IsComplete => PolicyJson is not null && Roots.Count > 0;

    public static SetupPayload Load() =>
        Load(Assembly.GetExecutingAssembly(), AppContext.BaseDirectory);

    /// <param name="assembly">The assembly whose embedded resources to read.</param>
    /// <param name="beside">The folder searched for the files that are not embedded.</param>
    internal static SetupPayload Load(Assembly assembly, string beside)
    {
        var notes = new List<string>();

        // Each part is looked for in the embedded resources first; the file beside the installer
        // is read only when that resource is absent. A policy that is embedded but empty still
        // counts as built in, so the loose file is never read in that case.
        string? policyJson = ReadResourceText(assembly, PolicyResource);
        if (policyJson is not null)
        {
            notes.Add("Policy: built into this file.");
        }
        else
        {
            // An unreadable loose policy leaves PolicyJson null rather than failing the load,
            // which makes IsComplete false.
            var loose = Path.Combine(beside, "policy.json");
            if (File.Exists(loose) && SafeReadText(loose) is { } text)
            {
                policyJson = text;
                notes.Add($"Policy: {loose}");
            }
        }

        // An embedded origins list that parses to nothing, for example only comments, falls
        // through to the loose file, unlike the policy, which only falls through when the resource
        // is absent.
        IReadOnlyList<string> origins = ParseOrigins(ReadResourceText(assembly, OriginsResource));
        if (origins.Count > 0)
        {
            notes.Add("Portal addresses: built into this file.");
        }
        else
        {
            var loose = Path.Combine(beside, "portal-origins.txt");
            if (File.Exists(loose))
            {
                origins = ParseOrigins(SafeReadText(loose));
                if (origins.Count > 0)
                {
                    notes.Add($"Portal addresses: {loose}");
                }
            }
        }

        // Certificate authorities. Embedded ones win; a folder beside the file is honoured only when
        // nothing is embedded.
        var roots = new List<PayloadCertificate>();
        int embeddedRootFiles = 0;
        foreach (string name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(RootPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Counted before reading or parsing, so the count includes files that later turn out
            // unusable. That non-zero count is what blocks the folder fallback below.
            embeddedRootFiles++;
            if (ReadResourceBytes(assembly, name) is not { } bytes)
            {
                continue;
            }

            // The resource name minus the prefix becomes the file name shown to the user. For
            // example "RalmeRex.Setup.root.ca.crt" becomes "ca.crt".
            if (Describe(name[RootPrefix.Length..], bytes) is { } root)
            {
                roots.Add(root);
            }
        }

        if (roots.Count > 0)
        {
            notes.Add($"Trusted certificate authority: {roots.Count} built into this file.");
        }
        else if (embeddedRootFiles > 0)
        {
            // The build packed certificate files but none could be used. Say so on its own line, and do
            // not fall back to the folder beside the file instead.
            notes.Add($"{embeddedRootFiles} built-in certificate file(s) could not be used: they are not CA certificates.");
        }
        else
        {
            var folder = Path.Combine(beside, "trust", "roots");
            if (Directory.Exists(folder))
            {
                // Sorted case-insensitively so the install order, and the order shown in notes, do
                // not depend on how the file system enumerates. Unreadable or non-CA files are
                // skipped silently.
                foreach (string file in Directory.EnumerateFiles(folder)
                             .Where(IsCertificateFile)
                             .Order(StringComparer.OrdinalIgnoreCase))
                {
                    if (SafeReadBytes(file) is { } bytes && Describe(Path.GetFileName(file), bytes) is { } root)
                    {
                        roots.Add(root);
                    }
                }

                if (roots.Count > 0)
                {
                    notes.Add($"Trusted certificate authority: {roots.Count} from {folder}");
                }
            }
        }

        return new SetupPayload
        {
            PolicyJson = policyJson,
            Roots = roots,
            PortalOrigins = origins,
            Notes = notes,
            EmbeddedRootFiles = embeddedRootFiles,
        };
    }

    private static bool IsCertificateFile(string file)
    {
        // Lower-cased so ".CRT" and ".Pem" match too. Files with any other extension in the folder
        // are ignored.
        string extension = Path.GetExtension(file).ToLowerInvariant();
        return extension is ".crt" or ".pem" or ".cer";
    }

    /// <summary>Null unless this is a CA certificate, because the store it joins roots every page.</summary>
    private static PayloadCertificate? Describe(string fileName, byte[] bytes)
    {
        try
        {
            // A DER certificate starts with a SEQUENCE byte; anything else is read as PEM. Only the first
            // certificate of a PEM bundle is considered.
            X509Certificate2Collection many = bytes.Length != 0 && bytes[0] == 0x30
                ? new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(bytes))
                : PemUtil.LoadCertificates(Encoding.ASCII.GetString(bytes));
            // A PEM text with no certificate block yields an empty collection, which counts as not
            // a CA.
            if (many.Count == 0)
            {
                return null;
            }

            X509Certificate2 certificate = many[0];
            // Only the metadata is kept. The returned record holds the original bytes, so the
            // loaded certificate can be disposed here.
            using (certificate)
            {
                // A certificate with no basic constraints extension, or one with the CA flag off,
                // is rejected. A leaf certificate therefore never reaches the trust store.
                if (!certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(b => b.CertificateAuthority))
                {
                    return null;
                }

                return new PayloadCertificate(
                    fileName,
                    bytes,
                    certificate.Subject,
                    certificate.NotAfter,
                    PemUtil.Sha256Fingerprint(certificate));
            }
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                       or ArgumentException or FormatException)
        {
            return null;
        }
    }

    private static IReadOnlyList<string> ParseOrigins(string? text)
    {
        return text is null
            ? Array.Empty<string>()
            : InstallPlan.NormalizeOrigins(text
                .Split(['\n', '\r', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => !line.StartsWith('#')));
    }

    private static string? ReadResourceText(Assembly assembly, string name)
    {
        if (ReadResourceBytes(assembly, name) is not { } bytes)
        {
            return null;
        }

        string text = Encoding.UTF8.GetString(bytes);
        // A UTF-8 byte order mark survives GetString as U+FEFF. It is stripped so JSON parsing and
        // origin matching see clean text.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    private static byte[]? ReadResourceBytes(Assembly assembly, string name)
    {
        using Stream? stream = assembly.GetManifestResourceStream(name);
        // A missing resource gives a null stream. Returning null here is what lets the caller try
        // the file beside the installer.
        if (stream is null)
        {
            return null;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private static string? SafeReadText(string file)
    {
        try
        {
            return File.ReadAllText(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static byte[]? SafeReadBytes(string file)
    {
        try
        {
            return File.ReadAllBytes(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
