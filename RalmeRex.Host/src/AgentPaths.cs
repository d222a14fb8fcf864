/*
 * Works out where the agent keeps its data from the machine-wide and per-user application data
 * folders, plus the install folder. The constructor picks the policy file and the trust folder
 * lists from the two optional overrides and the allowOverrides flag. It then creates the user and
 * logs folders. Each other path property is only computed from these roots, on every read.
 */
namespace RalmeRex.Host;

/// <summary>
/// Per-user and per-machine data layout. Trust anchors come from the install and machine folders,
/// or from an explicit override when overrides are allowed.
/// </summary>
public sealed class AgentPaths
{
    public string MachineDir { get; }
    public string UserDir { get; }
    public string PolicyFile { get; }
    public string LogsDir => Path.Combine(UserDir, "logs");
    public string UserPresetsDir => Path.Combine(UserDir, "presets");
    public string MachinePresetsDir => Path.Combine(MachineDir, "presets");
    public string DecisionsFile => Path.Combine(UserDir, "decisions.json");
    public string TlsDir => Path.Combine(UserDir, "tls");
    public string WebView2Dir => Path.Combine(UserDir, "webview2");
    public string MachinePrintersFile => Path.Combine(MachineDir, "printers.json");
    public string UserPrintersFile => Path.Combine(UserDir, "printers.json");
    public string HistoryFile => Path.Combine(UserDir, "history.jsonl");
    public string CrlCacheDir => Path.Combine(UserDir, "crl-cache");
    /// <summary>
    /// Root folders come first, then support folders, in the order the constructor listed them.
    /// </summary>
    public IReadOnlyList<string> TrustDirs { get; }
    public IReadOnlyList<string> RootTrustDirs { get; }
    public IReadOnlyList<string> SupportTrustDirs { get; }
    /// <summary>
    /// Holds a value only when allowOverrides was false; otherwise it stays null even if an
    /// override was passed.
    /// </summary>
    public string? IgnoredPolicyOverride { get; }
    public string? IgnoredTrustOverride { get; }

    /// <summary>
    /// InstallDir's initializer runs before this constructor body, so it is already set when the
    /// install trust folder is built from it.
    /// </summary>
    public AgentPaths(string? policyOverride = null, string? trustOverride = null, bool allowOverrides = true)
    {
        MachineDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)!,
            "RalmeRex");
        UserDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)!,
            "RalmeRex");
        var machineTrust = Path.Combine(MachineDir, "trust");
        var installTrust = Path.Combine(InstallDir, "trust");
        // When overrides are not allowed, the values passed in are kept for reporting and then
        // cleared, so the steps below fall back to the machine defaults.
        if (!allowOverrides)
        {
            IgnoredPolicyOverride = policyOverride;
            IgnoredTrustOverride = trustOverride;
            policyOverride = null;
            trustOverride = null;
        }

        PolicyFile = policyOverride ?? Path.Combine(MachineDir, "policy.json");
        // Three cases: an explicit trust override is the only root; with overrides allowed but
        // none given, both the install and machine folders are roots; with overrides not allowed,
        // only the machine folder is a root and the install folder is demoted to support.
        if (trustOverride is not null)
        {
            RootTrustDirs = [trustOverride];
            SupportTrustDirs = [];
        }
        else if (allowOverrides)
        {
            RootTrustDirs = [installTrust, machineTrust];
            SupportTrustDirs = [];
        }
        else
        {
            RootTrustDirs = [machineTrust];
            SupportTrustDirs = [installTrust];
        }
        TrustDirs = RootTrustDirs.Concat(SupportTrustDirs).ToArray();
        // Only these two folders are created here; TlsDir, CrlCacheDir and the others are not
        // created by this class.
        Directory.CreateDirectory(UserDir);
        Directory.CreateDirectory(LogsDir);
    }

    public string InstallDir { get; } = AppContext.BaseDirectory;
}
