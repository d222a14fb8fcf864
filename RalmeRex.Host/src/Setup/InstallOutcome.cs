namespace RalmeRex.Host.Setup;

/// <summary>
/// Everything an install or uninstall attempt did, for the setup UI to
/// report honestly.
/// </summary>
internal sealed record InstallOutcome(
    InstallScope Scope,
    InstallTarget Target,
    bool Succeeded)
{
    /// <summary>
    /// Filled in as the attempt runs; Succeeded and Failure are fixed at construction.
    /// </summary>
    public List<string> Steps { get; } = new();
    public List<string> Warnings { get; } = new();
    public string? Failure { get; init; }

    /// <summary>Running copies that had to be asked to exit before the files could be replaced.</summary>
    public int StoppedAgents { get; set; }
}
