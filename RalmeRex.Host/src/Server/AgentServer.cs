using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;
using RalmeRex.Host.Security;

namespace RalmeRex.Host.Server;

/// <summary>
/// The agent's own WebSocket server: one Kestrel app with an http:// (ws://) endpoint on a local
/// port and, when a TLS certificate exists, an https:// (wss://) endpoint on another local
/// port. Both listen on localhost only.
/// </summary>
public sealed class AgentServer
{
    private readonly Dispatcher _dispatcher;
    private readonly IPrintBackend _backend;
    private readonly PolicyHolder _policy;
    private readonly LocalTlsManager _tls;
    private readonly ILoggerProvider _logProvider;
    private readonly ILogger<AgentServer> _log;

    private WebApplication? _app;
    private readonly ConcurrentDictionary<string, ClientSession> _sessions = new();

    public AgentServer(
        Dispatcher dispatcher,
        IPrintBackend backend,
        PolicyHolder policy,
        LocalTlsManager tls,
        ILoggerProvider logProvider,
        ILogger<AgentServer> log)
    {
        _dispatcher = dispatcher;
        _backend = backend;
        _policy = policy;
        _tls = tls;
        _logProvider = logProvider;
        _log = log;
    }

    /// <summary>The wss:// port actually bound, or null when there is no certificate / it is taken.</summary>
    public int? SecurePort { get; private set; }

    /// <summary>The ws:// port actually bound, or null when held by another program.</summary>
    public int? InsecurePort { get; private set; }

    /// <summary>True when <see cref="TryStartAsync"/> succeeded and the agent is serving.</summary>
    public bool IsListening => _app is not null;

    /// <summary>Set when the agent could not start: explains why, for the UI.</summary>
    public string? StandbyReason { get; private set; }

    /// <summary>
    /// Returns a snapshot copy so callers can enumerate while sessions open and close.
    /// </summary>
    public IReadOnlyCollection<ClientSession> Sessions => _sessions.Values.ToList();

    public event Action? SessionsChanged;
    public event Action? ListeningChanged;

    /// <summary>
    /// Picks free local ports for ws:// and wss:// and starts Kestrel on them. Returns false — and
    /// sets <see cref="StandbyReason"/> — when another <i>RalmeRex</i> on this PC already
    /// serves a ws:// port, or when every port is taken by other programs.
    /// </summary>
    public async Task<bool> TryStartAsync()
    {
        if (IsListening) return true;

        var (insecure, takenByOther) = await ChooseInsecurePortAsync().ConfigureAwait(false);
        if (takenByOther)
        {
            StandbyReason = "Another Windows session on this PC is running RalmeRex.";
            ListeningChanged?.Invoke();
            return false;
        }

        int? secure = _tls.ServerCertificate is not null && _policy.Policy.EnableWss
            ? FirstFree(ProtocolInfo.SecurePorts)
            : null;

        // Either endpoint alone is enough to serve; only when both are unavailable does the agent
        // stand by.
        if (insecure is null && secure is null)
        {
            StandbyReason = "All RalmeRex ports are in use by other programs.";
            ListeningChanged?.Invoke();
            return false;
        }

        InsecurePort = insecure;
        SecurePort = secure;
        await StartKestrelAsync().ConfigureAwait(false);

        StandbyReason = null;
        ListeningChanged?.Invoke();
        return true;
    }

    private static async Task<(int? port, bool takenByOther)> ChooseInsecurePortAsync()
    {
        foreach (int port in ProtocolInfo.InsecurePorts)
        {
            int? free = FirstFree([port]);
            if (free is not null) return (free, false);

            // The port is busy, so read its banner: only a copy of this agent makes us stand by; a
            // foreign program just moves the search to the next port.
            if (await IsDivergenceAsync(port).ConfigureAwait(false))
                return (null, true);           // another copy of us — stand by
                                               // otherwise it is some other program: try the next
        }
        return (null, false);
    }

    /// <summary>Probes a port's HTTP banner for another RalmeRex agent.</summary>
    private static async Task<bool> IsDivergenceAsync(int port)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            string banner = await http.GetStringAsync($"http://127.0.0.1:{port}/").ConfigureAwait(false);
            // The match is on the quoted name exactly as HandleAsync writes it in its JSON banner,
            // so the two strings must change together.
            return banner.Contains("\"RalmeRex\"", StringComparison.Ordinal);
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }           // timeout: the socket was taken, but not by us
    }

    private async Task StartKestrelAsync()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(_logProvider);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // Request bodies may be up to 128 MiB (134,217,728 bytes).
            k.Limits.MaxRequestBodySize = 128 * 1024 * 1024;

            if (InsecurePort is { } insecure)
                k.ListenLocalhost(insecure, o => o.Protocols = HttpProtocols.Http1);

            if (SecurePort is { } secure)
                k.ListenLocalhost(secure, o =>
                {
                    o.Protocols = HttpProtocols.Http1;
                    o.UseHttps(_tls.ServerCertificate!);
                });
        });

        var app = builder.Build();
        // A ping every 20 seconds keeps idle sockets alive and surfaces dead peers.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        // DNS-rebinding defence: a page that has resolved some domain to 127.0.0.1 still sends the
        // domain as Host. Real clients always send loopback, so this changes nothing for them.
        app.Use(async (ctx, next) =>
        {
            string host = ctx.Request.Host.Host;
            // Host.Host keeps the brackets of an IPv6 literal, so "[::1]" is the form a client on
            // ::1 produces; any other name gets 421 before reaching a WebSocket.
            bool loopbackHost = host is "localhost" or "127.0.0.1" or "[::1]" or "::1";
            if (!loopbackHost) { ctx.Response.StatusCode = StatusCodes.Status421MisdirectedRequest; return; }
            await next(ctx);
        });

        app.Map("/", HandleAsync);
        try { await app.StartAsync().ConfigureAwait(false); }
        catch
        {
            // Nothing is listening: the ports are cleared and the built application released.
            InsecurePort = SecurePort = null;
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        _app = app;
        _log.LogInformation(
            "{Product} {Version} listening on ws://localhost:{Ws} and wss://localhost:{Wss}",
            "RalmeRex", ProtocolInfo.AgentVersion, InsecurePort?.ToString() ?? "-", SecurePort?.ToString() ?? "-");
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(new JsonObject
            {
                ["name"] = "RalmeRex",
                ["version"] = ProtocolInfo.AgentVersion,
                ["protocol"] = ProtocolInfo.ProtocolVersion,
                ["secure"] = ctx.Request.IsHttps
            }.ToJsonString()).ConfigureAwait(false);
            return;
        }

        // A missing Origin header gives an empty string, which fails to parse and leaves origin
        // null; such a request is never checked against BlockedOrigins.
        string? text = ctx.Request.Headers.Origin.ToString();
        Uri? origin = OriginMatcher.TryParseOrigin(text, out Uri? parsed) ? parsed : null;

        // A blocked entry matches either as a pattern or as the exact normalized origin, compared
        // without regard to case.
        if (origin is not null && _policy.Policy.BlockedOrigins.Count > 0 &&
            _policy.Policy.BlockedOrigins.Any(b => OriginMatcher.MatchesOriginPattern(b, origin) ||
                                                   b.Equals(OriginMatcher.Normalize(origin), StringComparison.OrdinalIgnoreCase)))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        using WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var session = new ClientSession(socket, origin, ctx.Request.IsHttps, _dispatcher, _backend,
            TimeSpan.FromSeconds(Math.Max(30, _policy.Policy.ClockSkewSeconds)) * 2, _log);

        // Register before running so the Lab Console can list and disconnect the session while
        // RunAsync is in progress.
        _sessions[session.Id] = session;
        SessionsChanged?.Invoke();
        _log.LogInformation("Session {Id} opened from {Origin} ({Scheme})",
            session.Id, session.Security.OriginText, ctx.Request.IsHttps ? "wss" : "ws");

        try
        {
            await session.RunAsync(ctx.RequestAborted).ConfigureAwait(false);
        }
        finally
        {
            _sessions.TryRemove(session.Id, out _);
            await session.DisposeAsync().ConfigureAwait(false);
            SessionsChanged?.Invoke();
            _log.LogInformation("Session {Id} closed", session.Id);
        }
    }

    /// <summary>Closes one connection by id, at the Lab Console's request.</summary>
    public async Task DisconnectAsync(string sessionId)
    {
        // An id that already closed or never existed is ignored, so a stale request from the UI is
        // harmless.
        if (!_sessions.TryGetValue(sessionId, out ClientSession? session)) return;
        _log.LogInformation("Session {Id} from {Origin} disconnected from the Lab Console",
            session.Id, session.Security.OriginText);
        await session.CloseAsync("Disconnected on this computer").ConfigureAwait(false);
    }

    /// <summary>
    /// The first port in the list that nothing on this PC is already listening on.
    /// </summary>
    private static int? FirstFree(IEnumerable<int> ports)
    {
        foreach (int port in ports)
        {
            try
            {
                // Binding and releasing at once is only a probe: another program can take the port
                // before Kestrel binds it, and StartKestrelAsync would then throw.
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException) { }   // taken by another program — try the next port
        }
        return null;
    }

    public async Task StopAsync(string? reason = null)
    {
        if (_app is null) return;
        // Clearing _app first makes IsListening false at once, and a second StopAsync call returns
        // without stopping twice.
        WebApplication app = _app;
        _app = null;

        // Shutdown waits at most three seconds for open requests and sessions before Kestrel stops
        // them.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await app.StopAsync(timeout.Token).ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
        // The ports are cleared only after Kestrel is disposed, so a restart probes them afresh.
        SecurePort = InsecurePort = null;
        StandbyReason = reason;
        ListeningChanged?.Invoke();
        _log.LogInformation("Stopped listening{Reason}", reason is null ? "" : ": " + reason);
    }
}
