namespace RalmeRex.Core.Printing;

/// <summary>
/// The one place printer behavior is resolved: alias to queue name, and printer name to
/// per-printer settings.
/// </summary>
public interface IPrinterSettingsStore
{
    /// <summary>
    /// Per-printer settings are looked up by queue name, so an alias has to pass through
    /// ResolveAlias first.
    /// </summary>
    PrinterSettings Get(string printerName);

    /// <summary>Queue name for an alias, or null for an unknown alias.</summary>
    string? ResolveAlias(string alias);

    /// <summary>
    /// The full map from alias to queue name.
    /// </summary>
    IReadOnlyDictionary<string, string> Aliases();
}
