/*
 * Tests DeviceHub against fake HID, NFC and USB backends. Two clients, a and b, queue every event
 * sent to them, and Next waits up to 5 s for the next event with a given name, dropping others.
 * The tests cover exclusive HID claims, a report stream that is cut to size and ends on unplug,
 * and one NFC watch shared by all listeners that is started again after it ends.
 */
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RalmeRex.Core.Devices;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Tests.Core;

public sealed class DeviceHubTests : IDisposable
{
    static readonly HidDeviceInfo Scale = new() { VendorId = "0922", ProductId = "8003", UsagePage = "008d", Serial = "S1", Path = @"\\?\hid#vid_0922&pid_8003" };

    /// <summary>A scale whose reports the test feeds, and which "unplugs" when completed with an error.</summary>
    sealed class FakeStream : IHidStream
    {
        public Channel<byte[]> Reports { get; } = Channel.CreateUnbounded<byte[]>();
        public TaskCompletionSource Disposed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completing Reports with an exception makes the read throw that exception, standing for
        /// an unplugged device. A plain Complete lets ChannelClosedException through.
        /// </summary>
        public async Task<byte[]> ReadReportAsync(CancellationToken ct)
        {
            try { return await Reports.Reader.ReadAsync(ct); }
            catch (ChannelClosedException e) when (e.InnerException is { } unplugged) { throw unplugged; }
        }
        /// <summary>
        /// The test awaits Disposed to learn that the hub closed the stream.
        /// </summary>
        public void Dispose() => Disposed.TrySetResult();
    }

    sealed class FakeHid : IHidBackend
    {
        public List<FakeStream> Opened { get; } = [];
        public IReadOnlyList<HidDeviceInfo> List() => [Scale];
        public IHidStream Open(HidDeviceInfo device)
        {
            var stream = new FakeStream();
            Opened.Add(stream);
            return stream;
        }
    }

    sealed class FakeNfc : INfcBackend
    {
        public int Watches;
        public bool EndOnce;
        /// <summary>
        /// Watching hands the hub's observer to the test, and Stopped is set when a blocked watch
        /// ends through cancellation.
        /// </summary>
        public TaskCompletionSource<INfcObserver> Watching { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IReadOnlyList<NfcReaderInfo> ListReaders() => [new("ACS ACR122U", "pcsc")];
        public async Task WatchAsync(INfcObserver observer, CancellationToken ct)
        {
            Interlocked.Increment(ref Watches);
            Watching.TrySetResult(observer);
            // Returns at once, without setting Stopped, and clears itself so the next watch blocks
            // again.
            if (EndOnce) { EndOnce = false; return; }   // the reader service stopped on its own
            try { await Task.Delay(Timeout.Infinite, ct); }
            finally { Stopped.TrySetResult(); }
        }
    }

    sealed class FakeUsb : IUsbInventory
    {
        public IReadOnlyList<UsbDeviceInfo> List() => [];
    }

    sealed class Client(string id) : IDeviceClient
    {
        readonly Channel<(string Name, JsonNode? Data)> _events = Channel.CreateUnbounded<(string, JsonNode?)>();
        public string Id => id;
        public void SendEvent(string name, JsonNode? data) => _events.Writer.TryWrite((name, data));

        public async Task<JsonNode?> Next(string name)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            while (true)
            {
                // Throws OperationCanceledException if no event named name arrives within 5 s.
                var (n, data) = await _events.Reader.ReadAsync(timeout.Token);
                if (n == name) return data;
            }
        }
    }

    readonly FakeHid _hid = new();
    readonly FakeNfc _nfc = new();
    readonly DeviceHub _hub;
    readonly Client _a = new("a"), _b = new("b");
    /// <summary>
    /// Written as "0x922" and "8003". The first test expects it to find Scale, whose vendor is
    /// "0922".
    /// </summary>
    readonly HidSelector _selector = HidSelector.Create("0x922", "8003");

    public DeviceHubTests() => _hub = new DeviceHub(_hid, _nfc, new FakeUsb());

    public void Dispose() => _hub.Dispose();

    static string? Code(Action action)
    {
        try { action(); return null; }
        catch (ProtocolException e) { return e.Code; }
    }

    [Fact]
    public void ClaimIsExclusivePerDeviceUntilReleased()
    {
        Assert.Equal(Scale, _hub.Claim(_a, _selector));
        Assert.Null(Code(() => _hub.Claim(_a, _selector)));
        // A serial of "s1" still finds Scale (serial "S1"), so b is told the device is busy rather
        // than not found.
        Assert.Equal(ErrorCodes.DeviceBusy, Code(() => _hub.Claim(_b, HidSelector.Create("0922", "8003", serial: "s1"))));
        Assert.Equal(ErrorCodes.DeviceNotFound, Code(() => _hub.Claim(_b, HidSelector.Create("0922", "8004"))));

        // A client that does not hold the claim cannot free it, so b is still refused.
        _hub.Release(_b, _selector);   // not b's to release
        Assert.Equal(ErrorCodes.DeviceBusy, Code(() => _hub.Claim(_b, _selector)));
        _hub.Release(_a, _selector);
        Assert.Null(Code(() => _hub.Claim(_b, _selector)));
    }

    [Fact]
    public async Task StreamSendsReportsCutToSizeAndAnUnplugReleasesTheClaim()
    {
        // responseSize 2 keeps the first two bytes of the 3-byte report, sent as lowercase hex: 0A
        // FF 03 becomes "0a","ff".
        _hub.OpenStream(_a, _selector, responseSize: 2, intervalMs: 20);
        var stream = Assert.Single(_hid.Opened);

        await stream.Reports.Writer.WriteAsync([0x0A, 0xFF, 0x03]);
        var data = await _a.Next("hid.data");
        Assert.Equal("0922", (string?)data!["vendorId"]);
        Assert.Equal(["0a", "ff"], data["output"]!.AsArray().Select(b => (string?)b));

        // The unplug is reported as hid.error with the exception's message. The stream is disposed
        // and the claim is freed, so b can then claim the scale.
        stream.Reports.Writer.Complete(new IOException("device removed"));
        var error = await _a.Next("hid.error");
        Assert.Contains("device removed", (string?)error!["message"]);
        await stream.Disposed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Null(Code(() => _hub.Claim(_b, _selector)));
    }

    [Fact]
    public async Task BadgeWatcherIsSharedAndFansCardsOutToEveryListener()
    {
        _hub.StartNfc(_a);
        _hub.StartNfc(_b);
        var observer = await _nfc.Watching.Task.WaitAsync(TimeSpan.FromSeconds(5));

        observer.CardPresented("ACS ACR122U", "04A1B2C3");
        Assert.Equal("04A1B2C3", (string?)(await _a.Next("nfc.card"))!["uid"]);
        Assert.Equal("04A1B2C3", (string?)(await _b.Next("nfc.card"))!["uid"]);

        _hub.StopNfc(_a);
        // The watch keeps running while b still listens. Once both stop it is cancelled, and only
        // one watch was ever started.
        Assert.False(_nfc.Stopped.Task.IsCompleted);
        _hub.StopNfc(_b);
        await _nfc.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, _nfc.Watches);

        // A watch that ends by itself is launched again by the next start.
        _nfc.EndOnce = true;
        _hub.StartNfc(_a);
        // Watch 2 ends at once, so b's start is retried every 20 ms, up to 100 times, until a
        // third watch has been launched.
        for (var i = 0; i < 100 && _nfc.Watches < 3; i++)
        {
            await Task.Delay(20);
            _hub.StartNfc(_b);
        }
        Assert.Equal(3, _nfc.Watches);
        _hub.Disconnect(_a);
        _hub.Disconnect(_b);
    }
}
