/*
 * Holds the stores, printing back end, device hub and listener that the lab console pages share,
 * and folds them into one health snapshot. CollectHealth reads policy, trust store and CRL state
 * directly and adds two private checks: an HTML runtime probe cached for five minutes in two
 * fields, and a scan that keeps only printers reporting a warning or fault.
 */
using RalmeRex.Core.Devices;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Security;
using RalmeRex.Host.Logging;
using RalmeRex.Host.Security;
using RalmeRex.Windows;
using RalmeRex.Windows.Calibration;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>What the pages get to read and change.</summary>
internal sealed class ConsoleServices
{
    public required AgentPaths Paths { get; init; }
    public required PolicyHolder Policy { get; init; }
    public required WindowsPrintBackend Backend { get; init; }
    public required PrintService Printing { get; init; }
    public required JsonPrinterSettingsStore PrinterSettings { get; init; }
    public required PresetStore Presets { get; init; }
    public required JobHistory History { get; init; }
    public required DecisionStore Decisions { get; init; }
    public required CalibrationService Calibration { get; init; }
    public required CrlFetcher Crls { get; init; }
    public required Func<string, Task> ExportDiagnostics { get; init; }
    public FileLoggerProvider? Logs { get; init; }
    /// <summary>
    /// Devices and Logs may be null; DevicesPage shows its "isn't available" note and skips all
    /// hardware work when Devices is null.
    /// </summary>
    public DeviceHub? Devices { get; init; }

    /// <summary>The printing listener. Set once the console window is up.</summary>
    public IAgentStatus? Agent { get; set; }

    /// <summary>A snapshot of the agent's condition.</summary>
    public HealthInputs CollectHealth()
    {
        var now = DateTimeOffset.UtcNow;
        var store = Policy.Store;

        // Before Agent is set, the snapshot reports not listening, state "starting", no port and
        // zero pages.
        return new HealthInputs
        {
            Listening = Agent?.IsListening ?? false,
            ListenerState = Agent?.Describe() ?? "starting",
            Port = Agent?.InsecurePort,
            Pages = Agent?.Sessions.Count ?? 0,
            Mode = Policy.Policy.Mode,
            PolicyError = Policy.LoadError,
            TrustedRoots = store.Roots.Count,
            StaleCrls = store.StaleRevocationLists(now)
                .Select(c => (c.Issuer.Name, c.NextUpdate!.Value))
                .ToList(),
            CrlFetchError = Crls.LastError,
            TrustLoadErrors = store.LoadErrors,
            HtmlAvailable = HtmlAvailable(),
            PrinterProblems = PrinterProblems(),
        };
    }

    // Checked at most every few minutes.
    private DateTime _htmlCheckedAt;
    private bool _htmlAvailable = true;

    private bool HtmlAvailable()
    {
        // _htmlCheckedAt starts at DateTime's minimum, so the first call always probes; later
        // calls within five minutes return the cached answer.
        if (DateTime.UtcNow - _htmlCheckedAt < TimeSpan.FromMinutes(5)) return _htmlAvailable;
        _htmlCheckedAt = DateTime.UtcNow;
        try
        {
            // A non-null version string means a WebView2 runtime was found; only the
            // runtime-not-found exception is turned into false, and any other exception reaches
            // the caller.
            _htmlAvailable = Microsoft.Web.WebView2.Core.CoreWebView2Environment
                .GetAvailableBrowserVersionString(null, null) is not null;
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            _htmlAvailable = false;
        }
        return _htmlAvailable;
    }

    private List<(string Printer, string Problem)> PrinterProblems()
    {
        var list = new List<(string, string)>();
        try
        {
            // Printer names used as alias targets, compared case-insensitively.
            var used = PrinterSettings.Aliases().Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var printer in Backend.ListPrinters())
            {
                // Only the printers this agent talks to, not every printer on the machine.
                if (!used.Contains(printer.Name) && !Printing.ProfileFor(printer).IsLabel) continue;
                var (title, tone) = PrinterStatusText.Describe(Backend.GetStatus(printer.Name));
                if (tone is StatusTone.Warn or StatusTone.Bad && title != "Printing")
                {
                    // Lowercased for the health text, so "Paper jam" becomes "paper jam".
                    list.Add((printer.Name, title.ToLowerInvariant()));
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure while listing adds one "Printers" entry and keeps whatever entries were
            // collected before it.
            list.Add(("Printers", "couldn't be listed (" + ex.Message + ")"));
        }
        return list;
    }
}
