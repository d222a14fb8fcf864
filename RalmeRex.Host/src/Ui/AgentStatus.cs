/*
 * Adapts the agent server and listener supervisor to the window's status interface. Reads pass
 * straight through to them. Four sources (session list, listening state, supervisor state and
 * dispatcher session updates) all feed one Changed event.
 */
using RalmeRex.Host.Server;
using RalmeRex.Host.Ui.Lab;

namespace RalmeRex.Host.Ui;

/// <summary>Status lines for the window, with change notification so it can repaint.</summary>
internal sealed class AgentStatus : IAgentStatus
{
    readonly AgentServer _server;
    readonly ListenerSupervisor _supervisor;

    public bool IsListening => _server.IsListening;
    public int? InsecurePort => _server.InsecurePort;
    public int? SecurePort => _server.SecurePort;
    public string Describe() => _supervisor.Describe();

    public IReadOnlyCollection<ClientSession> Sessions => _server.Sessions;

    public event Action? Changed;

    public Task DisconnectAsync(string sessionId) => _server.DisconnectAsync(sessionId);

    public AgentStatus(AgentServer server, ListenerSupervisor supervisor, Dispatcher dispatcher)
    {
        _server = server;
        _supervisor = supervisor;
        // Event arguments are dropped, so listeners only learn that something changed and must
        // re-read the properties to see what.
        server.SessionsChanged += () => Changed?.Invoke();
        server.ListeningChanged += () => Changed?.Invoke();
        supervisor.StateChanged += () => Changed?.Invoke();
        dispatcher.SessionUpdated += _ => Changed?.Invoke();
    }
}
