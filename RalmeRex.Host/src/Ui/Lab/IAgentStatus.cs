/*
 * Exposes listening state, optional ports, client sessions and a change event, and disconnects one
 * session by id.
 */
using RalmeRex.Host.Server;

namespace RalmeRex.Host.Ui.Lab;

internal interface IAgentStatus
{
    bool IsListening { get; }

    int? InsecurePort { get; }

    int? SecurePort { get; }

    string Describe();

    IReadOnlyCollection<ClientSession> Sessions { get; }

    event Action Changed;

    Task DisconnectAsync(string sessionId);
}
