/*
 * Assembles the agent's real server and services on a loopback port, with in-memory classes in
 * place of the printer spooler, HID, NFC, USB, renderer and user prompt. The constructor writes
 * certificates, a trust folder and a policy file to a temp directory. InitializeAsync then builds
 * the services in dependency order and starts the server. DisposeAsync stops the server first,
 * then disposes owned objects in reverse. AgentClient is the page side of the WebSocket: calls
 * carry numeric uids, and a background reader completes the matching waiting task or queues pushed
 * events. SetPolicyAsync changes policy while the server runs and waits for the reload.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using RalmeRex.Core.Devices;
using RalmeRex.Core.Imaging;
using RalmeRex.Core.Pki;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Security;
using RalmeRex.Host;
using RalmeRex.Host.Logging;
using RalmeRex.Host.Security;
using RalmeRex.Host.Server;
using RalmeRex.Windows;

namespace RalmeRex.Tests.Host;

/// <summary>
/// Every test class in the "agent" collection shares one AgentFixture, so one server and its files
/// serve them all.
/// </summary>
[CollectionDefinition("agent")]
public sealed class AgentCollection : ICollectionFixture<AgentFixture>;

/// <summary>
/// The agent as Program.cs joins it, on a loopback port, with stand-ins only for what cannot run
/// here: the print backend, the HID/NFC/USB backends, the document renderer and the user prompt.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public const string Origin = "https://shop.example";
    /// <summary>
    /// FakePrintBackend reports exactly this one printer, which is also the default.
    /// </summary>
    public const string Printer = "Label 1";

    private readonly string _root = Directory.CreateTempSubdirectory("ralmerex-host-").FullName;
    private readonly JsonObject _policy;
    /// <summary>
    /// Filled by Own in creation order and disposed in reverse, so objects made later, which use
    /// earlier ones, go first.
    /// </summary>
    private readonly List<IDisposable> _owned = [];
    /// <summary>
    /// Leaf chains to the CA written into the trust folder. Stranger has the same spec and origin
    /// but chains to a CA that is not there.
    /// </summary>
    public readonly X509Certificate2 Leaf, Stranger;
    /// <summary>
    /// Port 0 lets the OS choose a free port. That port is only known after Start.
    /// </summary>
    public readonly TcpListener NetworkPrinter = new(IPAddress.Loopback, 0);
    public readonly FakePrintBackend Backend = new();
    public readonly FakeHid Hid = new();
    public readonly FakeNfc Nfc = new();
    public PolicyHolder Policy = null!;
    public DeviceHub Devices = null!;
    public AgentServer Server = null!;
    /// <summary>
    /// Value throws if the server has no insecure port.
    /// </summary>
    public int Port => Server.InsecurePort!.Value;

    public AgentFixture()
    {
        // A trusted CA in the trust folder signs the site's certificate; a second CA outside it
        // signs a look-alike.
        using var ca = CertificateFactory.CreateRootCa("Test CA", keyType: KeyType.EcP256);
        using var other = CertificateFactory.CreateRootCa("Other CA", keyType: KeyType.EcP256);
        var spec = new SigningCertificateSpec { CommonName = "Shop", Origins = [Origin], KeyType = KeyType.EcP256 };
        Leaf = CertificateFactory.IssueSigningCertificate(ca, spec);
        Stranger = CertificateFactory.IssueSigningCertificate(other, spec);
        Directory.CreateDirectory(Path.Combine(_root, "trust", "roots"));
        // Only ca's chain is exported. Both CA objects are disposed when the constructor ends, and
        // their issued certificates are kept.
        File.WriteAllText(Path.Combine(_root, "trust", "roots", "ca.pem"), CertificateFactory.ExportChainPem(ca));

        // Started before the policy is built so LocalEndpoint holds the real port for
        // rawTcpAllowedPorts.
        NetworkPrinter.Start();
        _policy = new JsonObject
        {
            ["mode"] = "Strict", ["blockedOrigins"] = new JsonArray("https://evil.example"),
            ["requireOriginBinding"] = true, ["requireSigningEku"] = true, ["maxGrantMinutes"] = 30,
            ["allowRawTcp"] = true, ["rawTcpAllowedPorts"] = new JsonArray(((IPEndPoint)NetworkPrinter.LocalEndpoint).Port),
        };
        Directory.CreateDirectory(Path.Combine(_root, "policy"));
        // _policy stays in memory so SetPolicyAsync can change one key and rewrite the whole file.
        File.WriteAllText(PolicyFile, _policy.ToJsonString());
    }

    private string PolicyFile => Path.Combine(_root, "policy", "policy.json");

    public async Task InitializeAsync()
    {
        // AgentPaths keeps per-user data under LocalApplicationData, which follows XDG_DATA_HOME here
        // once that folder exists (for a missing one GetFolderPath gives "", the working directory).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "user")).FullName);
        var paths = new AgentPaths(PolicyFile, Path.Combine(_root, "trust"));
        var fileLogs = Own(new FileLoggerProvider(paths.LogsDir));
        var loggers = Own(LoggerFactory.Create(b => b.AddProvider(fileLogs)));
        Policy = Own(new PolicyHolder(paths, loggers.CreateLogger<PolicyHolder>()));
        var presets = new PresetStore(paths.UserPresetsDir, paths.MachinePresetsDir);
        var http = Own(DataLoader.CreateHttpClient());
        var settings = new JsonPrinterSettingsStore(paths.MachinePrintersFile, paths.UserPrintersFile,
            () => !Policy.Policy.LockUserSettings);
        var printing = new PrintService(Backend, new NoRenderer(), new RawTcpTransport(), new DataLoader(http),
            loggers.CreateLogger<PrintService>(), settings);
        Devices = Own(new DeviceHub(Hid, Nfc, new NoUsb(), loggers.CreateLogger<DeviceHub>()));
        // Delegates rather than values let the gate see the current policy and validator after a
        // reload. NoPrompt refuses anything that would need the user.
        var gate = new AccessGate(() => Policy.Policy, () => Policy.Validator, new DecisionStore(paths.DecisionsFile), new NoPrompt());
        // Dispatcher takes the Windows backend itself; the calls tested here reach it only through
        // PrintService and the session's poll, which use the stand-in.
        var dispatcher = new Dispatcher(gate, Policy, new WindowsPrintBackend(presets), printing, presets, settings,
            new JobHistory(paths.HistoryFile, 200), Devices, loggers.CreateLogger<Dispatcher>());
        Server = new AgentServer(dispatcher, Backend, Policy, new LocalTlsManager(paths.TlsDir, loggers.CreateLogger<LocalTlsManager>()),
            fileLogs, loggers.CreateLogger<AgentServer>());
        // If the server falls back to standby, the test run fails with its StandbyReason.
        Assert.True(await Server.TryStartAsync(), Server.StandbyReason);
    }

    private T Own<T>(T item) where T : IDisposable { _owned.Add(item); return item; }

    /// <summary>Rewrites policy.json and waits for the agent to reload it.</summary>
    public async Task SetPolicyAsync(string key, JsonNode value)
    {
        // RunContinuationsAsynchronously keeps the waiting test from running inside the Reloaded
        // handler on the reloading thread.
        var reloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Kept in a variable so the same delegate instance can be removed afterwards.
        Action done = () => reloaded.TrySetResult();
        // Subscribing before the file is written means a fast reload cannot fire unseen.
        Policy.Reloaded += done;
        _policy[key] = value;
        File.WriteAllText(PolicyFile, _policy.ToJsonString());
        // Throws TimeoutException if no reload comes within 10 seconds.
        await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Policy.Reloaded -= done;
    }

    public async Task<AgentClient> ConnectAsync(string origin = Origin) => await AgentClient.ConnectAsync(Port, origin);

    public async Task DisposeAsync()
    {
        // The server stops first, so no connection is still using the listener or the disposed
        // services below.
        await Server.StopAsync();
        NetworkPrinter.Stop();
        foreach (var item in Enumerable.Reverse(_owned)) item.Dispose();
        Directory.Delete(_root, true);
    }
}

/// <summary>A page's end of the socket: sends envelopes, matches replies by uid, queues events.</summary>
public sealed class AgentClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _waiting = new();
    private readonly Channel<JsonObject> _events = Channel.CreateUnbounded<JsonObject>();
    private Task _reader = Task.CompletedTask;
    private int _uid;

    public static async Task<AgentClient> ConnectAsync(int port, string origin)
    {
        var client = new AgentClient();
        // The agent judges each connection by this Origin header, so tests can pose as any site.
        client._socket.Options.SetRequestHeader("Origin", origin);
        // Needed for StatusCode to report the handshake's HTTP status, such as a rejected upgrade.
        client._socket.Options.CollectHttpResponseDetails = true;
        await client._socket.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
        client._reader = client.ReadAsync();
        return client;
    }

    public HttpStatusCode StatusCode => _socket.HttpStatusCode;

    private async Task ReadAsync()
    {
        // A 1 MiB buffer. Larger messages span several receives, which are joined in the
        // MemoryStream until EndOfMessage.
        var buffer = new byte[1 << 20];
        while (_socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult part;
            try
            {
                do { part = await _socket.ReceiveAsync(buffer, CancellationToken.None); message.Write(buffer, 0, part.Count); }
                while (!part.EndOfMessage);
            }
            catch (WebSocketException) { return; }
            if (part.MessageType == WebSocketMessageType.Close) return;
            var json = JsonNode.Parse(message.ToArray())!.AsObject();
            // Messages with an "event" member go to the queue. Anything else is a reply matched by
            // uid, and a reply with no waiting uid is dropped.
            if (json["event"] is not null) _events.Writer.TryWrite(json);
            else if (_waiting.TryRemove((string)json["uid"]!, out var reply)) reply.TrySetResult(json);
        }
    }

    /// <summary>Sends one call and returns the whole reply ({uid, result} or {uid, error}).</summary>
    public async Task<JsonObject> SendAsync(string call, JsonObject? args = null, long? timestamp = null, string? nonce = null)
    {
        // Interlocked keeps uids unique when several calls are sent at once.
        var uid = Interlocked.Increment(ref _uid).ToString();
        // Timestamp defaults to now in Unix milliseconds and nonce to a fresh GUID. Tests can pass
        // their own to exercise the agent's checks on them.
        var payload = new JsonObject
        {
            ["call"] = call, ["params"] = args,
            ["timestamp"] = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["nonce"] = nonce ?? Guid.NewGuid().ToString("N"),
        };
        // Registered before sending so the reader cannot get the reply before its entry exists.
        var reply = _waiting[uid] = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The payload travels as a JSON string inside the envelope, not as a nested object.
        var envelope = new JsonObject { ["uid"] = uid, ["payload"] = payload.ToJsonString() };
        await _socket.SendAsync(Encoding.UTF8.GetBytes(envelope.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        // Throws TimeoutException if no reply arrives within 15 seconds.
        return await reply.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    public async Task<JsonNode?> CallAsync(string call, JsonObject? args = null)
    {
        var reply = await SendAsync(call, args);
        // A reply with an error fails the test, with the error JSON as the message.
        Assert.True(reply["error"] is null, $"{call}: {reply["error"]?.ToJsonString()}");
        return reply["result"];
    }

    /// <summary>
    /// Returns the error code, or null when the call succeeded.
    /// </summary>
    public async Task<string?> ErrorAsync(string call, JsonObject? args = null, long? timestamp = null, string? nonce = null) =>
        (string?)(await SendAsync(call, args, timestamp, nonce))["error"]?["code"];

    /// <summary>The next pushed event of this name; other events are skipped.</summary>
    public async Task<JsonNode> EventAsync(string name)
    {
        // The 15-second limit covers the whole wait, including skipped events, not each read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        while (true)
        {
            var next = await _events.Reader.ReadAsync(timeout.Token);
            if ((string?)next["event"] == name) return next["data"]!;
        }
    }

    /// <summary>Opens the session with a site certificate; returns the session.open result.</summary>
    public async Task<JsonNode> OpenAsync(X509Certificate2 certificate) =>
        (await CallAsync("session.open", new() { ["certificate"] = CertificateFactory.ExportChainPem(certificate) }))!;

    /// <summary>Builds and signs the session grant a site's server would, for this connection's challenge.</summary>
    public static (string Grant, string Signature) Grant(X509Certificate2 leaf, string challenge, params string[] scopes)
    {
        // The grant is bound to the fixture's Origin and the given challenge, lasts 10 minutes,
        // and is issued now.
        var grant = SessionGrant.Create(AgentFixture.Origin, challenge, scopes, DateTimeOffset.UtcNow, TimeSpan.FromMinutes(10), "clerk@shop");
        using var key = leaf.GetECDsaPrivateKey()!;
        // The leaf's EC private key signs the bytes ComputeToSign derives from the grant, using
        // SHA-256.
        return (grant, RequestSigning.Sign(key, RequestSigning.ComputeToSign(grant), "SHA256"));
    }

    public async Task<JsonNode> AuthorizeAsync(X509Certificate2 leaf, params string[] scopes)
    {
        // session.open hands out the challenge that the signed grant must echo.
        var open = await OpenAsync(leaf);
        var (grant, signature) = Grant(leaf, (string)open["challenge"]!, scopes);
        return (await CallAsync("session.authorize", new() { ["grant"] = grant, ["signature"] = signature, ["algorithm"] = "SHA256" }))!;
    }

    public async ValueTask DisposeAsync()
    {
        // Closing the output makes the server answer with a close frame, which ends ReadAsync so
        // awaiting _reader finishes.
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        await _reader;
        _socket.Dispose();
    }
}

/// <summary>A print spooler with one printer; remembers raw jobs, reports a settable queue.</summary>
public sealed class FakePrintBackend : IPrintBackend
{
    public readonly ConcurrentQueue<(string Printer, byte[] Data)> Sent = new();
    /// <summary>
    /// Volatile so a list the test swaps in is seen by server threads that read it.
    /// </summary>
    public volatile IReadOnlyList<JobStatusInfo> Jobs = [];

    public IReadOnlyList<PrinterSummary> ListPrinters() => [new(AgentFixture.Printer, "ZDesigner ZD420-203dpi ZPL", "USB001", true, false, false)];
    public string GetDefaultPrinter() => AgentFixture.Printer;
    public PrinterDetails GetDetails(string printerName) => throw new NotSupportedException();
    public PrinterStatusInfo GetStatus(string printerName) => new(printerName, true, [], Jobs.Count, "Ready");
    public IReadOnlyList<JobStatusInfo> GetJobs(string printerName) => Jobs;
    public int ClearQueue(string printerName) => 0;
    public byte[] LoadPreset(string printerName, string presetName) => throw new NotSupportedException();
    public Task<PixelResult> PrintPagesAsync(string printerName, IReadOnlyList<IPageSource> pages, PixelJobOptions options, CancellationToken ct) =>
        throw new NotSupportedException();

    public Task<SpoolResult> SendRawAsync(string printerName, byte[] data, RawSendOptions options, CancellationToken ct)
    {
        Sent.Enqueue((printerName, data));
        // The job id is the queue count after enqueueing, so sequential jobs get ids 1, 2, 3 and
        // so on.
        return Task.FromResult(new SpoolResult(Sent.Count, data.Length, "RAW"));
    }
}

/// <summary>One USB scale whose stream yields the reports written to <see cref="Reports"/>.</summary>
public sealed class FakeHid : IHidBackend
{
    public static readonly HidDeviceInfo Scale = new() { VendorId = "0922", ProductId = "8003", UsagePage = "008d", Product = "Scale", Path = @"\\?\hid#scale" };
    public readonly Channel<byte[]> Reports = Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// Counts streams open now: Open adds one and Reader.Dispose removes one, so tests can check
    /// that the hub closed them.
    /// </summary>
    public int OpenStreams;

    public IReadOnlyList<HidDeviceInfo> List() => [Scale];

    public IHidStream Open(HidDeviceInfo device) { Interlocked.Increment(ref OpenStreams); return new Reader(this); }

    private sealed class Reader(FakeHid owner) : IHidStream
    {
        /// <summary>
        /// Every Reader takes from the one shared channel, so with two streams open each report
        /// reaches only one of them.
        /// </summary>
        public Task<byte[]> ReadReportAsync(CancellationToken ct) => owner.Reports.Reader.ReadAsync(ct).AsTask();
        public void Dispose() => Interlocked.Decrement(ref owner.OpenStreams);
    }
}

/// <summary>One badge reader; <see cref="Watching"/> hands the test the hub's observer.</summary>
public sealed class FakeNfc : INfcBackend
{
    /// <summary>
    /// Completes with the hub's observer once WatchAsync starts, letting a test push badge events
    /// into it.
    /// </summary>
    public TaskCompletionSource<INfcObserver> Watching = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource Stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public IReadOnlyList<NfcReaderInfo> ListReaders() => [new("ACS ACR122U 0", "pcsc")];

    public async Task WatchAsync(INfcObserver observer, CancellationToken ct)
    {
        Watching.TrySetResult(observer);
        // Runs until the hub cancels, then signals Stopped even though the delay throws on
        // cancellation.
        try { await Task.Delay(Timeout.Infinite, ct); }
        finally { Stopped.TrySetResult(); }
    }
}

internal sealed class NoUsb : IUsbInventory
{
    public IReadOnlyList<UsbDeviceInfo> List() => [];
}

/// <summary>Nobody at the PC: every prompt is refused.</summary>
internal sealed class NoPrompt : IUserPrompt
{
    public Task<PromptResult> AskAsync(PromptRequest request, CancellationToken ct) => Task.FromResult(new PromptResult(false, false));
}

/// <summary>PDFium and WebView2 are Windows-only; the raw jobs tested here never render.</summary>
internal sealed class NoRenderer : IDocumentRenderer
{
    /// <summary>
    /// Every rendering entry point throws, so any job that reaches the renderer fails here.
    /// </summary>
    public IPdfDocument OpenPdf(byte[] pdf) => throw new NotSupportedException();
    public RasterImage DecodeImage(byte[] data) => throw new NotSupportedException();
    public Task<byte[]> HtmlToPdfAsync(string htmlOrUrl, bool isUrl, double widthIn, double heightIn, Margins marginsIn, CancellationToken ct) =>
        throw new NotSupportedException();
}
