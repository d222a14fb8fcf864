using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;
using Microsoft.Win32;

namespace RalmeRex.Host.Setup;

/// <summary>
/// Installs the agent onto this PC from the running program.
///
/// <list type="bullet">
///   <item>copies the program into the install folder,</item>
///   <item>writes the security policy and the certificate authorities this body carries
///         beside it,</item>
///   <item>adds the certificate authority to the Windows trust store for a machine-wide
///         install,</item>
///   <item>starts the agent at sign-in and adds a Start-menu shortcut,</item>
///   <item>writes the browsers' managed allow-lists, so the first print is not a pop-up, and</item>
///   <item>leaves an install record.</item>
/// </list>
///
/// A machine-wide install is done through UAC's runas: this process keeps running as the
/// person, and only <see cref="RunMachineHelper"/> is elevated.
/// </summary>
internal static class SelfInstaller
{
    public const string MachineVerb = "--install-machine";

    private const int MaxRequestBytes = 64 * 1024;

    /// <summary>
    /// Both halves serialize with these same Web defaults (camelCase names, case-insensitive
    /// reading), so the request and result files round-trip between them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>True when this process has an administrator's rights right now.</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>True when this body's policy and certificate authority were sealed in at build time.</summary>
    public static bool Sealed => EmbeddedBaseline.Current.Exists;

    /// <summary>True when the program is the single-file publish; a copy of that one file is then the whole program.</summary>
    public static bool IsSingleFile
    {
        get
        {
            string? exe = Environment.ProcessPath;
            // The single-file publish is recognised by the absence of RalmeRex.dll beside
            // the executable. A missing ProcessPath counts as not single-file.
            return exe is not null && !File.Exists(Path.Combine(Path.GetDirectoryName(exe) ?? ".", "RalmeRex.dll"));
        }
    }

    /// <summary>The agents already installed on this PC, wherever they were put.</summary>
    public static IReadOnlyList<InstallTarget> Existing(InstallRoots roots)
    {
        var found = new List<InstallTarget>();
        // Whether an administrator policy file exists decides the planned layout, so it is checked
        // the same way here as in Install.
        bool enterprise = File.Exists(InstallPlan.MachinePolicyFile(roots));
        foreach (InstallScope scope in new[] { InstallScope.Machine, InstallScope.User })
        {
            var target = InstallPlan.For(scope, roots, enterprise, Sealed);
            if (File.Exists(target.ExeFile))
            {
                found.Add(target);
            }
        }
        return found;
    }

    /// <summary>The version of the agent installed at <paramref name="target"/>, or null.</summary>
    public static string? InstalledVersion(InstallTarget target)
    {
        try
        {
            return File.Exists(target.ExeFile)
                ? FileVersionInfo.GetVersionInfo(target.ExeFile).FileVersion
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Installs the agent into <paramref name="scope"/>.
    ///
    /// Called in-process for a per-account install, and on the elevated side
    /// (<see cref="RunMachineHelper"/>) for a machine-wide one.
    /// </summary>
    public static InstallOutcome Install(
        InstallScope scope,
        SetupPayload payload,
        IEnumerable<string> origins,
        InstallRoots? rootsOverride = null,
        bool importWindowsRoot = true)
    {
        var roots = rootsOverride ?? InstallRoots.System;
        bool enterprise = File.Exists(InstallPlan.MachinePolicyFile(roots));
        var target = InstallPlan.For(scope, roots, enterprise, Sealed);
        // The outcome starts out as succeeded. Any caught exception ends the remaining steps, and
        // a failed outcome is returned that keeps the steps, warnings and stopped count gathered
        // so far.
        var outcome = new InstallOutcome(scope, target, Succeeded: true);
        IReadOnlyList<string> originList = InstallPlan.NormalizeOrigins(origins);

        try
        {
            // A copy that is still running keeps its files locked; stop it first.
            outcome.StoppedAgents = StopAgentsIn(target.Directory, outcome);
            CopyProgram(target, outcome);
            WritePolicy(target, payload, outcome);
            WriteTrustRoots(target, payload, outcome);
            // Only a machine-wide install touches the LocalMachine root store; a per-account
            // install relies on the trust folder alone.
            if (scope == InstallScope.Machine && importWindowsRoot)
            {
                ImportWindowsRoots(payload, outcome);
            }
            WriteRunKey(scope, target, outcome);
            WriteShortcut(target, outcome);
            WriteBrowserPolicies(scope, originList, outcome);
            WriteReceipt(target, originList, payload, outcome);
            return outcome;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ProtocolException)
        {
            var failed = new InstallOutcome(scope, target, Succeeded: false)
            {
                Failure = ex.Message,
                StoppedAgents = outcome.StoppedAgents,
            };
            failed.Steps.AddRange(outcome.Steps);
            failed.Warnings.AddRange(outcome.Warnings);
            return failed;
        }
    }

    /// <summary>
    /// Installs machine-wide, asking for an administrator's rights through one UAC prompt.
    ///
    /// Returns <c>null</c> when the person cancelled the prompt or the helper did not run
    /// elevated.
    /// </summary>
    public static async Task<InstallOutcome?> RequestMachineInstallAsync(
        SetupPayload payload,
        IEnumerable<string> origins,
        bool importWindowsRoot = true)
    {
        if (IsElevated())
        {
            return Install(InstallScope.Machine, payload, origins, importWindowsRoot: importWindowsRoot);
        }

        // A fresh GUID gives each attempt its own request file. The result file is always the
        // request path plus ".result", which is the same rule the helper uses to write it.
        string request = Path.Combine(Path.GetTempPath(), $"divergence-install-{Guid.NewGuid():N}.json");
        string resultFile = request + ".result";
        await File.WriteAllTextAsync(request, JsonSerializer.Serialize(new MachineInstallRequest
        {
            Origins = InstallPlan.NormalizeOrigins(origins).ToList(),
            ImportWindowsRoot = importWindowsRoot,
        }, Json)).ConfigureAwait(false);

        try
        {
            // The request path is quoted because the temp folder can contain spaces.
            var start = new ProcessStartInfo(Environment.ProcessPath!, $"{MachineVerb} \"{request}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using Process? helper = Process.Start(start);
            if (helper is null)
            {
                return null;
            }
            await helper.WaitForExitAsync().ConfigureAwait(false);

            // A helper that started but found itself without administrator rights is treated like
            // a cancel, not as a failed install.
            if (helper.ExitCode == HelperNotElevated)
            {
                return null;
            }
            return ReadResult(resultFile, helper.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            return null;
        }
        finally
        {
            // The request and result files are removed on every path: success, cancel or
            // exception.
            Delete(request);
            Delete(resultFile);
        }
    }

    /// <summary>Exit codes of the elevated half.</summary>
    public const int HelperOk = 0;
    public const int HelperInvalid = 2;
    public const int HelperNotElevated = 5;
    public const int HelperFailed = 6;

    /// <summary>
    /// The elevated half ( <c>--install-machine &lt;request&gt;</c> ). It reads its request
    /// from a file and writes a result file the caller reads once this process has exited.
    /// </summary>
    public static int RunMachineHelper(string requestFile)
    {
        if (!IsElevated())
        {
            return HelperNotElevated;
        }

        MachineInstallRequest? request;
        try
        {
            // A few lines of JSON from this host; anything larger is not what this host wrote.
            var info = new FileInfo(requestFile);
            // The file is limited to 64 KiB before it is read, so that an oversized file is
            // rejected without loading it.
            if (!info.Exists || info.Length > MaxRequestBytes)
            {
                return HelperInvalid;
            }
            request = JsonSerializer.Deserialize<MachineInstallRequest>(File.ReadAllText(requestFile), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return HelperInvalid;
        }
        if (request is null)
        {
            return HelperInvalid;
        }

        // The payload is loaded again inside the elevated process; only the origins and the import
        // flag travel through the request file.
        InstallOutcome outcome = Install(
            InstallScope.Machine,
            SetupPayload.Load(),
            request.Origins,
            importWindowsRoot: request.ImportWindowsRoot);
        try
        {
            File.WriteAllText(requestFile + ".result", JsonSerializer.Serialize(new HelperResult
            {
                Succeeded = outcome.Succeeded,
                Directory = outcome.Target.Directory,
                PolicyFile = outcome.Target.PolicyFile ?? "",
                Steps = outcome.Steps,
                Warnings = outcome.Warnings,
                Failure = outcome.Failure,
                StoppedAgents = outcome.StoppedAgents,
            }, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The exit code still says how it went; only the detailed sentences are lost.
        }
        return outcome.Succeeded ? HelperOk : HelperFailed;
    }

    private static InstallOutcome ReadResult(string resultFile, int exitCode)
    {
        // A missing or unreadable result still leaves an honest failure to show.
        var target = InstallPlan.For(InstallScope.Machine, InstallRoots.System, machinePolicyExists: true, sealedBuild: Sealed);
        HelperResult? result = null;
        try
        {
            if (File.Exists(resultFile))
            {
                result = JsonSerializer.Deserialize<HelperResult>(File.ReadAllText(resultFile), Json);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            result = null;
        }

        // A missing or unreadable result file still counts as success when the exit code is
        // HelperOk; only a result that says it failed, or a non-zero code, turns this into a
        // failure.
        bool ok = exitCode == HelperOk && (result?.Succeeded ?? true);
        var outcome = new InstallOutcome(InstallScope.Machine, target, ok)
        {
            Failure = ok ? null : result?.Failure ?? $"The administrator part of the install failed (code {exitCode}).",
            StoppedAgents = result?.StoppedAgents ?? 0,
        };
        if (result is not null)
        {
            outcome.Steps.AddRange(result.Steps);
            outcome.Warnings.AddRange(result.Warnings);
        }
        return outcome;
    }

    // --- the copy itself ------------------------------------------------------------

    private static void CopyProgram(InstallTarget target, InstallOutcome outcome)
    {
        string self = Environment.ProcessPath ?? throw new IOException("Could not work out which file is running.");
        string source = Path.GetDirectoryName(self)!;
        Directory.CreateDirectory(target.Directory);

        // The program already runs from the install folder; there is nothing to copy.
        if (string.Equals(
                Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(target.Directory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            outcome.Steps.Add($"Already in {target.Directory}; the program files were left as they are.");
            return;
        }

        if (IsSingleFile)
        {
            // Only the one executable is copied here; any other files beside it are left behind.
            File.Copy(self, target.ExeFile, overwrite: true);
            outcome.Steps.Add($"Program: {target.ExeFile}");
            return;
        }

        // A normal (multi-file) body is a whole folder: take all of it, keep the layout.
        int files = 0;
        // Subfolders are walked too, and each relative path is recreated under the install folder.
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            string destination = Path.Combine(target.Directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
            files++;
        }
        outcome.Steps.Add($"Program: {files} files to {target.Directory}");
    }

    // --- policy and trust ------------------------------------------------------------

    private static void WritePolicy(InstallTarget target, SetupPayload payload, InstallOutcome outcome)
    {
        // When the policy is built in, or the plan has no policy file, no file is written at all.
        if (target.Policy == PolicyOwner.BuiltIntoProgram || target.PolicyFile is null)
        {
            outcome.Steps.Add("Security policy: built into the program, where nothing on this PC can relax it.");
            return;
        }

        // A body without a policy payload leaves the agent's own built-in default.
        if (payload.PolicyJson is null)
        {
            outcome.Warnings.Add("This installer carries no security policy, so the agent will use its built-in default (it asks the person at the PC before an unknown site may print).");
            return;
        }

        // For a per-account install, an administrator-owned policy is already in force;
        // it is left as it is.
        if (target.Scope == InstallScope.User && target.Policy == PolicyOwner.Administrator)
        {
            outcome.Steps.Add($"Security policy: the administrator-owned {target.PolicyFile} is already in force and was left alone.");
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target.PolicyFile)!);
        // An existing policy file at this path is replaced.
        File.WriteAllText(target.PolicyFile, payload.PolicyJson);
        outcome.Steps.Add($"Security policy: {target.PolicyFile}");
    }

    private static void WriteTrustRoots(InstallTarget target, SetupPayload payload, InstallOutcome outcome)
    {
        // A sealed body trusts the authority built into it; a folder would be ignored.
        if (Sealed && target.Scope == InstallScope.User)
        {
            outcome.Steps.Add("Trusted certificate authority: built into the program. A certificate added to a folder on this PC is ignored.");
            return;
        }

        if (payload.Roots.Count == 0)
        {
            outcome.Warnings.Add("This installer carries no certificate authority, so no website can be trusted automatically. Printing will not work until one is installed.");
            return;
        }

        Directory.CreateDirectory(target.TrustRootsDir);
        foreach (PayloadCertificate root in payload.Roots)
        {
            // Each file name is stripped of characters Windows forbids. Two roots whose names
            // clean to the same string overwrite each other.
            File.WriteAllBytes(Path.Combine(target.TrustRootsDir, SafeFileName(root.FileName)), root.Bytes);
            outcome.Steps.Add($"Trusted certificate authority: {root.Subject} (expires {root.NotAfter.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)})");
        }
        outcome.Steps.Add($"Trust folder: {target.TrustRootsDir}");
    }

    /// <summary>
    /// Adds the certificate authority to the operating system's own store. A second install
    /// importing it again is a no-op: an authority already in the store is left alone.
    /// </summary>
    private static void ImportWindowsRoots(SetupPayload payload, InstallOutcome outcome)
    {
        foreach (PayloadCertificate root in payload.Roots)
        {
            try
            {
                // The store is opened once per certificate, so that one failure only skips that
                // certificate.
                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(
                    root.Bytes.Length != 0 && root.Bytes[0] == 0x30
                        ? root.Bytes
                        : PemUtil.LoadCertificates(Encoding.ASCII.GetString(root.Bytes))[0].RawData);

                // validOnly is false so that an expired or untrusted copy already in the store
                // still counts as present.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, validOnly: false).Count > 0)
                {
                    outcome.Steps.Add("Windows already trusts the certificate authority.");
                    continue;
                }
                store.Add(certificate);
                outcome.Steps.Add("Windows now trusts the certificate authority (Local Machine → Trusted Root).");
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {
                // Only crypto and access errors become a warning. Other exceptions, such as a PEM
                // with no certificate, reach Install's handler only if they are among the types it
                // catches.
                outcome.Warnings.Add($"Could not add the certificate authority to the Windows trust store: {ex.Message}. Printing still works.");
            }
        }
    }

    // --- autostart, shortcut, browser policy, record ----------------------------------

    private static void WriteRunKey(InstallScope scope, InstallTarget target, InstallOutcome outcome)
    {
        // The hive decides who sees the entry: LocalMachine starts the agent for every user,
        // CurrentUser for this account only.
        RegistryKey hive = scope == InstallScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        using RegistryKey key = hive.CreateSubKey(InstallPlan.RunKey)
            ?? throw new IOException("Could not open Software\\Microsoft\\Windows\\CurrentVersion\\Run.");
        key.SetValue(InstallPlan.RunValueName, target.RunCommand, RegistryValueKind.String);
        outcome.Steps.Add($"Starts at sign-in ({(scope == InstallScope.Machine ? "every user" : "this account")}).");

        // A machine-wide agent replaces the per-account start-up entry rather than running beside it.
        if (scope == InstallScope.Machine)
        {
            using RegistryKey? own = Registry.CurrentUser.OpenSubKey(InstallPlan.RunKey, writable: true);
            if (own?.GetValue(InstallPlan.RunValueName) is not null)
            {
                own.DeleteValue(InstallPlan.RunValueName, throwOnMissingValue: false);
                outcome.Steps.Add("Removed the old per-account start-up entry (the machine-wide one replaces it).");
            }
        }
    }

    // The shortcut is written through the Windows shell, late-bound.
    /// <summary>
    /// Writes the Start-menu shortcut. A failure here is reported as a warning, not a failed
    /// install: the agent still starts at sign-in through the run key.
    /// </summary>
    private static void WriteShortcut(InstallTarget target, InstallOutcome outcome)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target.ShortcutFile)!);
            Type shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new IOException("WScript.Shell is not available.");
            object shell = Activator.CreateInstance(shellType)
                ?? throw new IOException("WScript.Shell could not be created.");
            try
            {
                object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [target.ShortcutFile], System.Globalization.CultureInfo.InvariantCulture)
                    ?? throw new IOException("The shortcut could not be created.");
                void Set(string property, string value)
                {
                    link.GetType().InvokeMember(property, BindingFlags.SetProperty, null, link, [value], System.Globalization.CultureInfo.InvariantCulture);
                }
                Set("TargetPath", target.ExeFile);
                Set("WorkingDirectory", target.Directory);
                Set("IconLocation", target.ExeFile + ",0");
                Set("Description", "RalmeRex Lab Console");
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null, System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
            outcome.Steps.Add($"Start-menu shortcut: {target.ShortcutFile}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or MissingMethodException or TargetInvocationException)
        {
            outcome.Warnings.Add($"Could not create the Start-menu shortcut: {ex.Message}. The agent still starts at sign-in.");
        }
    }

    /// <summary>
    /// Writes the browsers' own managed allow policies, so a portal site the installer was
    /// built for may reach the agent without the browser asking. Duplicates are not added twice.
    /// </summary>
    private static void WriteBrowserPolicies(InstallScope scope, IReadOnlyList<string> origins, InstallOutcome outcome)
    {
        if (origins.Count == 0)
        {
            outcome.Warnings.Add("No portal addresses were built into this installer, so each browser will ask once per site before the portal may reach this agent (\"Apps on this device\" → Allow).");
            return;
        }

        IReadOnlyList<string> hosts = InstallPlan.HostsOf(origins);
        RegistryKey hive = scope == InstallScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        var done = new List<string>();

        foreach (InstallPlan.BrowserListPolicy policy in InstallPlan.BrowserPolicies)
        {
            // Some browser policies take bare host names and others full origins. The same origin
            // list feeds both kinds.
            IReadOnlyList<string> values = policy.Kind == InstallPlan.PolicyValueKind.Host ? hosts : origins;
            try
            {
                // One browser can have several policies, so its name is added to the list once,
                // after its first list was written.
                if (AddListPolicy(hive, policy.SubKey, values) && !done.Contains(policy.Browser, StringComparer.Ordinal))
                {
                    done.Add(policy.Browser);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                outcome.Warnings.Add($"Could not pre-allow the portal in {policy.Browser}: {ex.Message}");
            }
        }

        if (done.Count > 0)
        {
            outcome.Steps.Add($"{string.Join(" and ", done)} may reach this agent from {string.Join(", ", origins)} without asking.");
            // The Firefox note is added whenever any list was written for a per-account install,
            // whichever browsers those were.
            if (scope == InstallScope.User)
            {
                // Firefox usually honours these settings only machine-wide; say so instead of
                // letting the first print be a pop-up nobody explained.
                outcome.Warnings.Add("Firefox usually reads these settings only machine-wide, so in Firefox the one-time \"Allow\" question may still appear.");
            }
        }
    }

    /// <summary>
    /// Adds the values to one browser's managed list. Returns false when the key cannot be
    /// created.
    /// </summary>
    private static bool AddListPolicy(RegistryKey hive, string subKey, IReadOnlyList<string> values)
    {
        using RegistryKey? key = hive.CreateSubKey(subKey);
        // A null key is reported as false and gives no warning.
        if (key is null)
        {
            return false;
        }

        // Managed list entries are REG_SZ values with numbered names, and entries already
        // there must survive — so read what is there.
        var existing = key.GetValueNames()
            .Select(name => key.GetValue(name) as string)
            .Where(v => v is not null)
            .Cast<string>()
            .ToList();
        // The next entry number is the highest numeric value name. Names that are not numbers
        // count as 0, and an empty key gives 0. For example, names "1", "2" and "x" give 2, so the
        // first new value is written as "3".
        int next = key.GetValueNames()
            .Select(name => int.TryParse(name, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();

        foreach (string value in values)
        {
            // The match is an exact, case-sensitive comparison against every existing string
            // value, whatever its name. Running the install twice therefore adds nothing new.
            if (existing.Contains(value, StringComparer.Ordinal))
            {
                continue;
            }
            key.SetValue((++next).ToString(System.Globalization.CultureInfo.InvariantCulture), value, RegistryValueKind.String);
        }
        return true;
    }

    /// <summary>
    /// The install record: what this install put where and with what authority. Written for
    /// both scopes.
    /// </summary>
    private static void WriteReceipt(InstallTarget target, IReadOnlyList<string> origins, SetupPayload payload, InstallOutcome outcome)
    {
        // The machine receipt goes to the shared data folder instead of the program folder; the
        // per-account receipt sits beside the program.
        string receipt = target.Scope == InstallScope.Machine
            ? Path.Combine(InstallPlan.MachineDataDirectory(InstallRoots.System), "install-state.json")
            : Path.Combine(target.Directory, "install-state.json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(receipt)!);
            var record = new
            {
                schema = "ralmerex/install-state/1",
                product = "RalmeRex",
                agentVersion = ProtocolInfo.AgentVersion,
                installedAt = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                installedBy = Environment.UserName,
                machine = Environment.MachineName,
                scope = target.Scope.ToString().ToLowerInvariant(),
                directory = target.Directory,
                policyFile = target.PolicyFile,
                policy = target.Policy.ToString().ToLowerInvariant(),
                sealed_ = Sealed,
                trustRootsDir = target.TrustRootsDir,
                allowedOrigins = origins,
                roots = payload.Roots.Select(r => new
                {
                    subject = r.Subject,
                    sha256 = r.Sha256,
                    notAfter = r.NotAfter.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                }),
                autostart = target.RunCommand,
                via = "self-install",
            };
            File.WriteAllText(receipt, JsonSerializer.Serialize(record, Json));
            outcome.Steps.Add($"Install record: {receipt}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            outcome.Warnings.Add($"Could not write {receipt}: {ex.Message}");
        }
    }

    // --- stopping a running copy ------------------------------------------------------

    /// <summary>
    /// Stops every agent process whose own program file sits inside <paramref name="directory"/>.
    ///
    /// Matching the PATH is what makes this safe to run against an unrelated RalmeRex.exe
    /// belonging to somebody else.
    /// </summary>
    public static int StopAgentsIn(string directory, InstallOutcome? outcome = null)
    {
        int stopped = 0;
        // The trailing separator makes C:\Agent match only files inside that folder, not a sibling
        // such as C:\AgentOld.
        string prefix = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (Process process in Process.GetProcessesByName("RalmeRex"))
        {
            using (process)
            {
                // The running installer may itself be a RalmeRex process inside the target
                // folder; it must not stop itself.
                if (process.Id == Environment.ProcessId)
                {
                    continue;
                }
                string? file;
                try
                {
                    // Reading MainModule of another user's or an elevated process can throw; such
                    // a process is skipped, not stopped.
                    file = process.MainModule?.FileName;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // A process that refuses this probe is not a candidate.
                    continue;
                }
                if (file is null || !file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    // A windowed copy is first asked to close. After 1.5 s it is killed and given
                    // up to 3 s more. It is counted as stopped even if that last wait runs out.
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        process.CloseMainWindow();
                    }
                    if (!process.WaitForExit(1500))
                    {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                    stopped++;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // A copy that could not be stopped is a warning. The copy that follows may
                    // still fail on its locked files.
                    outcome?.Warnings.Add($"An older copy of the agent is still running and could not be stopped ({ex.Message}). Sign out and in to finish the upgrade.");
                }
            }
        }

        if (stopped > 0)
        {
            outcome?.Steps.Add($"Stopped {stopped} running copy of the agent so its files could be replaced.");
        }
        return stopped;
    }

    /// <summary>Starts the installed agent, in the tray unless the console is to open.</summary>
    public static bool StartAgent(InstallTarget target, bool openConsole)
    {
        // A per-account policy reaches the agent only through --policy, as in the Run key's command.
        string policy = target.Policy == PolicyOwner.ThisAccount ? $" --policy \"{target.PolicyFile}\"" : "";
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(target.ExeFile, (openConsole ? "" : "--tray") + policy)
            {
                UseShellExecute = true,
                WorkingDirectory = target.Directory,
            });
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    // --- small helpers ----------------------------------------------------------------

    private static string SafeFileName(string name)
    {
        // Removing the invalid characters can leave nothing; "root.crt" is then used so the write
        // still has a file name.
        string cleaned = new(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        return cleaned.Length == 0 ? "root.crt" : cleaned;
    }

    private static void Delete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stale temporary file; the newer one is what matters.
        }
    }

    /// <summary>What the elevated half reports back to the wizard.</summary>
    private sealed class HelperResult
    {
        public bool Succeeded { get; set; }
        public string Directory { get; set; } = "";
        public string PolicyFile { get; set; } = "";
        public List<string> Steps { get; set; } = [];
        public List<string> Warnings { get; set; } = [];
        public string? Failure { get; set; }
        public int StoppedAgents { get; set; }
    }
}
