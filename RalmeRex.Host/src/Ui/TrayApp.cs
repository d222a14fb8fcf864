/*
 * Runs the app from the notification area: the tray icon and tooltip show the result of periodic
 * health checks, failed print jobs raise warning balloons, and a single console window is opened
 * or brought forward on demand. The constructor wires the events. Attach then connects the hidden
 * session form to the listener supervisor and starts the 20-second health timer. Job notifications
 * and agent changes from other threads are posted back through UiContext. A companion static class
 * adds or removes a per-user Run registry value so the app starts with Windows.
 */
using System.Drawing;
using System.Windows.Forms;
using RalmeRex.Core.Printing;
using RalmeRex.Host.Security;
using RalmeRex.Host.Server;
using RalmeRex.Host.Ui.Lab;
using Microsoft.Win32;

namespace RalmeRex.Host.Ui;

internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly SessionAwareForm _owner;
    private readonly LocalTlsManager _tls;
    private readonly PolicyHolder _policy;
    private readonly ConsoleServices _services;
    private LabConsole? _console;
    private HealthReport? _health;
    private string? _balloonPage;
    private int _checking;

    public SynchronizationContext UiContext { get; }

    private readonly System.Windows.Forms.Timer _healthTimer = new() { Interval = 20000 };
    private readonly Dictionary<string, DateTime> _lastBalloon = new();
    private readonly Icon _stableIcon = AppIcon.ForTray(false);
    private readonly Icon _alertIcon = AppIcon.ForTray(true);

    public Icon WindowIcon { get; } = AppIcon.CreateMulti();

    public TrayApp(LocalTlsManager tls, PolicyHolder policy, ConsoleServices services)
    {
        _tls = tls;
        _policy = policy;
        _services = services;
        _owner = new SessionAwareForm();
        // Reading Handle creates the hidden form's window now without showing it. The form is used
        // later as owner of the About dialog and the wss prompt.
        _ = _owner.Handle;
        // If no UI context is installed yet, a new WindowsFormsSynchronizationContext is created,
        // so callbacks from other threads can still be posted to this thread.
        UiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        ContextMenuStrip menu = new()
        {
            Renderer = new MenuRenderer(),
            Font = Theme.Body,
            ShowImageMargin = true,
            Padding = new Padding(2, 6, 2, 6),
        };

        _tray = new NotifyIcon
        {
            Icon = _stableIcon,
            Text = "RalmeRex",
            Visible = true,
            ContextMenuStrip = menu,
        };

        // The menu is rebuilt every time it opens, so its labels and checkmarks reflect the
        // current health, policy, certificate trust and registry state.
        menu.Opening += (_, _) => BuildMenu(menu);
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                OpenConsole(null);
            }
        };
        // _balloonPage holds the page for whichever balloon was shown last: "jobs" for a job
        // failure, null for the wss result.
        _tray.BalloonTipClicked += (_, _) => OpenConsole(_balloonPage);
        _healthTimer.Tick += (_, _) => _ = CheckHealthAsync();
        // Posting runs NotifyIfFailed on the UI thread whichever thread raises Added, because it
        // touches the tray and the unlocked _lastBalloon dictionary.
        services.History.Added += record => UiContext.Post(_ => NotifyIfFailed(record), null);
        Theme.Changed += () => UiContext.Post(_ => menu.Renderer = new MenuRenderer(), null);
    }

    /// <summary>
    /// Health checks start only here. Until the first one finishes, _health stays null and the menu
    /// shows "Starting…".
    /// </summary>
    public void Attach(ListenerSupervisor supervisor)
    {
        _owner.ConsoleConnected += supervisor.OnConsoleConnected;
        _owner.ConsoleDisconnected += supervisor.OnConsoleDisconnected;
        IAgentStatus? agent = _services.Agent;
        if (agent is not null)
        {
            agent.Changed += () => UiContext.Post(_ => _ = CheckHealthAsync(), null);
        }
        _healthTimer.Start();
        _ = CheckHealthAsync();
    }

    public void OpenConsole(string? page = null)
    {
        // Only one console exists at a time. FormClosed clears the field, and the IsDisposed check
        // covers a console that was disposed. A live console is reused through Present with the
        // requested page.
        if (_console is null || _console.IsDisposed)
        {
            _console = new LabConsole(_services, page);
            _console.FormClosed += (_, _) => _console = null;
            _console.Show();
            _console.Activate();
            return;
        }
        _console.Present(page);
    }

    private async Task CheckHealthAsync()
    {
        // Exchange returns the previous flag. If a check is already running, this call returns at
        // once, so timer ticks and agent changes never overlap. The finally block clears the flag
        // even after a failure.
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return;
        }
        try
        {
            HealthReport report = Health.Evaluate(await Task.Run<HealthInputs>(_services.CollectHealth));
            _health = report;
            _tray.Icon = report.Level == HealthLevel.Stable ? _stableIcon : _alertIcon;
            // When the level is not Stable, this relies on Issues having at least one entry.
            _tray.Text = Truncate("RalmeRex: " + (report.Level == HealthLevel.Stable ? report.Summary : report.Issues[0].Title));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure other than OutOfMemoryException goes to the tooltip instead of escaping
            // the fire-and-forget task. _health and the icon keep their previous values.
            _tray.Text = Truncate("RalmeRex: " + error.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    /// <summary>
    /// Keeps tooltip text within NotifyIcon's length limit. A 200-character message keeps its first
    /// 127 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 127 ? s : s.Substring(0, 127);

    private void NotifyIfFailed(JobRecord record)
    {
        // A job counts as failed if it has any error code or one of three printer statuses.
        bool failed = record.ErrorCode is not null
            || record.Status is "paper_out" or "printer_offline" or "printer_error";
        if (!failed)
        {
            return;
        }

        string printer = record.Printer;
        // Balloons are throttled per printer name. Failures at 0s, 40s and 65s show balloons at 0s
        // and 65s only.
        if (_lastBalloon.TryGetValue(printer, out DateTime last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(1))
        {
            return;
        }
        _lastBalloon[printer] = DateTime.UtcNow;
        _balloonPage = "jobs";

        string outcome = JobsPage.Result(record).Label;
        // The target is the alias followed by the printer in parentheses, otherwise the printer
        // name, otherwise "a printer" when the name is empty.
        string target = record.Alias is { } alias
            ? alias + " (" + record.Printer + ")"
            : record.Printer.Length > 0 ? record.Printer : "a printer";
        // Trim drops the trailing space when Error is null or empty, since concatenation turns
        // null into "": "Label. " becomes "Label.".
        _tray.ShowBalloonTip(6000, "Couldn't print to " + target, (outcome + ". " + record.Error).Trim(), ToolTipIcon.Warning);
    }

    private void BuildMenu(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        HealthReport? health = _health;

        menu.Items.Add(new ToolStripLabel("RalmeRex")
        {
            Tag = MenuRenderer.HeaderTag,
            Margin = new Padding(0, 2, 0, 0),
        });
        menu.Items.Add(new ToolStripLabel(health is null
            ? "Starting…"
            : health.Level == HealthLevel.Stable ? health.Headline : health.Issues[0].Title));
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(new ToolStripMenuItem("Open Lab Console", null, (_, _) => OpenConsole(null))
        {
            Font = Theme.Strong,
        });
        menu.Items.Add(new ToolStripMenuItem("Printers", null, (_, _) => OpenConsole("printers")));
        menu.Items.Add(new ToolStripMenuItem("Connected sites", null, (_, _) => OpenConsole("sites")));
        menu.Items.Add(new ToolStripMenuItem("Recent jobs", null, (_, _) => OpenConsole("jobs")));
        menu.Items.Add(new ToolStripSeparator());

        // The item is checked once the CA is trusted. It can be clicked only while the CA is
        // untrusted and a CA certificate exists.
        if (_policy.Policy.EnableWss)
        {
            bool trusted = _tls.IsCaTrusted();
            menu.Items.Add(new ToolStripMenuItem(
                trusted ? "Secure connections (wss) on" : "Turn on secure connections (wss)…",
                null,
                (_, _) => EnableWss())
            {
                Checked = trusted,
                Enabled = !trusted && _tls.CaCertificate is not null,
            });
        }

        // Hidden when a machine-wide Run value exists, because Toggle only edits the current
        // user's key.
        menu.Items.Add(new ToolStripMenuItem("Start with Windows", null, (_, _) => StartupRegistration.Toggle())
        {
            Checked = StartupRegistration.IsEnabled,
            Visible = !StartupRegistration.MachineWide,
        });
        menu.Items.Add(new ToolStripMenuItem("About RalmeRex", null, (_, _) =>
        {
            using AboutDialog about = new();
            about.StartPosition = FormStartPosition.CenterScreen;
            about.ShowDialog(_owner);
        }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
    }

    private void EnableWss()
    {
        DialogResult answer = MessageBox.Show(
            _owner,
            "Secure connections let HTTPS pages use wss://localhost.\n\nWindows will ask you to confirm installing the \"RalmeRex Localhost CA\". That certificate is restricted to localhost, so it cannot be used to impersonate any website.\n\nFirefox also needs \"security.enterprise_roots.enabled\" (on by default on Windows). Restart your browser afterwards.",
            "RalmeRex",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information);
        if (answer != DialogResult.OK)
        {
            return;
        }

        // Runs only after the user confirms. The result chooses the balloon's text and icon, and
        // the null page makes a balloon click open the default console page.
        bool trusted = _tls.TrustForCurrentUser();
        _balloonPage = null;
        _tray.ShowBalloonTip(
            3000,
            "RalmeRex",
            trusted ? "Secure connections are on. Restart your browser." : "The certificate was not installed.",
            trusted ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    /// <summary>
    /// The timer is disposed first so no health check is started after the tray is gone. Hiding the
    /// icon before Dispose removes it from the notification area.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _healthTimer.Dispose();
        _console?.Close();
        _tray.Visible = false;
        _tray.Dispose();
        _owner.Dispose();
        base.ExitThreadCore();
    }
}

internal static class StartupRegistration
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "RalmeRex";

    public static bool IsEnabled
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a value of any other type reads as off.
            return key?.GetValue(ValueName) is string;
        }
    }

    public static bool MachineWide
    {
        get
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    /// <summary>
    /// CreateSubKey opens the key, or creates it if missing. An existing value is deleted.
    /// Otherwise the quoted process path plus --tray is written, and the quotes keep a path
    /// containing spaces as one argument.
    /// </summary>
    public static void Toggle()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (IsEnabled)
        {
            key.DeleteValue(ValueName, false);
            return;
        }
        key.SetValue(ValueName, "\"" + Environment.ProcessPath + "\" --tray");
    }
}
