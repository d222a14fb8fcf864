using System.IO;
using System.Text.Json.Serialization;

namespace RalmeRex.Host.Setup;

/// <summary>
/// Where an install puts things, for either scope. Pure logic, no registry, no
/// elevation - so it is unit-testable and the two scopes cannot drift apart: both
/// call <see cref="For"/>.
/// </summary>
internal static class InstallPlan
{
    /// <summary>Product folder name, shared by both scopes.</summary>
    public const string ProductFolder = "RalmeRex";

    /// <summary>Host data root under ProgramData (policy, trust roots).</summary>
    public const string DataFolder = "RalmeRex";

    public const string ExeName = "RalmeRex.exe";
    public const string ShortcutName = ProductFolder + ".lnk";

    /// <summary>HKCU autostart key (per-user, no elevation needed to write it).</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The Run value name reuses the data folder name, so install and uninstall address the same
    /// value.
    /// </summary>
    public const string RunValueName = DataFolder;

    public static string MachineDirectory(InstallRoots roots) =>
        Path.Combine(roots.ProgramFiles, ProductFolder);

    /// <summary>
    /// The per-user location needs no elevation, e.g. LocalAppData\Programs\RalmeRex.
    /// </summary>
    public static string UserDirectory(InstallRoots roots) =>
        Path.Combine(roots.LocalAppData, "Programs", ProductFolder);

    public static string MachineDataDirectory(InstallRoots roots) =>
        Path.Combine(roots.ProgramData, DataFolder);

    public static string MachinePolicyFile(InstallRoots roots) =>
        Path.Combine(MachineDataDirectory(roots), "policy.json");

    /// <summary>Where the binaries go for <paramref name="scope"/>.</summary>
    public static string Directory(InstallScope scope, InstallRoots roots) =>
        scope == InstallScope.Machine ? MachineDirectory(roots) : UserDirectory(roots);

    /// <summary>
    /// Resolve a complete target. For user scope <paramref name="machinePolicyExists"/>
    /// decides whether the agent inherits the administrator-owned policy (which it
    /// is not allowed to override) or runs with its own.
    /// </summary>
    public static InstallTarget For(InstallScope scope, InstallRoots roots, bool machinePolicyExists, bool sealedBuild = false)
    {
        var dir = Directory(scope, roots);
        var exe = Path.Combine(dir, ExeName);
        if (scope == InstallScope.Machine)
        {
            // Machine scope ignores machinePolicyExists: policy and trust roots always sit under
            // ProgramData, outside the installed program folder.
            return new InstallTarget(
                scope,
                dir,
                exe,
                MachinePolicyFile(roots),
                PolicyOwner.Administrator,
                Path.Combine(MachineDataDirectory(roots), "trust", "roots"),
                Path.Combine(roots.CommonPrograms, ShortcutName),
                $"\"{exe}\" --tray"
            ) { SealedBuild = sealedBuild };
        }

        // Build-sealed: the program carries its rules of its own, so there is no
        // policy file next to it at all.
        if (sealedBuild)
        {
            // Sealed wins over machinePolicyExists for user scope, so even an existing
            // administrator policy is not pointed to.
            return new InstallTarget(
                scope,
                dir,
                exe,
                PolicyFile: null,
                PolicyOwner.BuiltIntoProgram,
                Path.Combine(dir, "trust", "roots"),
                Path.Combine(roots.UserPrograms, ShortcutName),
                $"\"{exe}\" --tray"
            ) { SealedBuild = true };
        }

        // User scope: a per-user policy lives next to the agent. If an administrator
        // policy exists, point the agent at it so it resolves as administrator-owned.
        var policyFile = machinePolicyExists
            ? MachinePolicyFile(roots)
            : Path.Combine(dir, "policy.json");
        // Without an administrator policy the agent is told explicitly where its own policy file
        // is; with one, no flag is passed so it resolves the machine policy itself.
        var command = machinePolicyExists
            ? $"\"{exe}\" --tray"
            : $"\"{exe}\" --tray --policy \"{policyFile}\"";
        return new InstallTarget(
            scope,
            dir,
            exe,
            policyFile,
            machinePolicyExists ? PolicyOwner.Administrator : PolicyOwner.ThisAccount,
            Path.Combine(dir, "trust", "roots"),
            Path.Combine(roots.UserPrograms, ShortcutName),
            command
        );
    }

    /// <summary>
    /// True when the given image lives directly inside one of the install directories.
    /// </summary>
    public static bool IsInsideInstall(string? exePath, InstallRoots roots)
    {
        if (string.IsNullOrEmpty(exePath))
        {
            return false;
        }
        // GetFullPath resolves relative segments first, so "..\\" tricks compare as the real
        // folder.
        var dir = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (dir is null)
        {
            return false;
        }
        foreach (var candidate in new[] { MachineDirectory(roots), UserDirectory(roots) })
        {
            // Exact directory match only, case-insensitive as Windows paths are; a copy in a
            // subfolder of an install directory does not count.
            if (dir.Equals(candidate.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Policy origins the browser-native delta will carry for loopback and LNA.
    /// Every one is normalized through <c>OriginMatcher</c> first, so each becomes
    /// the bounded scheme://host[:port] form; anything with a path, query or
    /// fragment is dropped.
    /// </summary>
    public static IReadOnlyList<string> NormalizeOrigins(IEnumerable<string>? origins)
    {
        var seen = new List<string>();
        // A null sequence is treated as empty and yields an empty list.
        foreach (var raw in origins ?? Array.Empty<string>())
        {
            // Only a bare origin passes: any path other than "" or "/", any query or fragment
            // skips the entry rather than trimming it.
            if (!RalmeRex.Core.Security.OriginMatcher.TryParseOrigin(raw, out var uri) ||
                uri is not ({ AbsolutePath: "" } or { AbsolutePath: "/" }) ||
                uri.Query.Length > 0 ||
                uri.Fragment.Length > 0)
            {
                continue;
            }
            var normalized = RalmeRex.Core.Security.OriginMatcher.Normalize(uri);
            if (!seen.Contains(normalized, StringComparer.Ordinal))
            {
                seen.Add(normalized);
            }
        }
        return seen;
    }

    /// <summary>Distinct lower-cased hostnames of <paramref name="normalizedOrigins"/>: the host-pattern set the Firefox delta uses.</summary>
    public static IReadOnlyList<string> HostsOf(IEnumerable<string> normalizedOrigins)
    {
        var seen = new List<string>();
        foreach (var origin in normalizedOrigins)
        {
            // Entries that fail to parse are skipped silently; two origins on different ports of
            // the same host give one host.
            if (RalmeRex.Core.Security.OriginMatcher.TryParseOrigin(origin, out var uri))
            {
                var host = uri.Host.ToLowerInvariant();
                if (!seen.Contains(host, StringComparer.Ordinal))
                {
                    seen.Add(host);
                }
            }
        }
        return seen;
    }

    public enum PolicyValueKind
    {
        Origin,
        Host
    }

    public sealed record BrowserListPolicy(
        string SubKey,
        PolicyValueKind Kind,
        string Browser);

    /// <summary>
    /// The browser-native "let this site reach private network ranges" policy
    /// locations.
    /// </summary>
    public static IReadOnlyList<BrowserListPolicy> BrowserPolicies { get; } =
    [
        new(@"Software\Policies\Google\Chrome\LoopbackNetworkAllowedForUrls", PolicyValueKind.Origin, "Chrome"),
        new(@"Software\Policies\Google\Chrome\LocalNetworkAccessAllowedForUrls", PolicyValueKind.Origin, "Chrome"),
        new(@"Software\Policies\Microsoft\Edge\LoopbackNetworkAllowedForUrls", PolicyValueKind.Origin, "Edge"),
        new(@"Software\Policies\Microsoft\Edge\LocalNetworkAccessAllowedForUrls", PolicyValueKind.Origin, "Edge"),
        new(@"Software\Policies\Mozilla\Firefox\LocalNetworkAccess\SkipDomains", PolicyValueKind.Host, "Firefox"),
    ];
}

/// <summary>
/// Request written by the setup app and consumed by the elevated service for a
/// machine-scope install or uninstall.
/// </summary>
internal sealed class MachineInstallRequest
{
    /// <summary>
    /// Normalized explicit-approval origins needing the system-level browser
    /// local-network policy. Empty for a base-only install.
    /// </summary>
    [JsonPropertyName("origins")]
    public List<string> Origins { get; set; } = new();

    /// <summary>
    /// Whether the elevated install should import the enterprise roots the Windows
    /// policy already pins into this agent's private store. Defaults to on.
    /// </summary>
    [JsonPropertyName("importWindowsRoot")]
    public bool ImportWindowsRoot { get; set; } = true;
}
