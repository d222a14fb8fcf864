using System.Net.Sockets;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Windows;

/// <summary>Plain TCP raw submit, no auth.</summary>
public sealed class RawTcpTransport : IRawNetworkTransport
{
    public async Task<long> SendAsync(string host, int port, byte[] data, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers connect, write, flush and drain together, not each step separately.
        cts.CancelAfter(timeout);
        using var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            await stream.WriteAsync(data, cts.Token).ConfigureAwait(false);
            await stream.FlushAsync(cts.Token).ConfigureAwait(false);
            // Half-closing the send side signals end of job while still letting the printer's
            // reply and close be read.
            client.Client.Shutdown(SocketShutdown.Send);
            // Drain the printer's accept/close so it doesn't see a TCP RST mid-shutdown.
            var scratch = new byte[256];
            using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            // The drain is capped at two seconds, still inside the overall timeout.
            drainCts.CancelAfter(TimeSpan.FromSeconds(2));
            try { while (await stream.ReadAsync(scratch, drainCts.Token).ConfigureAwait(false) > 0) { } }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* drain is best-effort */ }
            catch (IOException) { /* a printer may reset the connection once it has the job */ }
            // The full length is returned once the write finishes, whether or not the drain
            // completed.
            return data.Length;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ProtocolException("timeout", $"Timed out talking to {host}:{port}.", null); }
        // A connection that breaks mid-write surfaces from the stream as an IOException.
        catch (Exception e) when (e is SocketException or IOException)
        { throw new ProtocolException(ErrorCodes.PrintFailed, $"Could not reach {host}:{port}: {e.Message}", e); }
    }
}
