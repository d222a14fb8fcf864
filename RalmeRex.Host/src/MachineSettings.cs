/*
 * Changes the machine-wide printer settings through a second run of the same executable.
 * RequestAsync runs in the user's process: it validates the settings, writes them to a temp
 * request file, starts this executable with Verb and the file path through the "runas" shell verb,
 * and maps the helper's exit code to a result or an exception. Apply is the helper side: it checks
 * for an administrator token, reads and re-validates the request, and writes the machine file. The
 * two halves share exit codes: 0 for success, 5 when not an administrator, and 2 for any rejected
 * request.
 */
using System.ComponentModel;
using System.Diagnostics;
using RalmeRex.Core.Printing;
using System.Security.Principal;
using System.Text.Json;

namespace RalmeRex.Host;

/// <summary>
/// Machine-wide printer settings are not a user-writable trust path, so ordinary agent operation
/// never writes them. The only mutable action is one explicitly invoked helper process that
/// Windows elevates and exits afterwards; the workstation process keeps its user token.
/// </summary>
internal static class MachineSettings
{
    public const string Verb = "--apply-machine-settings";
    /// <summary>
    /// A request file larger than 1 MiB is rejected with code 2 before it is read.
    /// </summary>
    private const int MaxRequestBytes = 1024 * 1024;

    public static string MachineFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)!,
        "RalmeRex", "printers.json");

    public static int Apply(string requestFile)
    {
        using (var identity = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                return 5; // ERROR_ACCESS_DENIED; no settings file has been opened

        try
        {
            var info = new FileInfo(requestFile);
            // Covers a missing or oversized file, then unparsable or invalid content.
            if (!info.Exists || info.Length > MaxRequestBytes) return 2;
            var shape = JsonPrinterSettingsStore.Deserialize(File.ReadAllText(requestFile));
            // Repeats the check that RequestAsync made, because this process sees only what is in
            // the file.
            if (JsonPrinterSettingsStore.Validate(shape).Count > 0) return 2;
            new JsonPrinterSettingsStore(MachineFile, MachineFile).Write(MachineFile, shape);
            return 0;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException) { return 2; }
    }

    /// <summary>Returns false when the administrator declines elevation.</summary>
    public static async Task<bool> RequestAsync(IWin32Window owner, JsonPrinterSettingsStore.FileShape shape)
    {
        var invalid = JsonPrinterSettingsStore.Validate(shape);
        if (invalid.Count > 0) throw new InvalidOperationException(string.Join(" ", invalid));
        var request = Path.Combine(
            Path.GetTempPath(), $"divergence-machine-settings-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(request, JsonPrinterSettingsStore.Serialize(shape));
        try
        {
            // Shell execute is needed for the "runas" verb, which makes Windows ask for elevation;
            // the path is quoted so that spaces in the temp path survive.
            var start = new ProcessStartInfo(Environment.ProcessPath!, $"{Verb} \"{request}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var helper = Process.Start(start);
            if (helper is null) return false;
            await helper.WaitForExitAsync();
            // Any exit code other than 0 or 5, including 2, is reported as refused values.
            return helper.ExitCode switch
            {
                0 => true,
                5 => throw new UnauthorizedAccessException("The change needs an administrator account."),
                _ => throw new InvalidOperationException("The settings were refused (invalid values)."),
            };
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223) { return false; }
        finally { try { File.Delete(request); } catch (IOException) { } }
    }
}
