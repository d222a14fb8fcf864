namespace RalmeRex.Host.Setup;

/// <summary>
/// Where the agent is installed: for every account or one account only.
/// </summary>
internal enum InstallScope
{
    Machine = 0,
    User = 1,
}
