/*
 * Wraps a spooler handle opened by printer name and keeps that name for calls that need both, such
 * as DocumentPropertiesW in DevMode. Open is the only way to build one, and Dispose closes the
 * handle once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Windows.Native;

/// <summary>
/// Handle a una impresora, que se cierra en Dispose para no dejar nunca un
/// ClosePrinter sin hacer.
/// </summary>
internal sealed class PrinterHandle : IDisposable
{
    public IntPtr Handle { get; private set; }
    public string Name { get; }

    private PrinterHandle(IntPtr handle, string name)
    {
        Handle = handle;
        Name = name;
    }

    public static PrinterHandle Open(string name)
    {
        if (!WinSpool.OpenPrinterW(name, out var handle, IntPtr.Zero))
        {
            var error = Marshal.GetLastWin32Error();
            // A bad printer name becomes a protocol-level PrinterNotFound error; any other failure
            // keeps its Win32 code.
            Exception ex = error == 1801 // ERROR_INVALID_PRINTER_NAME
                ? new ProtocolException(ErrorCodes.PrinterNotFound, $"Printer \"{name}\" was not found.")
                : new Win32Exception(error, $"Could not open printer \"{name}\".");
            throw ex;
        }
        return new PrinterHandle(handle, name);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            WinSpool.ClosePrinter(Handle);
            // Zeroing the handle makes a second Dispose do nothing.
            Handle = IntPtr.Zero;
        }
    }
}
