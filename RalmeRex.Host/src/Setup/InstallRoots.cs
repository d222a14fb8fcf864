namespace RalmeRex.Host.Setup;

/// <summary>
/// Roots a first-run installation lands in, resolved once.
/// </summary>
internal sealed record InstallRoots(
    string ProgramFiles,
    string ProgramData,
    string LocalAppData,
    string CommonPrograms,
    string UserPrograms)
{
    /// <summary>
    /// The roots for the running host. <c>ProgramW6432</c> resolves to the 64-bit Program
    /// Files from a 32-bit process.
    /// </summary>
    public static InstallRoots System { get; } = new(
        Environment.GetEnvironmentVariable("ProgramW6432") is { Length: > 0 } programW6432
            ? programW6432
            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs));
}
