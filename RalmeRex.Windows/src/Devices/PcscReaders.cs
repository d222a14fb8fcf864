/*
 * Lists and watches smart-card readers through WinSCard and turns card arrivals and departures
 * into observer events. WatchAsync establishes a context, runs WatchContext on a worker thread
 * until it returns, releases the context and starts again. WatchContext returns when a status call
 * fails or the set of readers changes, so added or removed readers are picked up on the next pass.
 * ReadUid runs once per arrival and opens and closes its own card connection.
 */
using RalmeRex.Core.Devices;
using RalmeRex.Windows.Native;

namespace RalmeRex.Windows.Devices;

/// <summary>PC/SC readers via WinSCard.</summary>
public static class PcscReaders
{
    /// <summary>GET DATA for the UID.</summary>
    private static readonly byte[] GetUidApdu = [0xFF, 0xCA, 0x00, 0x00, 0x00];

    public static IReadOnlyList<NfcReaderInfo> List()
    {
        // A context that cannot be established yields an empty list rather than an error.
        if (WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, nint.Zero, nint.Zero, out var context) != WinSCard.SCARD_S_SUCCESS)
            return Array.Empty<NfcReaderInfo>();
        try
        {
            return WinSCard.ListReaders(context).Select(r => new NfcReaderInfo(r, "pcsc")).ToList();
        }
        finally
        {
            WinSCard.SCardReleaseContext(context);
        }
    }

    public static async Task WatchAsync(INfcObserver observer, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var rc = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, nint.Zero, nint.Zero, out var context);
            if (rc != WinSCard.SCARD_S_SUCCESS) { await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); continue; }

            try
            {
                // SCardCancel makes a blocking SCardGetStatusChange return once cancellation is
                // requested. The registration is disposed at the end of the try block, before the
                // context is released in finally.
                using var cancel = ct.Register(() => WinSCard.SCardCancel(context));
                await Task.Run(() => WatchContext(context, observer, ct), ct).ConfigureAwait(false);
            }
            finally
            {
                WinSCard.SCardReleaseContext(context);
            }

            if (!ct.IsCancellationRequested) await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
    }

    private static void WatchContext(nint context, INfcObserver observer, CancellationToken ct)
    {
        var readers = WinSCard.ListReaders(context);
        // UNAWARE makes the first status call report each reader's state at once, so a card
        // already lying on a reader counts as an arrival. The extra PnP entry carries the reader
        // count in its upper 16 bits and signals when that count changes.
        var states = readers.Select(r => new WinSCard.SCARD_READERSTATE { szReader = r, dwCurrentState = WinSCard.SCARD_STATE_UNAWARE, rgbAtr = new byte[36] })
            .Append(new WinSCard.SCARD_READERSTATE { szReader = WinSCard.PnpNotification, dwCurrentState = readers.Count << 16, rgbAtr = new byte[36] })
            .ToArray();
        var present = new bool[readers.Count];

        while (!ct.IsCancellationRequested)
        {
            // The 1000 ms timeout lets the loop check the token even when nothing changes.
            var rc = WinSCard.SCardGetStatusChange(context, 1000, states, states.Length);
            if (rc == WinSCard.SCARD_E_TIMEOUT) continue;
            if (rc != WinSCard.SCARD_S_SUCCESS) return; // context gone; establish again

            for (var i = 0; i < readers.Count; i++)
            {
                var current = states[i].dwEventState;
                if ((current & WinSCard.SCARD_STATE_CHANGED) == 0) continue;

                // A mute card, which is present but not answering, is treated as absent.
                var nowPresent = (current & WinSCard.SCARD_STATE_PRESENT) != 0 && (current & WinSCard.SCARD_STATE_MUTE) == 0;
                if (nowPresent && !present[i])
                {
                    var uid = ReadUid(context, readers[i], out var problem);
                    if (uid is not null) observer.CardPresented(readers[i], uid);
                    else if (problem is not null) observer.ReaderProblem(readers[i], problem);
                }
                else if (!nowPresent && present[i])
                {
                    observer.CardRemoved(readers[i]);
                }
                // Updated even when ReadUid failed, so an unreadable card is not retried until it
                // is lifted and presented again.
                present[i] = nowPresent;

                // The seen state, minus the changed flag, is fed back so the next call waits for a
                // further change instead of returning at once.
                states[i].dwCurrentState = current & ~WinSCard.SCARD_STATE_CHANGED;
            }

            // The PnP pseudo-reader signals a change when readers come or go; return so the reader list is taken again.
            if ((states[^1].dwEventState & WinSCard.SCARD_STATE_CHANGED) != 0) return;
        }
    }

    /// <summary>Connects shared and reads the UID off the card; on failure returns null and describes the problem.</summary>
    private static string? ReadUid(nint context, string reader, out string? problem)
    {
        problem = null;
        var rc = WinSCard.SCardConnect(context, reader, WinSCard.SCARD_SHARE_SHARED, WinSCard.SCARD_PROTOCOL_T0 | WinSCard.SCARD_PROTOCOL_T1, out var card, out var protocol);
        if (rc != WinSCard.SCARD_S_SUCCESS)
        {
            problem = $"Could not read the card (0x{rc:x8}).";
            return null;
        }
        try
        {
            var request = new WinSCard.SCARD_IO_REQUEST { dwProtocol = protocol, cbPciLength = 8 };
            var response = new byte[64];
            var length = response.Length;
            rc = WinSCard.SCardTransmit(card, ref request, GetUidApdu, GetUidApdu.Length, nint.Zero, response, ref length);
            // The reply must hold at least 4 UID bytes plus the 90 00 status word. For example, a
            // 7-byte UID arrives as 9 bytes and becomes 14 lowercase hex characters.
            if (rc != WinSCard.SCARD_S_SUCCESS || length < 6 || response[length - 2] != 0x90 || response[length - 1] != 0x00)
            {
                problem = "This card doesn't report a UID (not an ISO 14443 badge?).";
                return null;
            }
            return Convert.ToHexStringLower(response, 0, length - 2);
        }
        finally
        {
            // Disconnects without acting on the card, on every path once the connect succeeded.
            WinSCard.SCardDisconnect(card, WinSCard.SCARD_LEAVE_CARD);
        }
    }
}
