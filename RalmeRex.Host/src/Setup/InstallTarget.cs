namespace RalmeRex.Host.Setup;

/// <summary>
/// Everything an install rewrites, resolved for one scope. Built by
/// <see cref="InstallPlan.For"/> so both scopes install the same files to the
/// same places.
/// </summary>
internal sealed record InstallTarget(
    InstallScope Scope,
    string Directory,
    string ExeFile,
    string? PolicyFile,
    PolicyOwner Policy,
    string TrustRootsDir,
    string ShortcutFile,
    string RunCommand)
{
    /// <summary>
    /// Build-sealed install: the program carries its policy compiled in, so there
    /// is no policy file for it to read.
    /// </summary>
    public bool SealedBuild { get; init; }

    /// <summary>What this scope knowingly gives up. Empty for machine scope.</summary>
    public IReadOnlyList<string> Compromises => Scope switch
    {
        InstallScope.Machine => [],
        _ when SealedBuild =>
        [
            "It only runs for this Windows account, so other people signing in to this PC will not have it.",
            $"The program sits in {Directory}, which this account can write to. The rules are built into the program, so no website can be added to them - but anything running as this user could replace the program with a different copy.",
        ],
        _ =>
        [
            $"The program and its trusted certificate authorities live in {Directory}, which " +
                "this account can write to. Anything running as this user (including malware) " +
                "could add a CA and make the agent trust another website.",
            Policy == PolicyOwner.Administrator
                ? "The security policy is the administrator-owned one in %ProgramData%, which this account cannot change."
                : $"The security policy is {PolicyFile}, which this account can change: it could allow an untrusted site to print.",
            "It only runs for this Windows account, so other people signing in to this PC will not have it.",
        ],
    };
}
