namespace RalmeRex.Core.Printing;

/// <summary>
/// Raw TCP transport to a network printer.
/// </summary>
public interface IRawNetworkTransport
{
    /// <summary>
    /// The returned long is the count of bytes sent; the timeout is separate from ct.
    /// </summary>
    Task<long> SendAsync(string host, int port, byte[] data, TimeSpan timeout, CancellationToken ct);
}
