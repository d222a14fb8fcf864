using System.Globalization;
using System.Text.Json.Nodes;
using RalmeRex.Core.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace RalmeRex.Core.Devices;

/// <summary>
/// Central owner of the device bridge. Many sessions share one hub with a hard claim
/// model: <c>hid.claimDevice</c> takes exclusive ownership of one device (a second session gets
/// <c>device_busy</c>), <c>nfc.startListening</c> attaches a session to the shared badge
/// watcher (one native task, any number of sessions), and a disconnect releases
/// everything that session held.
/// </summary>
public sealed class DeviceHub : IDisposable
{
    public const int DefaultIntervalMs = 100;

    private readonly IHidBackend _hid;
    private readonly INfcBackend _nfc;
    private readonly IUsbInventory _usb;
    private readonly ILogger _log;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by device path without case, so one physical device can only have one claim.
    /// </summary>
    private readonly Dictionary<string, HidClaim> _claims = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IDeviceClient> _nfcListeners = new(StringComparer.Ordinal);
    private CancellationTokenSource? _nfcWatch;

    public DeviceHub(IHidBackend hid, INfcBackend nfc, IUsbInventory usb, ILogger? log = null)
    {
        _hid = hid;
        _nfc = nfc;
        _usb = usb;
        _log = log ?? NullLogger.Instance;
    }

    /// <summary>One report from a claimed device: the device and its native bytes.</summary>
    public event Action<HidDeviceInfo, byte[]>? ReportReceived;
    public event Action<string, string>? CardSeen;     // reader, masked uid
    public event Action<string, string>? ReaderProblem;

    // ---- enumeration --------------------------------------------------------

    public IReadOnlyList<HidDeviceInfo> ListHid() => _hid.List();
    public IReadOnlyList<UsbDeviceInfo> ListUsb() => _usb.List();
    public IReadOnlyList<NfcReaderInfo> ListReaders() => _nfc.ListReaders();

    /// <summary>Current claims, for status displays. Owner is the client id.</summary>
    public IReadOnlyList<(HidDeviceInfo Device, string OwnerId, bool Streaming)> Claims()
    {
        lock (_gate)
        {
            // The list is copied under the lock so callers can enumerate without holding it.
            return _claims.Values.Select(c => (c.Device, c.Client.Id, c.Pump is not null)).ToList();
        }
    }

    public int NfcListenerCount { get { lock (_gate) return _nfcListeners.Count; } }

    // ---- HID ----------------------------------------------------------------

    /// <summary>Claims the first attached device matching <paramref name="selector"/>
    /// exclusively. Throws ProtocolException device_not_found or device_busy.</summary>
    public HidDeviceInfo Claim(IDeviceClient client, HidSelector selector)
    {
        // Enumeration happens outside the lock; a device that vanishes in between only shows up
        // later as a stream failure.
        var device = _hid.List().FirstOrDefault(selector.Matches)
            ?? throw new ProtocolException(ErrorCodes.DeviceNotFound,
                $"No HID device {selector} is connected to this computer.");

        lock (_gate)
        {
            if (_claims.TryGetValue(device.Path, out var existing))
            {
                // Claiming again by the same session is a no-op, not an error.
                return existing.Client.Id == client.Id
                    ? device
                    : throw new ProtocolException(ErrorCodes.DeviceBusy,
                        $"HID device {selector} is in use by another page or program.");
            }
            _claims[device.Path] = new HidClaim(device, client);
        }
        _log.LogInformation("HID {Device} ({Product}) claimed by session {Client}",
            selector, device.Product, client.Id);
        return device;
    }

    /// <summary>Idempotent. Releases any stream on the device too.</summary>
    public void Release(IDeviceClient client, HidSelector selector)
    {
        HidClaim? removed;
        lock (_gate)
        {
            removed = Find(client, selector);
            if (removed is null) return;
            _claims.Remove(removed.Device.Path);
        }
        // The stream is stopped outside the lock so cancelling can never run pump code while _gate
        // is held.
        removed.Stop();
        _log.LogInformation("HID {Device} released by session {Client}", selector, client.Id);
    }

    /// <summary>Claims (if not already) and starts streaming reports. Reads run
    /// continuously; at most one report per <paramref name="intervalMs"/> is forwarded,
    /// cut to <paramref name="responseSize"/> bytes.
    /// <c>responseSize</c> = 0 forwards the whole report.</summary>
    public void OpenStream(IDeviceClient client, HidSelector selector,
        int? responseSize, int? intervalMs)
    {
        Claim(client, selector);
        HidClaim claim;
        // The claim is non-null because Claim just succeeded for the same client and selector.
        lock (_gate) claim = Find(client, selector)!;
        if (claim.Pump is not null) return;

        IHidStream stream;
        try
        {
            stream = _hid.Open(claim.Device);
        }
        catch (Exception e) when (e is not ProtocolException)
        {
            // When opening fails, the claim is dropped so the device does not stay locked with no
            // stream.
            Release(client, selector);
            throw new ProtocolException(ErrorCodes.DeviceBusy,
                $"HID device {selector} could not be opened: {e.Message}");
        }
        // A size of 0..4096 bytes, where 0 means the whole report; the interval is kept within
        // 20..5000 ms.
        claim.Start(stream, Math.Clamp(responseSize ?? 0, 0, 4096),
            Math.Clamp(intervalMs ?? DefaultIntervalMs, 20, 5000), this);
    }

    public void CloseStream(IDeviceClient client, HidSelector selector)
    {
        HidClaim? claim;
        lock (_gate) claim = Find(client, selector);
        claim?.Stop();
    }

    /// <summary>
    /// Must be called with _gate held.
    /// </summary>
    private HidClaim? Find(IDeviceClient client, HidSelector selector) =>
        _claims.Values.FirstOrDefault(c => c.Client.Id == client.Id && selector.Matches(c.Device));

    // ---- report pump --------------------------------------------------------

    private void OnReport(HidClaim claim, byte[] report) =>
        ReportReceived?.Invoke(claim.Device, report);

    private void OnStreamFailed(HidClaim claim, Exception error)
    {
        _log.LogWarning("HID {Device} stream for session {Client} ended: {Message}",
            claim.Device.VendorId + ":" + claim.Device.ProductId, claim.Client.Id, error.Message);
        lock (_gate)
        {
            // Removes only this claim instance, so a newer claim on the same path made after a
            // release is kept.
            if (_claims.TryGetValue(claim.Device.Path, out var current) && current == claim)
                _claims.Remove(claim.Device.Path);  // the hardware is gone
        }
        claim.Client.SendEvent("hid.error", new JsonObject
        {
            ["vendorId"] = claim.Device.VendorId,
            ["productId"] = claim.Device.ProductId,
            ["usagePage"] = claim.Device.UsagePage,
            ["serial"] = claim.Device.Serial,
            ["message"] = "The device stopped responding (" + error.Message + "). Was it unplugged?",
        });
    }

    // ---- NFC ----------------------------------------------------------------

    public void StartNfc(IDeviceClient client)
    {
        CancellationTokenSource? start = null;
        lock (_gate)
        {
            // Indexer assignment makes repeated starts by one session harmless.
            _nfcListeners[client.Id] = client;
            if (_nfcWatch is null)
                start = _nfcWatch = new CancellationTokenSource();
        }
        // Only the caller that created the source launches the watch, so at most one watch runs.
        if (start is null) return;

        _log.LogInformation("Badge readers: watching (session {Client})", client.Id);
        _ = Task.Run(async () =>
        {
            try { await _nfc.WatchAsync(new NfcFanOut(this), start.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception e) { _log.LogError(e, "Badge reader watch failed"); }
            finally
            {
                // A watch that ends on its own clears itself, so a later start launches a new one.
                lock (_gate) if (_nfcWatch == start) _nfcWatch = null;
                start.Dispose();
            }
        });
    }

    public void StopNfc(IDeviceClient client)
    {
        CancellationTokenSource? stop = null;
        lock (_gate)
        {
            // The shared watch keeps running while any session is still listening.
            if (!_nfcListeners.Remove(client.Id) || _nfcListeners.Count > 0) return;
            stop = _nfcWatch;
            _nfcWatch = null;
        }
        if (stop is null) return;
        stop.Cancel();  // the watch disposes the source when it winds down
        _log.LogInformation("Badge readers: stopped watching");
    }

    private IDeviceClient[] NfcListeners()
    {
        lock (_gate) return _nfcListeners.Values.ToArray();
    }

    // ---- session cleanup ----------------------------------------------------

    /// <summary>Releases every claim and listener the client holds. Safe to call
    /// from any thread.</summary>
    public void Disconnect(IDeviceClient client)
    {
        List<HidClaim> dropped;
        lock (_gate)
        {
            // Stops happen after the lock is released, for the same reason as in Release.
            dropped = _claims.Values.Where(c => c.Client.Id == client.Id).ToList();
            foreach (var c in dropped)
                _claims.Remove(c.Device.Path);
        }
        foreach (var c in dropped) c.Stop();
        // The NFC listener is removed even when the session held no devices.
        StopNfc(client);
    }

    public void Dispose()
    {
        List<HidClaim> all;
        lock (_gate)
        {
            all = _claims.Values.ToList();
            _claims.Clear();
            _nfcListeners.Clear();
        }
        foreach (var c in all) c.Stop();
        // Read outside _gate; a concurrent StartNfc can still create a new watch.
        _nfcWatch?.Cancel();
        _nfcWatch = null;
        // The CancellationTokenSource is owned by the watch task, which disposes it
        // after it observes the cancellation; disposing it here while the watch
        // is still running would race.
    }

    // ---- observer fan-out ---------------------------------------------------

    private sealed class NfcFanOut : INfcObserver
    {
        private DeviceHub _hub;

        public NfcFanOut(DeviceHub hub) { _hub = hub; }

        public void CardPresented(string reader, string uid)
        {
            _hub.CardSeen?.Invoke(reader, Ccid.Mask(uid));
            // A snapshot array lets events go out without holding _gate while clients send.
            foreach (var client in _hub.NfcListeners())
                client.SendEvent("nfc.card", new JsonObject { ["reader"] = reader, ["uid"] = uid });
        }

        public void CardRemoved(string reader)
        {
            foreach (var client in _hub.NfcListeners())
                client.SendEvent("nfc.removed", new JsonObject { ["reader"] = reader });
        }

        public void ReaderProblem(string reader, string message)
        {
            _hub._log.LogWarning("Badge reader {Reader}: {Message}", reader, message);
            _hub.ReaderProblem?.Invoke(reader, message);
            foreach (var client in _hub.NfcListeners())
                client.SendEvent("nfc.error", new JsonObject { ["reader"] = reader, ["message"] = message });
        }
    }

    /// <summary>One claimed device. While streaming, the pump reads continuously and
    /// at most one report per interval is forwarded; the newest report replaces any
    /// unsent one.</summary>
    private sealed class HidClaim
    {
        private readonly Lock _sync = new();
        private CancellationTokenSource? _cts;
        private byte[]? _latest;

        public HidClaim(HidDeviceInfo device, IDeviceClient client)
        {
            Device = device;
            Client = client;
        }

        public HidDeviceInfo Device { get; }
        public IDeviceClient Client { get; }
        public Task? Pump { get; private set; }

        public void Start(IHidStream stream, int responseSize, int intervalMs, DeviceHub hub)
        {
            // Created before the lock; when a pump already exists this source is simply left
            // unused.
            var cts = new CancellationTokenSource();
            lock (_sync)
            {
                if (Pump is not null)
                {
                    // A second Start closes the stream it was given, because the running pump owns
                    // its own stream.
                    stream.Dispose();
                    return;
                }
                _cts = cts;
                Pump = Task.Run(() => RunAsync(stream, responseSize, intervalMs, hub, cts));
            }
        }

        private async Task RunAsync(IHidStream stream, int responseSize, int intervalMs,
            DeviceHub hub, CancellationTokenSource cts)
        {
            using (cts)
            using (stream)
            {
                var ct = cts.Token;
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(intervalMs));
                var sender = SendLatestAsync(timer, responseSize, ct);
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        var report = await stream.ReadReportAsync(ct).ConfigureAwait(false);
                        // Only the newest report is kept; reports between ticks are dropped from
                        // the hid.data events, though every one still goes to ReportReceived.
                        Interlocked.Exchange(ref _latest, report);
                        hub.OnReport(this, report);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                catch (Exception e)
                {
                    // Tear down first: no sends on a dead device, and the registry
                    // releases the claim before the client hears about it.
                    await CancelAsync().ConfigureAwait(false);
                    hub.OnStreamFailed(this, e);
                }
                // The sender ends only through cancellation; the sender task is awaited so the
                // timer is not disposed while in use.
                try { await sender.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }

        // One event per interval, each carrying the most recent report, until cancelled.
        private async Task SendLatestAsync(PeriodicTimer timer, int responseSize, CancellationToken ct)
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var report = Interlocked.Exchange(ref _latest, null);
                if (report is null) continue;
                // A responseSize of 0 or one larger than the report sends every byte.
                var shown = responseSize > 0 && responseSize < report.Length
                    ? report.AsSpan(0, responseSize)
                    : report.AsSpan();
                var output = new JsonArray();
                foreach (var b in shown)
                    output.Add(b.ToString("x2", CultureInfo.InvariantCulture));
                Client.SendEvent("hid.data", new JsonObject
                {
                    ["vendorId"] = Device.VendorId,
                    ["productId"] = Device.ProductId,
                    ["usagePage"] = Device.UsagePage,
                    ["serial"] = Device.Serial,
                    ["output"] = output,
                });
            }
        }

        private async Task CancelAsync()
        {
            CancellationTokenSource? dead;
            lock (_sync)
            {
                dead = _cts;
                _cts = null;
                Pump = null;
            }
            if (dead is not null) await dead.CancelAsync().ConfigureAwait(false);
        }

        public void Stop()
        {
            CancellationTokenSource? dead;
            lock (_sync)
            {
                dead = _cts;
                _cts = null;
                Pump = null;
            }
            // May already be disposed by a natural pump exit; the device close is the
            // pump's job either way.
            try { dead?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
}
