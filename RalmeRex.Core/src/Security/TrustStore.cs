using System.Security.Cryptography.X509Certificates;

namespace RalmeRex.Core.Security;

/// <summary>
/// The agent's collection of trusted root certificates plus any revocation lists,
/// loaded from disk.
///
/// Each trust directory may contain:
///
///     roots\            Trusted root CAs.
///     intermediates\    Extra intermediates.
///     crl\              Revocation lists for the issuers above.
///
/// Each support directory may contain:
///
///     intermediates\    Additional intermediates.
///     crl\              Additional revocation lists.
///
/// CRL-only directories hold revocation lists directly.
/// </summary>
public sealed class TrustStore
{
    /// <summary>
    /// Each pattern is enumerated separately, so a file could match twice; Enumerate removes
    /// duplicates by path, ignoring case.
    /// </summary>
    private static readonly string[] CertPatterns = ["*.crt", "*.pem", "*.cer"];
    /// <summary>
    /// PEM files are tried as both certificates and CRLs when they sit in a crl folder, and a parse
    /// failure there only adds a load error.
    /// </summary>
    private static readonly string[] CrlPatterns = ["*.crl", "*.pem"];

    public static TrustStore Empty { get; } = new(Array.Empty<X509Certificate2>());

    public IReadOnlyList<X509Certificate2> Roots { get; }
    public IReadOnlyList<X509Certificate2> Intermediates { get; }
    public IReadOnlyList<RevocationList> RevocationLists { get; }
    public IReadOnlyList<string> LoadErrors { get; }

    public TrustStore(
        IEnumerable<X509Certificate2> roots,
        IEnumerable<X509Certificate2>? intermediates = null,
        IEnumerable<RevocationList>? crls = null,
        IEnumerable<string>? errors = null)
    {
        // Duplicates are dropped by thumbprint, so the first occurrence wins and the order is
        // otherwise kept.
        Roots = roots.DistinctBy(c => c.Thumbprint).ToList();
        Intermediates = (intermediates ?? []).DistinctBy(c => c.Thumbprint).ToList();
        // Revocation lists are not deduplicated, so the same list loaded from two folders appears
        // twice.
        RevocationLists = (crls ?? []).ToList();
        LoadErrors = (errors ?? []).ToList();
    }

    public static TrustStore LoadFromDirectories(
        IEnumerable<string> directories,
        IEnumerable<string>? crlOnlyDirectories = null)
        => Load(null, directories, crlOnlyDirectories: crlOnlyDirectories);

    public static TrustStore Load(
        IEnumerable<X509Certificate2>? embeddedRoots,
        IEnumerable<string> directories,
        IEnumerable<string>? supportDirectories = null,
        IEnumerable<string>? crlOnlyDirectories = null)
    {
        // Embedded roots go first, so they win over on-disk copies with the same thumbprint and
        // still pass the CA check below.
        var roots = new List<X509Certificate2>(embeddedRoots ?? []);
        var intermediates = new List<X509Certificate2>();
        var crls = new List<RevocationList>();
        var errors = new List<string>();

        // Missing directories are skipped silently and produce no load error.
        foreach (var dir in directories.Where(Directory.Exists))
        {
            LoadCerts(Path.Combine(dir, "roots"), roots, errors);
            LoadCerts(Path.Combine(dir, "intermediates"), intermediates, errors);
            LoadCrls(Path.Combine(dir, "crl"), crls, errors);
        }

        // Support directories never contribute roots, only intermediates and revocation lists.
        foreach (var dir in (supportDirectories ?? []).Where(Directory.Exists))
        {
            LoadCerts(Path.Combine(dir, "intermediates"), intermediates, errors);
            LoadCrls(Path.Combine(dir, "crl"), crls, errors);
        }

        foreach (var dir in (crlOnlyDirectories ?? []).Where(Directory.Exists))
            LoadCrls(dir, crls, errors);

        // A certificate with no CA:TRUE in its Basic Constraints extension
        // cannot issue anything, so anything misfiled as a root is dropped
        // (and reported in the load errors) rather than used as a trust anchor.
        roots.RemoveAll(c =>
        {
            // A certificate with several Basic Constraints extensions counts as a CA if any one of
            // them says so.
            var isCa = c.Extensions.OfType<X509BasicConstraintsExtension>()
                .Any(b => b.CertificateAuthority);
            if (!isCa)
                errors.Add($"Ignored non-CA certificate in roots: {c.Subject}");
            return !isCa;
        });

        return new TrustStore(roots, intermediates, crls, errors);
    }

    /// <summary>
    /// Revocation lists whose next update time has already passed.
    /// </summary>
    public IReadOnlyList<RevocationList> StaleRevocationLists(DateTimeOffset now)
        => RevocationLists.Where(c => c.NextUpdate is { } n && n < now).ToList();

    private static void LoadCerts(string dir, List<X509Certificate2> into, List<string> errors)
    {
        // Each file is handled on its own, so one unreadable file adds an error and loading
        // carries on with the rest.
        foreach (var file in Enumerate(dir, CertPatterns))
        {
            try
            {
                into.AddRange(PemUtil.LoadCertificateFile(file));
            }
            catch (Exception ex)
            {
                errors.Add($"{file}: {ex.Message}");
            }
        }
    }

    private static void LoadCrls(string dir, List<RevocationList> into, List<string> errors)
    {
        foreach (var file in Enumerate(dir, CrlPatterns))
        {
            try
            {
                into.Add(RevocationList.Parse(File.ReadAllBytes(file)));
            }
            catch (Exception ex)
            {
                errors.Add($"{file}: {ex.Message}");
            }
        }
    }

    private static IEnumerable<string> Enumerate(string dir, string[] patterns)
        => Directory.Exists(dir)
            ? patterns.SelectMany(p => Directory.EnumerateFiles(dir, p)).Distinct(StringComparer.OrdinalIgnoreCase)
            : [];
}
