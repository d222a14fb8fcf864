using System.Runtime.InteropServices;

namespace RalmeRex.Host.Ui;

/// <summary>
/// The tray's hidden owner window. Besides owning dialogs it asks Windows for this session's
/// notifications and reports when the session takes over or gives up the physical console, which
/// is when the listener should claim the port or stand by for another user's copy.
/// </summary>
internal sealed class SessionAwareForm : Form
{
    private const int WmWtsSessionChange = 0x02B1;
    private const int WtsConsoleConnect = 0x1;
    private const int WtsConsoleDisconnect = 0x2;
    private const int NotifyForThisSession = 0;

    private bool _registered;

    /// <summary>This session now has the console (a user switched to it or unlocked it there).</summary>
    public event Action? ConsoleConnected;

    /// <summary>This session lost the console (another user switched in, or it went remote).</summary>
    public event Action? ConsoleDisconnected;

    public SessionAwareForm()
    {
        Text = "RalmeRex";
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Size = new Size(1, 1);
    }

    /// <summary>Never shown: it exists for its handle alone.</summary>
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try { _registered = WTSRegisterSessionNotification(Handle, NotifyForThisSession); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _registered = false; }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (_registered)
        {
            WTSUnRegisterSessionNotification(Handle);
            _registered = false;
        }
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmWtsSessionChange)
        {
            switch ((int)m.WParam)
            {
                case WtsConsoleConnect: ConsoleConnected?.Invoke(); break;
                case WtsConsoleDisconnect: ConsoleDisconnected?.Invoke(); break;
            }
        }
        base.WndProc(ref m);
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, int flags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSUnRegisterSessionNotification(nint hwnd);
}
