/*
 * Finds ACR122U readers that are bound to WinUSB through SetupAPI and turns taps on the first one
 * into observer events. WatchAsync loops until cancelled. Each pass looks up a device path, opens
 * a Session and runs Poll on a worker thread until a Win32 error occurs, then disposes the session
 * and starts again, so an unplug and replug is handled by reopening. Poll keeps all card state
 * (current UID and miss count). The Session holds the WinUSB handle, a shared 256-byte reply
 * buffer and the CCID sequence number, so it is driven from one thread at a time.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RalmeRex.Core.Devices;
using RalmeRex.Windows.Native;
using Microsoft.Win32.SafeHandles;

namespace RalmeRex.Windows.Devices;

/// <summary>
/// The ACR122U claimed over USB with WinUSB, bypassing the vendor's CCID driver.
/// </summary>
public static class Acr122UsbReader
{
    public const string ReaderName = "ACR122U (USB)";

    private const string VendorId = "072f";
    private const string ProductId = "2200";

    /// <summary>
    /// Pause between poll rounds. Together with the three-miss rule in Poll, this means a removal
    /// is reported after at least about 600 ms of empty rounds plus transfer time.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>Device paths of ACR122Us currently bound by WinUSB.</summary>
    public static List<string> FindPaths()
    {
        var paths = new List<string>();
        foreach (var device in SetupApi.UsbDevices())
        {
            // Both the parsed instance id and the bound service must match. A reader still on
            // another driver is skipped and never appears here, even when it is plugged in.
            if (UsbIds.Parse(device.InstanceId) is not (VendorId, ProductId) || !string.Equals(device.Service, "WinUSB", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var guid in device.InterfaceGuids)
            {
                // Paths for each GUID are kept only if they carry the same vid/pid text.
                paths.AddRange(SetupApi.InterfacePaths(guid).Where(p => p.Contains("vid_072f&pid_2200", StringComparison.OrdinalIgnoreCase)));
            }
        }
        // Several devices or GUIDs can yield the same path, so duplicates are dropped
        // case-insensitively.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reports one entry whether one or several readers are bound, which matches WatchAsync using
    /// only the first path.
    /// </summary>
    public static IReadOnlyList<NfcReaderInfo> List() => FindPaths().Count > 0
        ? [new NfcReaderInfo(ReaderName, "usb")]
        : Array.Empty<NfcReaderInfo>();

    public static async Task WatchAsync(INfcObserver observer, CancellationToken ct)
    {
        // Remembers the last reported open failure so the same message goes out once per streak
        // instead of every five seconds. A successful open resets it.
        string? lastProblem = null;
        while (!ct.IsCancellationRequested)
        {
            var path = FindPaths().FirstOrDefault();
            if (path is null)
            {
                // Cancellation during any of these delays throws OperationCanceledException out of
                // WatchAsync, which ends the loop while it is waiting.
                await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                continue;
            }

            Session? session;
            try
            {
                session = Session.Open(path);
                lastProblem = null;
            }
            catch (Win32Exception ex)
            {
                // Native error code 5 is reported as the reader being held by another program. Any
                // other code carries the system message.
                var problem = ex.NativeErrorCode == 5
                    ? "The reader is in use by another program (QZ Tray?)."
                    : "The reader could not be opened: " + ex.Message;
                if (problem != lastProblem) observer.ReaderProblem(ReaderName, problem);
                lastProblem = problem;
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                continue;
            }

            using (session)
            {
                // Poll blocks on synchronous USB transfers, so it runs on the thread pool. A
                // Win32Exception from a transfer ends Poll, and the session is disposed before
                // reconnecting.
                try { await Task.Run(() => Poll(session, observer, ct), ct).ConfigureAwait(false); }
                catch (Win32Exception) { /* the reader went away; reconnect */ }
            }
            if (!ct.IsCancellationRequested) await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        }
    }

    private static void Poll(Session session, INfcObserver observer, CancellationToken ct)
    {
        session.Initialize();
        string? current = null;
        var missed = 0;
        var sevenByteUid = false;
        while (!ct.IsCancellationRequested)
        {
            // Tries the PN532 passive-target command first and falls back to the GET UID command
            // only when that yields no UID.
            var uid = Ccid.ParseUid(session.Exchange(Ccid.Pn532InListPassive));
            if (uid is null)
            {
                uid = Ccid.ParseUid(session.Exchange(Ccid.GetUid(sevenByteUid ? 7 : 4)));
                // On successive empty rounds the fallback alternates the requested UID length,
                // starting with 4, then 7, then 4 again.
                sevenByteUid = !sevenByteUid;
            }

            if (uid is not null)
            {
                missed = 0;
                // The same UID on consecutive rounds raises nothing. A different UID replaces the
                // current one without a CardRemoved in between.
                if (uid != current)
                {
                    current = uid;
                    session.TryExchange(Ccid.LedSuccessPulse);
                    observer.CardPresented(ReaderName, uid);
                }
            }
            else if (current is not null && ++missed >= 3)
            {
                // Three consecutive empty rounds are needed. After a card leaves, missed goes 1,
                // 2, 3 and only then is CardRemoved sent, so a single dropped read does not
                // flicker the card.
                current = null;
                observer.CardRemoved(ReaderName);
            }
            // Waits on the token's handle so that cancellation cuts the pause short.
            ct.WaitHandle.WaitOne(PollInterval);
        }
    }

    /// <summary>An open, initialized reader: the interface handle plus its CCID bulk pipes (0x82 in, 0x02 out).</summary>
    private sealed class Session : IDisposable
    {
        private readonly SafeFileHandle _file;
        private readonly nint _usb;
        /// <summary>
        /// Reused by every Read, so a span returned from Exchange stays valid only until the next
        /// transfer.
        /// </summary>
        private readonly byte[] _buffer = new byte[256];
        /// <summary>
        /// CCID sequence byte, advanced once per XfrBlock. In the default unchecked context it
        /// wraps from 255 to 0.
        /// </summary>
        private byte _sequence;

        private Session(SafeFileHandle file, nint usb)
        {
            _file = file;
            _usb = usb;
        }

        public static Session Open(string path)
        {
            var file = Kernel32.Open(path, 0xC0000000u, true);
            if (file.IsInvalid)
            {
                // The error is captured before Dispose so that closing the handle cannot replace
                // the last-error value.
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                file.Dispose();
                throw error;
            }
            if (!WinUsb.WinUsb_Initialize(file, out var usb))
            {
                var error = new Win32Exception(Marshal.GetLastWin32Error());
                file.Dispose();
                throw error;
            }

            var timeout = 400;
            // Both pipes time out after 400 ms. Read turns a timeout into an empty reply instead
            // of blocking Poll indefinitely.
            WinUsb.WinUsb_SetPipePolicy(usb, 0x82, WinUsb.PIPE_TRANSFER_TIMEOUT, sizeof(int), ref timeout);
            WinUsb.WinUsb_SetPipePolicy(usb, 0x02, WinUsb.PIPE_TRANSFER_TIMEOUT, sizeof(int), ref timeout);
            // Discards anything already queued on the in pipe before the first command is sent.
            WinUsb.WinUsb_FlushPipe(usb, 0x82);

            return new Session(file, usb);
        }

        public void Initialize()
        {
            // Power-on is sent as a raw frame rather than through XfrBlock. Like the other setup
            // steps, its failures are swallowed so polling still starts.
            TrySendRaw(Ccid.IccPowerOn);
            TryExchange(Ccid.PiccOperatingParams);
            TryExchange(Ccid.Pn532GetFirmware);
        }

        public ReadOnlySpan<byte> Exchange(byte[] apdu)
        {
            // The sequence number advances before Write runs, so it moves on even when the write
            // throws.
            Write(Ccid.XfrBlock(_sequence++, apdu));
            return Read();
        }

        public void TryExchange(byte[] apdu)
        {
            try { Exchange(apdu); } catch (Win32Exception) { }
        }

        private void TrySendRaw(byte[] frame)
        {
            try { Write(frame); Read(); } catch (Win32Exception) { }
        }

        private void Write(byte[] frame)
        {
            if (!WinUsb.WinUsb_WritePipe(_usb, 0x02, frame, frame.Length, out _, nint.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>Returns an empty span when the read timed out; throws otherwise.</summary>
        private ReadOnlySpan<byte> Read()
        {
            if (WinUsb.WinUsb_ReadPipe(_usb, 0x82, _buffer, _buffer.Length, out var transferred, nint.Zero)) return _buffer.AsSpan(0, transferred);

            var error = Marshal.GetLastWin32Error();
            if (error == Win32Error.ERROR_SEM_TIMEOUT) return [];
            throw new Win32Exception(error);
        }

        public void Dispose()
        {
            WinUsb.WinUsb_Free(_usb);
            _file.Dispose();
        }
    }
}
