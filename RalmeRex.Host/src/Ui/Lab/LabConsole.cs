using RalmeRex.Core.Protocol;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>The RalmeRex Lab Console: one window, a branded rail and a handful of pages.</summary>
internal sealed class LabConsole : Form
{
    private readonly ConsoleServices _services;
    private readonly NavRail _nav = new() { Dock = DockStyle.Left };
    private readonly Panel _header = new() { Dock = DockStyle.Top };
    private readonly Label _title = new() { AutoSize = true, Font = Theme.Title };
    private readonly Label _subtitle = new() { AutoSize = true, Font = Theme.Body, Tag = ThemeRole.Muted };
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    private readonly Dictionary<string, ConsolePage> _pages = [];
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };
    private ConsolePage? _current;
    private DateTime _lastRefresh;

    public LabConsole(ConsoleServices services, string? page = null)
    {
        _services = services;
        Text = "RalmeRex · Lab Console";
        Icon = AppIcon.CreateMulti();
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Theme.Body;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 740);
        MinimumSize = new Size(920, 600);
        KeyPreview = true;

        _nav.Width = 236;
        _nav.Footer = $"Version {ProtocolInfo.AgentVersion}\nTaltaVio Solutions LLC";
        _header.Height = 92;
        _header.Padding = new Padding(28, 22, 28, 0);
        _title.Location = new Point(26, 18);
        _subtitle.Location = new Point(29, 58);
        _header.Controls.Add(_title);
        _header.Controls.Add(_subtitle);

        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(_host);
        content.Controls.Add(_header);
        Controls.Add(content);
        Controls.Add(_nav);

        foreach (var built in new ConsolePage[]
        {
            new StatusPage(services), new PrintersPage(services), new DevicesPage(services),
            new SitesPage(services), new JobsPage(services), new SecurityPage(services), new LogsPage(services),
        })
        {
            _pages[built.Key] = built;
            built.NavigateRequested += ShowPage;
        }
        _nav.SetItems(_pages.Values.Select(p => new NavRail.Item(p.Key, p.Glyph, p.Title)));
        _nav.Navigate += ShowPage;
        _refresh.Tick += async (_, _) =>
        {
            // The timer ticks every second but each page sets its own interval; pages without
            // RefreshEvery are never polled.
            if (_current?.RefreshEvery is { } every && DateTime.UtcNow - _lastRefresh >= every)
            {
                // The stamp is set before awaiting so a slow refresh is not started again by the
                // next tick.
                _lastRefresh = DateTime.UtcNow;
                await _current.RefreshAsync();
            }
        };
        ApplyTheme();
        Theme.Changed += OnThemeChanged;
        ShowPage(page ?? "status");
    }

    /// <summary>Navigate to a page by key ("status", "printers", …), bringing the console to the front.</summary>
    public void ShowPage(string key)
    {
        if (!_pages.TryGetValue(key, out var next)) return;
        _nav.Select(key, raise: false);
        // The rail is still synced above so a repeated request keeps the selection right without
        // reloading the page.
        if (ReferenceEquals(_current, next)) return;
        _current?.Hide();
        _current = next;
        _title.Text = next.Title;
        _subtitle.Text = next.Subtitle;
        if (next.Parent is null)
        {
            // Theme pages before they are shown, so rows and headers are painted in place instead of flashing
            // white for a frame first. Styling is idempotent, so re-styling one page is always safe.
            Theme.Apply(next);
            _host.Controls.Add(next);
        }
        next.Show();
        next.BringToFront();
        Theme.ApplyNative(next);
        // Resetting the stamp keeps the timer from firing a second refresh right after this one.
        _lastRefresh = DateTime.UtcNow;
        _ = next.RefreshAsync();
    }

    /// <summary>Show the console; a page key first when one is wanted ("jobs", "devices", …).</summary>
    public void Present(string? page = null)
    {
        if (page is not null) ShowPage(page);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
    }

    /// <summary>The theme changed under an open console. It is owner-drawn and styles each page as it is laid out, so every live page has to be styled again or the window stays in the colours it opened in until it is reopened. The console marshals the event back onto its own thread first: a preference handler is not one of them.</summary>
    private void OnThemeChanged()
    {
        // A theme change can arrive after the window closed; BeginInvoke on a disposed form would
        // throw.
        if (IsDisposed) return;
        BeginInvoke(() =>
        {
            ApplyTheme();
            foreach (var page in _pages.Values) Theme.Apply(page);
            Theme.ApplyFrame(this);  // The caption follows the window's own colours, not the client area's.
            Invalidate(true);
        });
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyFrame(this);
    }

    /// <summary>Paint everything the console owns itself; pages style their own children when they are shown.</summary>
    private void ApplyTheme()
    {
        BackColor = Theme.Window;
        _header.BackColor = Theme.Window;
        _host.BackColor = Theme.Window;
        _title.ForeColor = Theme.Ink;
        _subtitle.ForeColor = Theme.Muted;
        // Pages not yet shown still get the window colour so they do not flash when first added.
        foreach (var page in _pages.Values) page.BackColor = Theme.Window;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Corners, backdrop and caption, after the first paint. The native controls it tints do not exist yet before it.
        Theme.ApplyFrame(this);
        // Starting only once shown means no page is polled while the window is still being built.
        _refresh.Start();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only Ctrl+1 to Ctrl+6 are mapped, so with seven pages the last one has no shortcut.
        if (e.Control && e.KeyCode is >= Keys.D1 and <= Keys.D6)
        {
            var index = (int)e.KeyCode - (int)Keys.D1;
            // The index follows dictionary key order, which here matches the order pages were
            // added while none is ever removed.
            if (index < _pages.Count) ShowPage(_pages.Keys.ElementAt(index));
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.F5 && _current is not null)
        {
            _ = _current.RefreshAsync();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Theme.Changed -= OnThemeChanged;
            _refresh.Dispose();
            // Pages never shown are not in the control tree, so they are disposed here.
            foreach (var page in _pages.Values.Where(p => p.Parent is null)) page.Dispose();
        }
        base.Dispose(disposing);
    }
}
