namespace RalmeRex.Host.Setup;

/// <summary>
/// Where the agent is installed. `User` is the no-elevation path: all files live
/// under the per-user profile and the agent runs when that user logs in. `Machine`
/// installs for every user; it needs and asks for administrator rights.
/// </summary>
internal enum InstallScope
{
    /// <summary>
    /// Listed first, so default(InstallScope) is Machine.
    /// </summary>
    Machine,
    User,
}
