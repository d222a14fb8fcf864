/*
 * Shows the badge readers and USB input devices the device hub can see, and lets a person test a
 * scale or badge reader from the console. The page registers with the hub as a device client: it
 * subscribes to the hub's report, card and reader-problem events, opens its own scale stream or
 * NFC listening when a test starts, and receives stream errors through SendEvent. Every update
 * lands in four text fields and two tones, which UpdateFacts pushes into the fact grid; event
 * handlers are marshalled through OnUi. One shared timer ends both tests after thirty seconds, and
 * hiding or disposing the page ends them too.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using RalmeRex.Core.Devices;
using RalmeRex.Core.Protocol;
using RalmeRex.Host.Security;
using RalmeRex.Host.Server;
using RalmeRex.Host.Ui.Controls;

namespace RalmeRex.Host.Ui.Lab;

/// <summary>
/// A test area for the scales and badge readers that pages can use.
/// </summary>
internal sealed class DevicesPage : ConsolePage, IDeviceClient
{
    /// <summary>
    /// Drives the single timer shared by both tests, so starting either test restarts the countdown
    /// for any test already running.
    /// </summary>
    private static readonly TimeSpan TestLength = TimeSpan.FromSeconds(30);

    private readonly ThemedButton _testScale;
    private readonly ThemedButton _testBadge;
    private readonly ThemedButton _refresh;
    /// <summary>
    /// Tones start at Neutral; LoadAsync only replaces the scale or badge text with "Not connected"
    /// while its tone is still Neutral, so a reading or warning already shown survives a refresh.
    /// </summary>
    private StatusTone _scaleTone;
    private StatusTone _badgeTone;
    private readonly FactGrid _facts = new();
    private readonly Label _testNote = Note("");
    private readonly DataGridView _readers = new();
    private readonly DataGridView _hid = new();
    private readonly Label _readersEmpty = Note(
        "No badge reader found. Plug in the reader; an ACR122U on either its standard driver "
        + "or the WinUSB driver works.");
    private readonly Label _unavailable = Note("Device support isn't available in this build.");
    private readonly System.Windows.Forms.Timer _testTimer = new();
    private string _scaleText = "—";
    private string _scaleDetail = "No reading yet";
    private string _badgeText = "—";
    private string _badgeDetail = "No badge read yet";

    public DevicesPage(ConsoleServices services) : base(services)
    {
        var stack = NewStack();
        stack.Controls.Add(_unavailable);
        stack.Controls.Add(_facts);

        var tests = new ButtonRow();
        _testScale = tests.Add(new ThemedButton { Text = "Read scale" });
        _testBadge = tests.Add(new ThemedButton { Text = "Test badge reader" });
        _refresh = tests.Add(new ThemedButton { Text = "Refresh", Kind = ButtonKind.Ghost });
        stack.Controls.Add(tests);
        stack.Controls.Add(_testNote);

        stack.Controls.Add(Section("Badge readers"));
        stack.Controls.Add(_readers);
        stack.Controls.Add(_readersEmpty);

        stack.Controls.Add(Section("USB input devices"));
        stack.Controls.Add(Note(
            "Pages can read these with permission (scales, readers). Keyboards and mice are listed "
            + "but Windows doesn't let programs read them."));
        stack.Controls.Add(_hid);
        Controls.Add(stack);

        Grid(_readers, ("name", "Reader", 40), ("kind", "Connected through", 30),
             ("state", "Status", 30));
        Grid(_hid, ("product", "Device", 34), ("maker", "Manufacturer", 22),
             ("ids", "Vendor:Product", 14), ("page", "Kind", 18), ("use", "In use by", 12));

        _testScale.Click += (_, _) => ToggleScale();
        _testBadge.Click += (_, _) => ToggleBadge();
        _refresh.Click += (_, _) => RefreshAsync();
        _testTimer.Interval = (int)TestLength.TotalMilliseconds;
        _testTimer.Tick += (_, _) => StopTests();
        // Hub events are subscribed once here and removed in Dispose; without a hub the page only
        // shows the unavailable note.
        if (Services.Devices is { } hub)
        {
            hub.ReportReceived += OnReport;
            hub.CardSeen += OnCard;
            hub.ReaderProblem += OnReaderProblem;
        }
        _unavailable.Visible = Services.Devices is null;
        UpdateFacts();
    }

    public override string Key => "devices";
    public override string Title => "Devices";
    public override string Glyph => "\uE772";
    public override string Subtitle => "Scales and badge readers that pages can use.";
    public override TimeSpan? RefreshEvery => TimeSpan.FromSeconds(10);

    /// <summary>
    /// LoadAsync shows a claim owner equal to this id as "Lab Console".
    /// </summary>
    string IDeviceClient.Id => "lab-console";

    void IDeviceClient.SendEvent(string name, JsonNode? data)
    {
        // Only "hid.error" is handled. It is taken as the console's scale stream stopping, so the
        // selector is dropped and the button offers a new reading; the error's message is used
        // when it has one.
        if (name == "hid.error")
        {
            OnUi(() =>
            {
                _consoleScale = null;
                _testScale.Text = "Read scale";
                _scaleText = "Stopped";
                _scaleDetail = data?["message"]?.GetValue<string>() ?? "The scale stopped responding.";
                _scaleTone = StatusTone.Warn;
                UpdateFacts();
            });
        }
    }

    private static Label Section(string text) => new() { Text = text, Font = Theme.Heading, AutoSize = true };

    private static void Grid(DataGridView grid, params (string Name, string Header, int Fill)[] columns)
    {
        Theme.StyleGrid(grid);
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (name, header, fill) in columns)
        {
            // Columns.Add returns the new column's index, which is used to fetch the column and
            // set its fill weight.
            var col = grid.Columns[grid.Columns.Add(name, header)]!;
            col.FillWeight = fill;
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
    }

    protected override async Task LoadAsync()
    {
        if (Services.Devices is not { } hub)
        {
            return;
        }

        // The three hub queries run on a worker thread; the grids are filled after the await.
        var (readers, devices, claims) = await Task.Run(
            () => (hub.ListReaders(), hub.ListHid(), hub.Claims()));

        _readers.Rows.Clear();
        foreach (var reader in readers)
        {
            // Every reader shows "Listening" whenever the hub has any NFC listener, not per
            // reader.
            _readers.Rows.Add(
                reader.Name,
                reader.Kind == "usb" ? "USB (WinUSB driver)" : "Smart-card driver (PC/SC)",
                hub.NfcListenerCount > 0 ? "Listening" : "Ready");
        }
        FitHeight(_readers, readers.Count, 4);
        _readers.Visible = readers.Count > 0;
        _readersEmpty.Visible = readers.Count == 0;

        var names = Services.Agent?.Sessions.ToDictionary(s => s.Id, s => s.Security.OriginText)
                    ?? new Dictionary<string, string>();
        _hid.Rows.Clear();
        // Entries sharing vendor, product, usage page and serial collapse to one row; scales sort
        // first, then products by name, ignoring case.
        foreach (var device in devices
                     .DistinctBy(d => (d.VendorId, d.ProductId, d.UsagePage, d.Serial))
                     .OrderBy(d => UsbScale.LooksLikeScale(d) ? 0 : 1)
                     .ThenBy(d => d.Product, StringComparer.CurrentCultureIgnoreCase))
        {
            // A claim is matched on vendor and product only, so two identical scales show the same
            // owner; OwnerId is null when nothing matches.
            var owner = claims.FirstOrDefault(c => c.Device.VendorId == device.VendorId
                                                   && c.Device.ProductId == device.ProductId).OwnerId;
            // The owner column prefers the owning session's origin; an id with no matching session
            // shows "Lab Console" for this page's id and "a page" otherwise.
            _hid.Rows.Add(
                device.Product.Length > 0 ? device.Product : "(unnamed)",
                device.Manufacturer,
                device.VendorId + ":" + device.ProductId,
                Kind(device),
                owner is null ? "—" : names.GetValueOrDefault(owner, owner == "lab-console" ? "Lab Console" : "a page"));
        }
        FitHeight(_hid, _hid.Rows.Count, 10);

        var scale = devices.FirstOrDefault(UsbScale.LooksLikeScale);
        // The button stays enabled while a console stream is open, so the stream can still be
        // stopped after the scale disappears.
        _testScale.Enabled = scale is not null || _consoleScale is not null;
        if (scale is null && _consoleScale is null && _scaleTone == StatusTone.Neutral)
        {
            _scaleText = "Not connected";
            _scaleDetail = "Plug in a USB scale (Dymo S100 or compatible)";
        }
        else if (scale is not null && _scaleText is "Not connected" or "—")
        {
            _scaleText = "Connected";
            _scaleDetail = scale.Product;
        }

        // The badge reader follows the same rules, with a running NFC test keeping the button
        // usable and the first reader's name becoming the detail.
        _testBadge.Enabled = readers.Count > 0 || _badgeTest;
        if (readers.Count == 0 && !_badgeTest && _badgeTone == StatusTone.Neutral)
        {
            _badgeText = "Not connected";
            _badgeDetail = "Plug in a badge reader";
        }
        else if (readers.Count > 0 && _badgeText is "Not connected" or "—")
        {
            _badgeText = "Ready";
            _badgeDetail = readers[0].Name;
        }

        UpdateFacts();
        // The stack is the page's first control; laying it out again applies the new grid heights
        // and visibility.
        Controls[0].PerformLayout();
    }

    /// <summary>
    /// The first matching arm wins, with usage pages compared as strings such as "008d", so a
    /// device on page 0001 with usage 0006 is labelled a keyboard before any scale check runs.
    /// </summary>
    private static string Kind(HidDeviceInfo device) => (device.UsagePage, device.Usage) switch
    {
        ("0001", "0006") => "Keyboard",
        ("0001", "0002") => "Mouse",
        ("008d", _) => "Scale",
        ("000c", _) => "Media keys",
        (_, _) when UsbScale.LooksLikeScale(device) => "Scale",
        (_, _) when device.UsagePage.StartsWith("ff", StringComparison.Ordinal) => "Vendor-specific",
        _ => "Usage page " + device.UsagePage,
    };

    private void UpdateFacts()
    {
        _facts.SetFacts(new[]
        {
            new FactGrid.Fact("Scale", _scaleText, _scaleDetail, _scaleTone),
            new FactGrid.Fact("Badge reader", _badgeText, _badgeDetail, _badgeTone),
        }.ToList());
    }

    // ---- tests ----

    private HidSelector? _consoleScale;
    private bool _badgeTest;

    private void ToggleScale()
    {
        if (Services.Devices is not { } hub)
        {
            return;
        }
        if (_consoleScale is not null)
        {
            StopScale();
            return;
        }
        var scale = hub.ListHid().FirstOrDefault(UsbScale.LooksLikeScale);
        if (scale is null)
        {
            return;
        }
        // An empty serial is passed as null.
        var selector = new HidSelector(scale.VendorId, scale.ProductId, scale.UsagePage,
            scale.Serial.Length > 0 ? scale.Serial : null);
        try
        {
            // If OpenStream throws, nothing below runs, so the selector is only kept once the
            // stream is open.
            hub.OpenStream(this, selector, null, 250);
            _consoleScale = selector;
            _scaleText = "Reading…";
            _scaleDetail = "Put something on the scale";
            _testScale.Text = "Stop reading";
            _testNote.Text = "The test stops by itself after 30 seconds.";
            // Stop followed by Start restarts the thirty-second countdown.
            _testTimer.Stop();
            _testTimer.Start();
        }
        catch (ProtocolException ex) when (ex.Code == ErrorCodes.DeviceBusy)
        {
            _scaleText = "In use by a page";
            _scaleDetail = "Readings appear here while it streams";
        }
        UpdateFacts();
    }

    private void StopScale()
    {
        if (_consoleScale is not null)
        {
            Services.Devices?.Release(this, _consoleScale);
        }
        _consoleScale = null;
        _testScale.Text = "Read scale";
        // A test stopped before any reading arrived no longer says it is reading.
        if (_scaleText == "Reading…")
            (_scaleText, _scaleDetail) = ("—", "No reading yet");
        UpdateFacts();
    }

    private void ToggleBadge()
    {
        if (Services.Devices is not { } hub)
        {
            return;
        }
        if (_badgeTest)
        {
            StopBadge();
            return;
        }
        // StartNfc is called before the flag is set, so an exception from it leaves no test marked
        // as running.
        hub.StartNfc(this);
        _badgeTest = true;
        _badgeText = "Waiting for a badge…";
        _badgeDetail = "Tap a badge on the reader";
        _badgeTone = StatusTone.Neutral;
        _testBadge.Text = "Stop test";
        _testNote.Text = "The test stops by itself after 30 seconds. Only the last four digits of a badge are shown.";
        _testTimer.Stop();
        _testTimer.Start();
        UpdateFacts();
    }

    private void StopBadge()
    {
        if (_badgeTest)
        {
            Services.Devices?.StopNfc(this);
        }
        _badgeTest = false;
        _testBadge.Text = "Test badge reader";
    }

    private void StopTests()
    {
        // The WinForms timer repeats until stopped, so it is stopped before anything else.
        _testTimer.Stop();
        StopScale();
        StopBadge();
        _testNote.Text = "";
        UpdateFacts();
    }

    private void OnReport(HidDeviceInfo device, byte[] report)
    {
        // Reports from devices that don't look like scales, and reports that don't parse, are
        // dropped.
        if (!UsbScale.LooksLikeScale(device) || UsbScale.Parse(report) is not { } reading)
        {
            return;
        }
        OnUi(() =>
        {
            // "0.###" keeps up to three decimals in the user's culture, so 1.25 shows as "1.25"
            // and 2 as "2".
            _scaleText = reading.Weight.ToString("0.###", CultureInfo.CurrentCulture) + " " + reading.Unit;
            _scaleDetail = device.Product + " · " + reading.Status;
            // "stable" and "zero" are Ok, "in motion" is Neutral, and any other status is Warn.
            _scaleTone = reading.Status is "stable" or "zero"
                ? StatusTone.Ok
                : reading.Status == "in motion" ? StatusTone.Neutral : StatusTone.Warn;
            UpdateFacts();
        });
    }

    private void OnCard(string reader, string maskedUid)
    {
        OnUi(() =>
        {
            // The uid arrives already masked and is shown as given, with the local time of the
            // read.
            _badgeText = maskedUid;
            _badgeDetail = reader + " · " + DateTime.Now.ToString("T", CultureInfo.CurrentCulture);
            _badgeTone = StatusTone.Ok;
            UpdateFacts();
        });
    }

    private void OnReaderProblem(string reader, string message)
    {
        OnUi(() =>
        {
            _badgeText = "Reader problem";
            _badgeDetail = message;
            _badgeTone = StatusTone.Warn;
            UpdateFacts();
        });
    }

    private static void FitHeight(DataGridView grid, int rows, int max)
    {
        // For example, 12 rows with a maximum of 10 give the header height plus ten row heights
        // plus 2; zero rows still reserve one row.
        grid.Height = grid.ColumnHeadersHeight + Math.Clamp(rows, 1, max) * grid.RowTemplate.Height + 2;
    }

    // Leaving the page stops a running test, so a stream is never left open out of view.
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible)
        {
            StopTests();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Tests are stopped while the timer and hub are still usable, then the handlers are
            // removed so the hub no longer holds delegates into the disposed page.
            StopTests();
            _testTimer.Dispose();
            if (Services.Devices is { } hub)
            {
                hub.ReportReceived -= OnReport;
                hub.CardSeen -= OnCard;
                hub.ReaderProblem -= OnReaderProblem;
                hub.Disconnect(this);
            }
        }
        base.Dispose(disposing);
    }
}
