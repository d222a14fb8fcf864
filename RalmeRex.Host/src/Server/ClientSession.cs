/*
 * Runs one WebSocket client connection. RunAsync reassembles frames into text messages, caps their
 * size, and hands each one to HandleAsync on a pool task, with at most eight running at once.
 * HandleAsync parses a RequestEnvelope, asks the Dispatcher for a result, maps failures to error
 * codes and replies with the request's Uid. A timer started by StartListening polls the backend
 * for the watched printers and sends events only when a state signature changes. Every outgoing
 * message goes through SendAsync's one-slot gate, and cancelling _cts ends both the receive loop
 * and any event sends still waiting.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRex.Core.Devices;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;
using Microsoft.Extensions.Logging;

namespace RalmeRex.Host.Server;

/// <summary>
/// One connected client. A receive loop reads requests and dispatches them, while status events are
/// pushed from a polling timer. Responses and events are serialised onto the socket with a send gate
/// because a WebSocket allows only one outstanding send.
/// </summary>
public sealed class ClientSession : IAsyncDisposable, IDeviceClient
{
    private readonly WebSocket _socket;
    private readonly Dispatcher _dispatcher;
    private readonly IPrintBackend _backend;
    private readonly ILogger _log;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// The receive loop takes a slot before starting each request task, so a ninth request stops
    /// further reading until one of the eight finishes.
    /// </summary>
    private readonly SemaphoreSlim _inFlight = new(8, 8);
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// StartListening replaces the whole list, and foreach reads the field once, so a running poll
    /// finishes over the list it started with.
    /// </summary>
    private IReadOnlyList<string> _watched = [];
    /// <summary>
    /// These hold the signatures from the previous poll, keyed by printer and by printer/job pair.
    /// Only Poll touches them, and the _polling flag keeps two polls from overlapping.
    /// </summary>
    private readonly Dictionary<string, string> _lastPrinterState = [];
    private readonly Dictionary<(string Printer, int Job), string> _lastJobState = [];
    private Timer? _listener;
    /// <summary>
    /// Holds 0 or 1, swapped atomically by Poll as a non-blocking "poll in progress" flag.
    /// </summary>
    private int _polling;

    /// <summary>
    /// This keeps 8 of the GUID's 32 "N" characters: short enough for logs, but not guaranteed
    /// unique.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    public DateTimeOffset ConnectedAt { get; } = DateTimeOffset.Now;
    public bool IsSecure { get; }
    public SessionSecurity Security { get; }

    public ClientSession(WebSocket socket, Uri? origin, bool secure, Dispatcher dispatcher,
        IPrintBackend backend, TimeSpan replayWindow, ILogger log)
    {
        _socket = socket;
        _dispatcher = dispatcher;
        _backend = backend;
        _log = log;
        IsSecure = secure;
        Security = new SessionSecurity(origin, replayWindow);
    }

    public async Task RunAsync(CancellationToken stopping)
    {
        // Host shutdown or CloseAsync/DisposeAsync cancelling _cts ends this loop and every
        // request task started with ct.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stopping, _cts.Token);
        var ct = linked.Token;

        // A frame lands in this 64 KiB buffer and is appended to message until EndOfMessage, so
        // one message may span many receives.
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        using var message = new MemoryStream();
        try
        {
            while (_socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;

                message.Write(buffer, 0, result.Count);
                // The check runs after every frame, so an oversized message is rejected as soon as
                // the accumulated length passes the limit, not after it is fully buffered.
                if (message.Length > ProtocolInfo.MaxMessageBytes)
                {
                    await _socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too large", ct)
                        .ConfigureAwait(false);
                    return;
                }
                if (!result.EndOfMessage) continue;

                // GetBuffer exposes the stream's internal array, which may be longer than the
                // data, hence the explicit length. SetLength(0) then reuses the same storage for
                // the next message.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);

                // Binary frames are not part of the protocol and are ignored.
                if (result.MessageType != WebSocketMessageType.Text) continue;

                // Requests are handled on their own task so a slow job (reading a large file,
                // scraping a foreign document) does not stall the socket. The in-flight cap stops a
                // client from queueing work without bound - and stops this loop admitting it, since
                // waiting here is how the cap is enforced.
                await _inFlight.WaitAsync(ct).ConfigureAwait(false);
                // The task is not awaited, so responses may leave in a different order from the
                // requests; each response carries its request's Uid.
                _ = Task.Run(async () =>
                {
                    try { await HandleAsync(text, ct).ConfigureAwait(false); }
                    finally { _inFlight.Release(); }
                }, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex)
        {
            _log.LogDebug("Session {Id} socket closed: {Message}", Id, ex.Message);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // Teardown runs however the loop ends: the poll timer stops and the dispatcher is told
            // the session is gone.
            StopListening();
            _dispatcher.SessionClosed(this);
        }
    }

    private async Task HandleAsync(string text, CancellationToken ct)
    {
        RequestEnvelope? request = null;
        // Uid is copied only after parsing succeeds, so a reply to invalid JSON has no Uid.
        var response = new ResponseEnvelope();
        try
        {
            request = JsonSerializer.Deserialize<RequestEnvelope>(text, ProtocolJson.Options)
                      ?? throw new ProtocolException(ErrorCodes.BadRequest, "Empty message.");
            response.Uid = request.Uid;
            response.Result = await _dispatcher.HandleAsync(this, request, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            response.Error = new ErrorInfo { Code = ErrorCodes.BadRequest, Message = "Message is not valid JSON: " + ex.Message };
        }
        catch (ProtocolException ex)
        {
            response.Error = new ErrorInfo { Code = ex.Code, Message = ex.Message };
            _log.LogInformation("{Origin} request failed ({Code}): {Message}", Security.OriginText, ex.Code, ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unexpected error handling a request from {Origin}", Security.OriginText);
            response.Error = new ErrorInfo { Code = ErrorCodes.Internal, Message = ex.Message };
        }

        await SendAsync(JsonSerializer.SerializeToUtf8Bytes(response, ProtocolJson.Options), ct)
            .ConfigureAwait(false);
    }

    /// <summary>Tells the client why it is being disconnected, so its UI can say so.</summary>
    public async Task CloseAsync(string reason)
    {
        try
        {
            // CloseOutputAsync sends the close frame without waiting for the client's reply,
            // within two seconds. Errors from a broken or disposed socket are ignored, and
            // cancelling _cts afterwards ends the receive loop.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, timeout.Token)
                    .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }

        // This catch covers a call made after DisposeAsync has already disposed _cts.
        try { await _cts.CancelAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Called from worker threads, so this returns at once and lets a background task
    /// do the actual send.</summary>
    void IDeviceClient.SendEvent(string name, JsonNode data) => _ = SendDeviceEventAsync(name, data);

    /// <summary>
    /// Nothing awaits this task, so cancellation or disposal after the session ends is caught and
    /// dropped here.
    /// </summary>
    private async Task SendDeviceEventAsync(string name, JsonNode data)
    {
        try { await SendEventAsync(name, data).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
    }

    public Task SendEventAsync(string name, JsonNode data) =>
        SendAsync(JsonSerializer.SerializeToUtf8Bytes(new EventEnvelope { Event = name, Data = data }, ProtocolJson.Options), _cts.Token);

    private async Task SendAsync(byte[] bytes, CancellationToken ct)
    {
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A socket that closed while waiting for the gate is skipped, and send failures are
            // swallowed, so callers never see them.
            if (_socket.State == WebSocketState.Open)
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (WebSocketException) { }
        finally
        {
            _sendGate.Release();
        }
    }

    // Printer and job monitoring, by polling: each poll asks the backend for the current printer
    // status and job list and reports only what changed since the previous poll.
    public void StartListening(IReadOnlyList<string> printers)
    {
        _watched = printers;
        // Because of ??=, a second call only swaps the printer list and the timer keeps its
        // schedule. Due time 0 runs the first poll at once, then every 1500 ms.
        _listener ??= new Timer(_ => Poll(), null, 0, 1500);
    }

    public void StopListening()
    {
        // The cached state dictionaries are kept, so after a restart only changes since the last
        // seen state are reported.
        _listener?.Dispose();
        _listener = null;
        _watched = [];
    }

    private void Poll()
    {
        // One poll at a time: a slow spooler must not build a backlog of concurrent polls.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            foreach (var name in _watched)
            {
                PrinterStatusInfo status;
                IReadOnlyList<JobStatusInfo> jobs;
                try
                {
                    status = _backend.GetStatus(name);
                    jobs = _backend.GetJobs(name);
                }
                catch (Exception ex)
                {
                    // A failed query skips that printer for this tick only; its cached jobs are
                    // untouched, so none are reported as removed.
                    _log.LogDebug("Status poll for {Printer} failed: {Message}", name, ex.Message);
                    continue;
                }

                // The signature joins Online, the flags in order and JobsQueued with "|".
                // Reordered flags count as a change, and a printer's first poll always reports.
                var sig = $"{status.Online}|{string.Join(",", status.Flags)}|{status.JobsQueued}";
                if (!_lastPrinterState.TryGetValue(name, out var prior) || prior != sig)
                {
                    _lastPrinterState[name] = sig;
                    // Events are not awaited; SendAsync serialises them, so the timer thread does
                    // not wait on the socket.
                    _ = SendEventAsync("printer.status",
                        JsonSerializer.SerializeToNode(status, ProtocolJson.Options)!);
                }

                var seen = new HashSet<int>();
                foreach (var job in jobs)
                {
                    seen.Add(job.JobId);
                    // PagesPrinted is part of the signature, so each page of progress produces
                    // another job.status event.
                    var jobSig = $"{string.Join(",", job.Flags)}|{job.PagesPrinted}";
                    var key = (name, job.JobId);
                    if (!_lastJobState.TryGetValue(key, out var jobPrior) || jobPrior != jobSig)
                    {
                        _lastJobState[key] = jobSig;
                        _ = SendEventAsync("job.status",
                            JsonSerializer.SerializeToNode(job, ProtocolJson.Options)!);
                    }
                }

                // Jobs that have left the queue are reported once as gone, then forgotten.
                foreach (var gone in _lastJobState.Keys.Where(k => k.Printer == name && !seen.Contains(k.Job)).ToList())
                {
                    _lastJobState.Remove(gone);
                    _ = SendEventAsync("job.status", new JsonObject
                    {
                        ["jobId"] = gone.Job,
                        ["printer"] = name,
                        ["flags"] = new JsonArray("removed"),
                        ["done"] = true,
                    });
                }
            }
        }
        finally
        {
            // The flag is reset in finally so an exception escaping the loop cannot leave every
            // later poll skipped.
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The timer stops first so no new poll starts. Cancelling then releases sends blocked on
        // the gate before the semaphores are disposed.
        StopListening();
        await _cts.CancelAsync().ConfigureAwait(false);
        _cts.Dispose();
        _sendGate.Dispose();
        _inFlight.Dispose();
    }
}
