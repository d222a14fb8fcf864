using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using RalmeRex.Core.Security;

namespace RalmeRex.Host.Security;

/// <summary>
/// The policy and trusted roots this build carries inside itself.
/// </summary>
/// <remarks>
/// A deployment can specify its own trust instead. Nothing here changes that
/// it only gives the agent something to refuse by default.
/// </remarks>
internal sealed class EmbeddedBaseline
{
    /// <summary>The resources are embedded in this assembly at build time</summary>
    public static EmbeddedBaseline Current { get; } = Load(Assembly.GetExecutingAssembly());

    /// <summary>Nothing embedded</summary>
    internal static EmbeddedBaseline None { get; } =
        new(null, null, [], 0);

    private EmbeddedBaseline(
        TrustPolicy? policy, string? policyError, IReadOnlyList<X509Certificate2> roots, int rootFiles)
    {
        Policy = policy;
        PolicyError = policyError;
        Roots = roots;
        RootFiles = rootFiles;
    }

    /// <summary>Null when the build shipped no parsable policy</summary>
    public TrustPolicy? Policy { get; }

    /// <summary>Why <see cref="Policy"/> is null when the resource was present but broken</summary>
    public string? PolicyError { get; }

    public IReadOnlyList<X509Certificate2> Roots { get; }

    /// <summary>How many root resources were present, including any that would not read</summary>
    public int RootFiles { get; }

    /// <summary>True when the build carried any settings of its own</summary>
    public bool Exists => Policy is not null || PolicyError is not null || Roots.Count > 0;

    /// <summary>What this build would do even if asked for nothing</summary>
    public TrustPolicy Floor => Policy ?? TrustPolicy.Hardened();

    /// <summary>Subjects, for listing trusted roots on screen</summary>
    public IReadOnlyList<string> RootSubjects =>
        Roots.Select(c => { var n = c.GetNameInfo(X509NameType.SimpleName, false); return n is { Length: > 0 } ? n : c.Subject; }).ToList();

    /// <summary>
    /// Reads the policy resource and every resource under the root prefix. A missing policy leaves
    /// both Policy and PolicyError null, so Floor falls back to TrustPolicy.Hardened().
    /// </summary>
    internal static EmbeddedBaseline Load(Assembly assembly)
    {
        TrustPolicy? policy = null;
        string? policyError = null;

        var policyText = ReadText(assembly, "RalmeRex.Setup.policy.json");
        if (policyText is not null)
        {
            try
            {
                // A resource holding the JSON literal null deserializes to null without throwing,
                // so that case is caught just below and recorded as an error rather than treated
                // as absent.
                policy = JsonSerializer.Deserialize<TrustPolicy>(policyText, TrustPolicy.SerializerOptions);
                if (policy is null)
                    policyError = "the policy built into this build is empty";
            }
            catch (JsonException e)
            {
                // Only JSON errors are turned into a message here. Any other exception from
                // deserialization propagates out of Load, and so out of the static initializer of
                // Current.
                policyError = "the policy built into this build is not valid JSON: " + e.Message;
            }
        }

        var roots = new List<X509Certificate2>();
        var rootFiles = 0;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // Ordinal comparison, because manifest resource names are case-sensitive identifiers
            // and the match must not depend on culture.
            if (!name.StartsWith("RalmeRex.Setup.root.", StringComparison.Ordinal))
                continue;

            // Counted before reading, so a root resource that is empty or fails to parse still
            // shows up in RootFiles while adding nothing to Roots.
            rootFiles++;
            var raw = ReadBytes(assembly, name);
            if (raw is null || raw.Length == 0)
                continue;

            try
            {
                // A .cer is DER: 0x30 opens its SEQUENCE. Nothing else in X.509 starts that way
                var certs = raw[0] == 0x30
                    ? new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(raw))
                    : PemUtil.LoadCertificates(Encoding.ASCII.GetString(raw));
                // A PEM resource can carry several certificates, so one resource can add more than
                // one root.
                foreach (var c in certs)
                    roots.Add(c);
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or ArgumentException or FormatException)
            {
                // One unreadable resource is dropped rather than taking the others with it
            }
        }

        // Roots may be empty while RootFiles is nonzero when every root resource was unreadable.
        return new EmbeddedBaseline(policy, policyError, roots, rootFiles);
    }

    private static string? ReadText(Assembly assembly, string name)
    {
        var raw = ReadBytes(assembly, name);
        if (raw is null)
            return null;

        var text = Encoding.UTF8.GetString(raw);
        // Drops a leading byte order mark, which GetString keeps as U+FEFF and which the JSON
        // reader would otherwise reject.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    private static byte[]? ReadBytes(Assembly assembly, string name)
    {
        // Returns null for a name the assembly does not carry, which ReadText passes on as "no
        // policy shipped".
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null)
            return null;

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// RootFiles equals the number of roots passed in, since a test has no unreadable resources to
    /// count.
    /// </summary>
    internal static EmbeddedBaseline ForTest(
        TrustPolicy? policy, string? policyError = null, IEnumerable<X509Certificate2>? roots = null)
    {
        var list = (roots ?? []).ToList();
        return new EmbeddedBaseline(policy, policyError, list, list.Count);
    }
}
