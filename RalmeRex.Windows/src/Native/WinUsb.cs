using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RalmeRex.Windows.Native;

/// <summary>
/// winusb.dll: transferencias bulk sobre un dispositivo con el driver WinUSB, sin pasar por
/// ningún driver de clase.
/// </summary>
internal static class WinUsb
{
    /// <summary>Pipe policy: the transfer timeout in milliseconds (0 waits forever).</summary>
    public const uint PIPE_TRANSFER_TIMEOUT = 0x03;

    /// <summary>
    /// The device handle must come from CreateFile with FILE_FLAG_OVERLAPPED. Every interface
    /// handle obtained here must later go through WinUsb_Free.
    /// </summary>
    [DllImport("winusb.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle, out nint InterfaceHandle);

    [DllImport("winusb.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool WinUsb_Free(nint InterfaceHandle);

    [DllImport("winusb.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool WinUsb_SetPipePolicy(
        nint InterfaceHandle, byte PipeID, uint PolicyType, int ValueLength, ref int Value);

    [DllImport("winusb.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool WinUsb_FlushPipe(nint InterfaceHandle, byte PipeID);

    /// <summary>
    /// With a null Overlapped the call is synchronous and honours PIPE_TRANSFER_TIMEOUT.
    /// </summary>
    [DllImport("winusb.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool WinUsb_WritePipe(
        nint InterfaceHandle, byte PipeID, byte[] Buffer, int BufferLength, out int LengthTransferred, nint Overlapped);

    /// <summary>
    /// A read that times out fails with ERROR_SEM_TIMEOUT.
    /// </summary>
    [DllImport("winusb.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool WinUsb_ReadPipe(
        nint InterfaceHandle, byte PipeID, byte[] Buffer, int BufferLength, out int LengthTransferred, nint Overlapped);
}
