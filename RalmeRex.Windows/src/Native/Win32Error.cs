namespace RalmeRex.Windows.Native;

/// <summary>
/// Códigos de Marshal.GetLastWin32Error que el código trata aparte.
/// </summary>
internal static class Win32Error
{
    /// <summary>The semaphore timeout period has expired: a WinUSB transfer ran past its timeout.</summary>
    public const int ERROR_SEM_TIMEOUT = 121;
}
