using RalmeRex.Core.Security;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Text.Json;

namespace RalmeRex.Host.Security;

/// <summary>
/// Holds the trust store and certificate validator and rebuilds them when any of the trust/CRL files change on disk.
/// 
/// Neither <see cref="TrustStore"/> nor <see cref="CertificateValidator"/> watches anything itself.
/// The policy and the validator are swapped as a unit, and a reload that fails records why.
/// 
/// When the build embeds trusted certificate authority's and any  base policy settings such as allowed algorithms, the effective policy is the intersection of those and 
/// what's in the host settings JSON file, which can only tighten them.
/// </summary>
public sealed class PolicyHolder : IDisposable
{
    private readonly AgentPaths _paths;
    private readonly EmbeddedBaseline _baseline;
    private readonly ILogger _log;
    private readonly Timer _debounce;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Volatile, so readers on other threads see each whole snapshot that Reload publishes. Policy,
    /// store and validator are replaced together and never separately.
    /// </summary>
    private volatile Snapshot _current;
    /// <summary>
    /// Touched only from Load. Reloads run on timer threads, and the debounce keeps them from
    /// overlapping in normal use.
    /// </summary>
    private string? _lastSummary;

    public PolicyHolder(AgentPaths paths, ILogger<PolicyHolder> log)
        : this(paths, log, EmbeddedBaseline.Current)
    {
    }

    /// <summary>Allows including the build's embedded settings</summary>
    internal PolicyHolder(AgentPaths paths, ILogger<PolicyHolder> log, EmbeddedBaseline baseline)
    {
        _paths = paths;
        _baseline = baseline;
        _log = log;
        // The first load runs before any watcher exists, so a file change during construction is
        // not picked up until a later event.
        _current = Load();

        // CRLs change underneath this path / policy reloads are debounced as a single save can fire a lot of events
        _debounce = new Timer(_ => Reload());

        // The CRL cache directory is created so it always gets a watcher. Trust and policy
        // directories that are missing are skipped and are not watched if they appear later.
        Directory.CreateDirectory(paths.CrlCacheDir);
        // Paths are compared case-insensitively so a directory shared by several roles gets only
        // one watcher.
        foreach (var dir in paths.TrustDirs.Append(Path.GetDirectoryName(paths.PolicyFile)!).Append(paths.CrlCacheDir).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir))
                continue;

            var w = new FileSystemWatcher(dir) { IncludeSubdirectories = true, EnableRaisingEvents = true };
            w.Changed += Poke;
            w.Created += Poke;
            w.Deleted += Poke;
            w.Renamed += Poke;
            _watchers.Add(w);
        }
        
    }

    public TrustPolicy Policy => _current.Policy;
    public TrustStore Store => _current.Store;
    public CertificateValidator Validator => _current.Validator;

    /// <summary>Why the last reload failed / null if the last load succeeded</summary>
    public string? LoadError => _current.Error;

    /// <summary>Where the effective settings came from, for the operator to see</summary>
    public string PolicySource => _current.Resolution.Source;

    /// <summary>True when the build supplied the settings and no file or command line has changed them</summary>
    public bool PolicyFromBuild => _current.Resolution.FromBuild;

    /// <summary>What the settings file asked for but the build does not allow</summary>
    public IReadOnlyList<string> PolicyRefusals => _current.Resolution.Refused;

    /// <summary>What the settings file tightened beyond the build's own settings</summary>
    public IReadOnlyList<string> PolicyNarrowings => _current.Resolution.Narrowed;

    /// <summary>Root subjects the build trusts with no configuration</summary>
    public IReadOnlyList<string> EmbeddedRoots => _baseline.RootSubjects;

    /// <summary>Thumbprints of the embedded roots, to tell them apart from ones the operator added</summary>
    public IReadOnlySet<string> EmbeddedRootThumbprints =>
        _baseline.Roots.Select(r => r.Thumbprint).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Command-line overrides the agent has refused, because this build carries its own trust / and a flag that would change that can also remove it,
    /// so saying nothing about it would make self-elevation invisible
    /// </summary>
    public IReadOnlyList<string> IgnoredOverrides =>
        new[] { _paths.IgnoredPolicyOverride is { } p ? $"--policy {p}" : null,
                _paths.IgnoredTrustOverride is { } t ? $"--trust-dir {t}" : null }
            .Where(s => s is not null).ToArray()!;

    /// <summary>Fired on a successful reload so open connections can re-validate themselves</summary>
    public event Action? Reloaded;

    /// <summary>
    /// The period is infinite, so the timer fires once per burst and does not repeat.
    /// </summary>
    private void Poke(object sender, FileSystemEventArgs e) => _debounce.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);

    private Snapshot Load()
    {
        var resolution = EffectivePolicy.Resolve(_baseline, _paths.PolicyFile);
        var policy = resolution.Policy;
        var store = TrustStore.Load(
            _baseline.Roots,
            _paths.RootTrustDirs,
            _paths.SupportTrustDirs,
            [_paths.CrlCacheDir]);

        // Logged only when something changed, since a single save can trigger several reloads
        var summary = string.Join("|", policy.Mode, store.Roots.Count, store.RevocationLists.Count,
            resolution.Error, resolution.Source, string.Join(";", resolution.Refused), string.Join(";", store.LoadErrors),
            JsonSerializer.Serialize(policy, TrustPolicy.SerializerOptions));
        if (summary != _lastSummary)
        {
            _lastSummary = summary;
            if (resolution.Error is { } resolutionError)
                _log.LogError("Policy: {Error}", resolutionError);

            foreach (var problem in store.LoadErrors)
                _log.LogWarning("Trust store: {Error}", problem);

            _log.LogInformation(
                "Policy: mode={Mode}, {Roots} trusted root(s) ({Embedded} built in), {Crls} CRL(s), from {Source}",
                policy.Mode, store.Roots.Count, _baseline.Roots.Count, store.RevocationLists.Count, resolution.Source);

            if (resolution.Refused.Count > 0)
                _log.LogWarning("{Path} asked for settings the policy built into this build does not allow; not applied: {Refused}",
                    _paths.PolicyFile, string.Join(", ", resolution.Refused));

            if (resolution.Narrowed.Count > 0)
                _log.LogInformation("{Path} tightened the built-in policy: {Narrowed}",
                    _paths.PolicyFile, string.Join(", ", resolution.Narrowed));

            foreach (var flag in IgnoredOverrides)
                _log.LogWarning("Ignored {Switch}: this build carries its own policy and trust, which a command line cannot change", flag);
        }

        // The resolution error is copied into the snapshot, so LoadError describes this load and
        // not an earlier one.
        return new Snapshot(policy, store, new CertificateValidator(store, policy), resolution.Error, resolution);
    }

    private void Reload()
    {
        // Load does not throw on a bad file. It reports the problem through resolution.Error and
        // store.LoadErrors, so a broken edit still publishes a snapshot based on the embedded
        // floor.
        _current = Load();
        Reloaded?.Invoke();
    }

    public void Dispose()
    {
        foreach (var w in _watchers)
            w.Dispose();
        // A callback that is already queued can still run Reload after the watchers have been
        // disposed.
        _debounce.Dispose();
    }

    private sealed record Snapshot(TrustPolicy Policy, TrustStore Store, CertificateValidator Validator, string? Error, EffectivePolicy.Result Resolution);
}
