namespace RalmeRex.Host.Server;

/// <summary>
/// Keeps the agent's listener consistent with the Windows console session.
///
/// Binding is retried on a timer and after the console session reconnects. On a console disconnect
/// the listener is stopped on purpose, and it stays down until the console session is connected again.
/// </summary>
public sealed class ListenerSupervisor : IDisposable
{
    private readonly AgentServer server;
    private readonly ILogger<ListenerSupervisor> log;
    /// <summary>
    /// Serializes binding and stopping so a retry cannot start the listener while a disconnect is
    /// stopping it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _retry;
    /// <summary>
    /// Volatile because timer callbacks and Task.Run bodies read it on other threads without taking
    /// the gate.
    /// </summary>
    private volatile bool _suspended;

    public ListenerSupervisor(AgentServer server, ILogger<ListenerSupervisor> log)
    {
        this.server = server;
        this.log = log;
    }

    /// <summary>Raised when the listener comes up or goes down.</summary>
    public event Action? StateChanged;

    public string Describe()
    {
        // Only reports the pause once the stop has finished; while it is still pending the
        // listener is shown as listening.
        if (_suspended && !server.IsListening) return "paused while another Windows user is active";
        return server.IsListening ? "listening" : server.StandbyReason ?? "starting";
    }

    public async Task StartAsync()
    {
        await TryBindAsync().ConfigureAwait(false);
        _retry = new Timer(_ => _ = TryBindAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Console session lost. Stop the listener until the session is connected again.
    /// </summary>
    public void OnConsoleDisconnected()
    {
        // Set before the stop is queued, so any TryBindAsync that starts after this returns at
        // once instead of rebinding.
        _suspended = true;
        _ = Task.Run(async () =>
        {
            // Waits rather than skipping like TryBindAsync does, so a disconnect always stops the
            // listener even when a bind attempt holds the gate.
            await _gate.WaitAsync().ConfigureAwait(false);
            try { await server.StopAsync("this Windows session is no longer the active one").ConfigureAwait(false); }
            finally { _gate.Release(); }
            StateChanged?.Invoke();
        });
    }

    public void OnConsoleConnected()
    {
        _suspended = false;
        _ = Task.Run(async () =>
        {
            // Give binding a few attempts, then leave it to the timer.
            for (var attempt = 0; attempt < 10 && !server.IsListening && !_suspended; attempt++)
            {
                await TryBindAsync().ConfigureAwait(false);
                if (!server.IsListening) await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
        });
    }

    private async Task TryBindAsync()
    {
        if (_suspended || server.IsListening) return;
        // Zero timeout: if a bind or stop is already running, this attempt is skipped rather than
        // queued.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // Checked again under the gate: a disconnect may have suspended and stopped meanwhile.
            if (!_suspended && !await server.TryStartAsync().ConfigureAwait(false))
                log.LogInformation("Standby: {Reason}", server.StandbyReason);
        }
        catch (Exception ex) { log.LogError(ex, "Could not start listening"); }
        finally { _gate.Release(); }
        // Raised after every attempt that got the gate, whether or not it bound.
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        _retry?.Dispose();
        _gate.Dispose();
    }
}
