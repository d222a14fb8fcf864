using RalmeRex.Core.Security;

namespace RalmeRex.Host.Security;

/// <summary>
/// What the agent actually enforces. The build's baseline is the floor: an operator's policy file
/// can make it stricter but cannot relax anything - an overlay that tries is cut back to what the
/// build alone would have allowed, and that decision is made here, once.
/// </summary>
internal static class EffectivePolicy
{
    /// <summary>Source label for the policy embedded in this build.</summary>
    public const string BuiltIn = "Built into this build";

    /// <summary>Combines the build's baseline, if any, with the operator's policy file, if any.</summary>
    public static Result Resolve(EmbeddedBaseline baseline, string policyFile)
    {
        // Without an embedded baseline the operator file is the whole policy; if the file cannot
        // be read, the result is the hardened policy instead of built-in defaults.
        if (!baseline.Exists)
        {
            try
            {
                return new Result(TrustPolicy.Load(policyFile),
                    File.Exists(policyFile) ? policyFile : "Built-in defaults (no policy file)", null, [], []);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            {
                return new Result(TrustPolicy.Hardened(), policyFile,
                    $"{Path.GetFileName(policyFile)}: {ex.Message}", [], []);
            }
        }

        var floor = baseline.Floor;
        var error = baseline.PolicyError;
        // The baseline's own parse error is carried into every result on this path.
        if (!File.Exists(policyFile))
            return new Result(floor, BuiltIn, error, [], []) { FromBuild = true };

        TrustPolicy overlay;
        try { overlay = TrustPolicy.Load(policyFile); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // If the operator file cannot be read, the floor still applies and the read error is
            // added to any baseline error.
            return new Result(floor, BuiltIn, Join(error, $"{Path.GetFileName(policyFile)} could not be read, " +
                $"so only the built-in policy applies: {ex.Message}"), [], []) { FromBuild = true };
        }

        // Argument order matters: overlay settings looser than the floor are the refused ones.
        var refused = PolicyFloor.Overrides(floor, overlay);
        var effective = PolicyFloor.StricterOf(floor, overlay);
        // With the arguments reversed, this lists where the overlay is stricter than the floor,
        // which is the narrowed list.
        var narrowed = PolicyFloor.Overrides(overlay, floor);
        var source = refused.Count == 0
            ? $"{BuiltIn}, with {policyFile}"
            : $"{BuiltIn}; {policyFile} cannot relax it";
        return new Result(effective, source, error, narrowed, refused) { FromBuild = true };
    }

    private static string? Join(string? first, string second) => first is null ? second : $"{first}; {second}";

    /// <summary>
    /// <paramref name="Refused"/> lists what the operator's file tried to relax and did not get;
    /// <paramref name="Narrowed"/> lists where it made the build's policy stricter.
    /// </summary>
    internal sealed record Result(TrustPolicy Policy, string Source, string? Error,
        IReadOnlyList<string> Narrowed, IReadOnlyList<string> Refused)
    {
        /// <summary>True when the build's embedded baseline is the floor of <see cref="Policy"/>.</summary>
        public bool FromBuild { get; init; }
    }
}
