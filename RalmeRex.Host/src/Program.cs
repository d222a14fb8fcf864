/*
 * Runs the agent process: it first handles one-shot command-line modes (version, machine settings,
 * machine install, self-test, setup, trusting the localhost certificate), and otherwise builds and
 * runs the agent. A session-local named mutex keeps one running instance, and a second launch
 * signals the first through a named event to open its console. The main path wires policy,
 * printing, devices, access prompts, a dispatcher and a server under a listener supervisor, starts
 * listening, then runs the tray message loop on the STA thread. When that loop ends it unregisters
 * the open-console wait and stops the server.
 */
using System.Threading;
using RalmeRex.Core.Devices;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Security;
using RalmeRex.Host;
using RalmeRex.Host.Diagnostics;
using RalmeRex.Host.Logging;
using RalmeRex.Host.Security;
using RalmeRex.Host.Server;
using RalmeRex.Host.Ui;
using RalmeRex.Host.Ui.Lab;
using RalmeRex.Windows;
using RalmeRex.Windows.Calibration;
using RalmeRex.Windows.Devices;
using RalmeRex.Windows.Rendering;
using Microsoft.Extensions.Logging;
using Setup = RalmeRex.Host.Setup;

internal static class Program {
    /// <summary>
    /// A second launch sets this event, and the running instance's thread-pool wait posts
    /// OpenConsole to the UI thread.
    /// </summary>
    private const string OpenConsoleEvent = @"Local\RalmeRex.OpenConsole";

    [STAThread]
    static int Main(string[] args) {
        if (args.Contains("--version")) { Console.WriteLine("RalmeRex " + RalmeRex.Core.Protocol.ProtocolInfo.AgentVersion); return 0; }
        // These helper modes run before WinForms initialization and return the helper's own exit
        // code.
        if (args.Length == 2 && args[0] == "--apply-machine-settings") return MachineSettings.Apply(args[1]);
        if (args.Length == 2 && args[0] == "--install-machine") return Setup.SelfInstaller.RunMachineHelper(args[1]);

        ApplicationConfiguration.Initialize();
        Theme.Initialize();

        if (args.Contains("--self-test")) return SelfTest.Run();
        if (args.Contains("--install") || WantsSetup(args)) return RunSetup();

        // first is true only when this call created the mutex, and --trust-localhost-machine skips
        // the single-instance exit so it can run beside an already running agent.
        using var mutex = new Mutex(true, @"Local\RalmeRex.Agent", out var first);
        if (!first && !args.Contains("--trust-localhost-machine")) {
            // With --tray a duplicate launch exits quietly; otherwise it asks the existing
            // instance to show its console, and it returns 0 even when no event can be opened.
            if (!args.Contains("--tray") && EventWaitHandle.TryOpenExisting(OpenConsoleEvent, out var open)) {
                using (open) open.Set();
            }
            return 0;
        }

        var paths = new AgentPaths(Arg(args, "--policy"), Arg(args, "--trust-dir"), !EmbeddedBaseline.Current.Exists);
        using var fileLogs = new FileLoggerProvider(paths.LogsDir);
        using var loggers = LoggerFactory.Create(b => b.AddProvider(fileLogs).SetMinimumLevel(LogLevel.Information));
        var log = loggers.CreateLogger("Program");

        Application.ThreadException += (_, e) => log.LogError(e.Exception, "UI thread exception");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.LogCritical(e.ExceptionObject as Exception, "Unhandled exception");
        // SetObserved marks the exception as handled once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { log.LogError(e.Exception, "Unobserved task exception"); e.SetObserved(); };

        var tls = new LocalTlsManager(paths.TlsDir, loggers.CreateLogger<LocalTlsManager>());
        // Creates the certificates if needed, trusts them machine-wide and exits without starting
        // the server.
        if (args.Contains("--trust-localhost-machine")) { tls.EnsureCertificates(); tls.TrustForMachine(); return 0; }

        using var policy = new PolicyHolder(paths, loggers.CreateLogger<PolicyHolder>());
        if (policy.Policy.EnableWss) {
            // A certificate failure is logged but does not stop startup.
            try { tls.EnsureCertificates(); }
            catch (Exception ex) { log.LogError(ex, "Could not prepare the localhost certificate; wss:// is disabled"); }
        }

        var presets = new PresetStore(paths.UserPresetsDir, paths.MachinePresetsDir);
        var backend = new WindowsPrintBackend(presets, loggers.CreateLogger<WindowsPrintBackend>());
        using var webview = new WebView2HtmlRenderer(paths.WebView2Dir);
        using var http = DataLoader.CreateHttpClient();
        var settingsStore = new JsonPrinterSettingsStore(paths.MachinePrintersFile, paths.UserPrintersFile,
            () => !policy.Policy.LockUserSettings);
        var printing = new PrintService(backend, new DocumentRenderer(webview), new RawTcpTransport(),
            new DataLoader(http), loggers.CreateLogger<PrintService>(), settingsStore);
        var decisions = new DecisionStore(paths.DecisionsFile);
        var history = new JobHistory(paths.HistoryFile, 200);
        using var crls = new CrlFetcher(policy, paths.CrlCacheDir, loggers.CreateLogger<CrlFetcher>());
        using var devices = new DeviceHub(new WindowsHidBackend(), new WindowsNfcBackend(), new WindowsUsbInventory(),
            loggers.CreateLogger<DeviceHub>());
        // Declared before services so the ExportDiagnostics lambda can capture it; it is assigned
        // only after the server and supervisor exist, and the lambda reads it at call time.
        DiagnosticsExporter? diagnostics = null;
        var services = new ConsoleServices {
            Paths = paths, Policy = policy, Backend = backend, Printing = printing, PrinterSettings = settingsStore, Presets = presets,
            History = history, Decisions = decisions, Crls = crls, Logs = fileLogs, Devices = devices,
            Calibration = new CalibrationService(printing, backend, settingsStore),
            ExportDiagnostics = zip => diagnostics!.ExportAsync(zip)
        };

        var tray = new TrayApp(tls, policy, services);
        using var prompts = new PromptService(tray.UiContext, () => tray.WindowIcon);
        var accessGate = new AccessGate(() => policy.Policy, () => policy.Validator, decisions, prompts);
        var dispatcher = new Dispatcher(accessGate, policy, backend, printing, presets, settingsStore, history, devices, loggers.CreateLogger<Dispatcher>());
        var server = new AgentServer(dispatcher, backend, policy, tls, fileLogs, loggers.CreateLogger<AgentServer>());
        using var supervisor = new ListenerSupervisor(server, loggers.CreateLogger<ListenerSupervisor>());

        diagnostics = new DiagnosticsExporter(paths, policy, backend, printing, settingsStore, crls, server, supervisor);
        services.Agent = new AgentStatus(server, supervisor, dispatcher);

        // Runs StartAsync on the thread pool and waits for it, so listening has started before the
        // tray attaches and the message loop begins.
        Task.Run(supervisor.StartAsync).GetAwaiter().GetResult();
        tray.Attach(supervisor);

        using var openSignal = new EventWaitHandle(false, EventResetMode.AutoReset, OpenConsoleEvent);
        // executeOnlyOnce is false and the event auto-resets, so every Set from a later launch
        // opens the console again.
        var openRegistration = ThreadPool.RegisterWaitForSingleObject(openSignal, (_, _) => tray.UiContext.Post(_ => tray.OpenConsole(), null), null, Timeout.Infinite, false);
        if (!args.Contains("--tray")) tray.OpenConsole();

        // Blocks until the tray application exits; everything after this is shutdown.
        Application.Run(tray);
        openRegistration.Unregister(null);

        // The server is stopped here, before the using-declared objects such as the supervisor and
        // devices are disposed at method end in reverse order.
        Task.Run(() => server.StopAsync()).GetAwaiter().GetResult();
        log.LogInformation("Exited");
        return 0;
    }

    /// <summary>
    /// Returns the full path of the value after the flag, or null when the flag is absent or last;
    /// for example, --policy p.json resolves p.json against the current directory.
    /// </summary>
    private static string? Arg(string[] args, string name) {
        var i = Array.IndexOf(args, name);
        return i < 0 || i + 1 >= args.Length ? null : Path.GetFullPath(args[i + 1]);
    }

    /// <summary>
    /// Setup starts on its own only for a single-file build running outside the system install
    /// root, and not when tray, no-setup or path flags are given.
    /// </summary>
    private static bool WantsSetup(string[] args) {
        if (args.Contains("--tray") || args.Contains("--no-setup")) return false;
        if (args.Contains("--policy") || args.Contains("--trust-dir")) return false;
        if (!Setup.SelfInstaller.IsSingleFile) return false;
        return !Setup.InstallPlan.IsInsideInstall(Environment.ProcessPath, Setup.InstallRoots.System);
    }

    private static int RunSetup() {
        var outcome = Setup.SetupWindow.Run(Setup.SetupPayload.Load());
        // A null outcome maps to 1, success to 0 and a failed setup to 6.
        return outcome is null ? 1 : outcome.Succeeded ? 0 : 6;
    }
}
