using System.Runtime.InteropServices;

namespace RalmeRex.Windows.Native;

/// <summary>
/// winscard.dll: la parte PC/SC, transporte de APDU sobre el lector y estado de
/// lector/tarjeta. No es de impresión, pero se habla con Win32 directo igual que el resto.
/// </summary>
internal static class WinSCard
{
    /// <summary>SCARD_SCOPE_USER.</summary>
    public const int SCARD_SCOPE_USER = 0;

    /// <summary>SCARD_SHARE_SHARED.</summary>
    public const int SCARD_SHARE_SHARED = 2;

    /// <summary>SCARD_PROTOCOL_T0|T1.</summary>
    public const int SCARD_PROTOCOL_T0 = 0x0001;
    /// <summary>
    /// OR these two protocols together to let the card settle on whichever it supports.
    /// </summary>
    public const int SCARD_PROTOCOL_T1 = 0x0002;

    /// <summary>SCARD_LEAVE_CARD: suelta la conexión sin tocar la tarjeta.</summary>
    public const int SCARD_LEAVE_CARD = 0;

    /// <summary>SCARD_STATE_*.</summary>
    public const int SCARD_STATE_UNAWARE = 0x0000_0000;
    public const int SCARD_STATE_CHANGED = 0x0000_0002;
    public const int SCARD_STATE_UNAVAILABLE = 0x0000_0008;
    public const int SCARD_STATE_EMPTY = 0x0000_0010;
    public const int SCARD_STATE_PRESENT = 0x0000_0020;
    public const int SCARD_STATE_MUTE = 0x0000_0200;

    public const int SCARD_S_SUCCESS = 0x0000_0000;
    /// <summary>
    /// SCardGetStatusChange returns this code after SCardCancel is called on the same context.
    /// </summary>
    public const int SCARD_E_CANCELLED = unchecked((int)0x8010_0002);
    /// <summary>WinSCard devuelve (hresult) 0x8010000A: el tiempo agotado sin evento no es un
    /// error propiamente.</summary>
    public const int SCARD_E_TIMEOUT = unchecked((int)0x8010_000A);
    /// <summary>
    /// These service and reader codes mean the smart-card service is missing, stopped, or has no
    /// readers. They differ from a failure on one particular card.
    /// </summary>
    public const int SCARD_E_NO_SERVICE = unchecked((int)0x8010_001D);
    public const int SCARD_E_SERVICE_STOPPED = unchecked((int)0x8010_001E);
    public const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010_002E);

    [StructLayout(LayoutKind.Sequential)]
    public struct SCARD_IO_REQUEST
    {
        public int dwProtocol;
        public int cbPciLength;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SCARD_READERSTATE
    {
        /// <summary>
        /// The reader name is marshalled as a Unicode string pointer. It must name the reader
        /// exactly as the list returned it.
        /// </summary>
        public string szReader;
        public IntPtr pvUserData;
        public int dwCurrentState;
        public int dwEventState;
        public int cbAtr;
        /// <summary>
        /// The native ATR array has a fixed 36-byte size, and SizeConst keeps the managed layout
        /// the same.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[]? rgbAtr;
    }

    /// <summary>Lector especial con el que SCardGetStatusChange avisa de que se ha conectado
    /// o desconectado algún lector.</summary>
    public const string PnpNotification = @"\\?PnP?\Notification";

    /// <summary>
    /// Every context established here must later go through SCardReleaseContext.
    /// </summary>
    [DllImport("winscard.dll")]
    public static extern int SCardEstablishContext(int scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

    [DllImport("winscard.dll")]
    public static extern int SCardReleaseContext(IntPtr context);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardListReaders(IntPtr context, string? groups, char[]? readers, ref int length);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardGetStatusChange(
        IntPtr context, int timeout, [In, Out] SCARD_READERSTATE[] states, int count);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardConnect(
        IntPtr context, string reader, int share, int protocols, out IntPtr card, out int activeProtocol);

    /// <summary>
    /// On input receiveLength is the buffer's capacity; on output it is the number of bytes
    /// actually received.
    /// </summary>
    [DllImport("winscard.dll")]
    public static extern int SCardTransmit(
        IntPtr card, ref SCARD_IO_REQUEST sendPci,
        byte[] send, int sendLength, IntPtr receivePci, byte[] receive, ref int receiveLength);

    [DllImport("winscard.dll")]
    public static extern int SCardDisconnect(IntPtr card, int disposition);

    /// <summary>
    /// SCardCancel wakes a pending SCardGetStatusChange on that context.
    /// </summary>
    [DllImport("winscard.dll")]
    public static extern int SCardCancel(IntPtr context);

    /// <summary>Lectores conectados ahora mismo: la lista múltiple que devuelve
    /// SCardListReaders, partida en sus nombres. Vacía si no hay ninguno o falla.</summary>
    public static List<string> ListReaders(IntPtr context)
    {
        int length = 0;
        // The first call, made with a null buffer, returns the needed length in characters,
        // terminators included.
        if (SCardListReaders(context, null, null, ref length) != SCARD_S_SUCCESS || length <= 0)
        {
            return [];
        }

        var buffer = new char[length];
        // If readers change between the two calls, the second call can fail, and the result is
        // then empty.
        if (SCardListReaders(context, null, buffer, ref length) != SCARD_S_SUCCESS)
        {
            return [];
        }

        // La lista está terminada en doble nulo; los nombres, separados por un solo nulo.
        string raw = new(buffer, 0, length);
        // RemoveEmptyEntries drops the empties left by the final double null. For example,
        // "A\0B\0\0" gives ["A","B"].
        return raw.Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
