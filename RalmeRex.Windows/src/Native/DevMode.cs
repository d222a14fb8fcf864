using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RalmeRex.Windows.Native;

/// <summary>
/// La estructura DEVMODE de Win32, leída y compuesta campo a campo sobre sus bytes.
///
/// El orden y el tamaño de los campos es el del SDK de Windows. Solo se
/// nombran aquí los que sirven para elegir qué llega a la impresora: copias,
/// color, intercalado, tamaño/origen del papel, orientación, dúplex y resolución.
/// </summary>
internal sealed class DevMode
{
    /// <summary>
    /// These offsets assume the Unicode DEVMODEW layout, which starts with a 32-character device
    /// name of 64 bytes.
    /// </summary>
    private const int OffSize = 68;
    private const int OffDriverExtra = 70;
    private const int OffFields = 72;
    private const int OffOrientation = 76;
    private const int OffPaperSize = 78;
    private const int OffPaperLength = 80;
    private const int OffPaperWidth = 82;
    private const int OffScale = 84;
    private const int OffCopies = 86;
    private const int OffDefaultSource = 88;
    private const int OffPrintQuality = 90;
    private const int OffColor = 92;
    private const int OffDuplex = 94;
    private const int OffYResolution = 96;
    private const int OffCollate = 100;
    private const int OffFormName = 102;

    // Bits de dmFields, los mismos que define el SDK de Windows: marcan qué campos
    // son válidos y debe tener en cuenta el driver.
    public const uint DM_ORIENTATION = 0x00000001;
    public const uint DM_PAPERSIZE = 0x00000002;
    public const uint DM_PAPERLENGTH = 0x00000004;
    public const uint DM_PAPERWIDTH = 0x00000008;
    public const uint DM_SCALE = 0x00000010;
    public const uint DM_COPIES = 0x00000100;
    public const uint DM_DEFAULTSOURCE = 0x00000200;
    public const uint DM_PRINTQUALITY = 0x00000400;
    public const uint DM_COLOR = 0x00000800;
    public const uint DM_DUPLEX = 0x00001000;
    public const uint DM_YRESOLUTION = 0x00002000;
    public const uint DM_COLLATE = 0x00008000;
    public const uint DM_FORMNAME = 0x00010000;

    public const short DMORIENT_PORTRAIT = 1;
    public const short DMORIENT_LANDSCAPE = 2;
    public const short DMCOLOR_MONOCHROME = 1;
    public const short DMCOLOR_COLOR = 2;
    public const short DMDUP_SIMPLEX = 1;
    public const short DMDUP_VERTICAL = 2;
    public const short DMDUP_HORIZONTAL = 3;

    /// <summary>Tamaño de papel personalizado, dado por PaperLength y PaperWidth.</summary>
    public const short DMPAPER_USER = 256;

    public byte[] Bytes { get; private set; }

    public DevMode(byte[] bytes)
    {
        if (bytes.Length < 156)
        {
            throw new ArgumentException("Buffer is too small to be a DEVMODE.");
        }
        Bytes = bytes;
    }

    /// <summary>
    /// The 64 bytes hold 32 UTF-16 characters, padded with nulls.
    /// </summary>
    public string DeviceName => System.Text.Encoding.Unicode.GetString(Bytes, 0, 64).TrimEnd('\0');

    /// <summary>
    /// El tamaño total: cabecera + campos privados del driver.
    /// </summary>
    public int TotalSize =>
        BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(OffSize)) +
        BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(OffDriverExtra));

    public uint Fields
    {
        // Values are read and written little-endian to match the in-memory layout on Windows.
        get => BinaryPrimitives.ReadUInt32LittleEndian(Bytes.AsSpan(OffFields));
        set => BinaryPrimitives.WriteUInt32LittleEndian(Bytes.AsSpan(OffFields), value);
    }

    public short Orientation
    {
        get => Get(OffOrientation);
        set => Set(OffOrientation, value, DM_ORIENTATION);
    }

    public short PaperSize
    {
        get => Get(OffPaperSize);
        set => Set(OffPaperSize, value, DM_PAPERSIZE);
    }

    public short PaperLength
    {
        get => Get(OffPaperLength);
        set => Set(OffPaperLength, value, DM_PAPERLENGTH);
    }

    public short PaperWidth
    {
        get => Get(OffPaperWidth);
        set => Set(OffPaperWidth, value, DM_PAPERWIDTH);
    }

    /// <summary>Escala en %.</summary>
    public short Scale
    {
        get => Get(OffScale);
        set => Set(OffScale, value, DM_SCALE);
    }

    public short Copies
    {
        get => Get(OffCopies);
        set => Set(OffCopies, value, DM_COPIES);
    }

    public short DefaultSource
    {
        get => Get(OffDefaultSource);
        set => Set(OffDefaultSource, value, DM_DEFAULTSOURCE);
    }

    /// <summary>Calidad o resolución horizontal en puntos por pulgada; la vertical va en
    /// <see cref="YResolution"/>.
    /// </summary>
    public short PrintQuality
    {
        get => Get(OffPrintQuality);
        set => Set(OffPrintQuality, value, DM_PRINTQUALITY);
    }

    public short Color
    {
        get => Get(OffColor);
        set => Set(OffColor, value, DM_COLOR);
    }

    public short Duplex
    {
        get => Get(OffDuplex);
        set => Set(OffDuplex, value, DM_DUPLEX);
    }

    public short YResolution
    {
        get => Get(OffYResolution);
        set => Set(OffYResolution, value, DM_YRESOLUTION);
    }

    public short Collate
    {
        get => Get(OffCollate);
        set => Set(OffCollate, value, DM_COLLATE);
    }

    public string FormName => System.Text.Encoding.Unicode.GetString(Bytes, OffFormName, 64).TrimEnd('\0');

    /// <summary>
    /// Clearing a bit tells the driver to ignore that field. The stored value itself is left in
    /// place.
    /// </summary>
    public void ClearFields(uint mask) => Fields &= ~mask;

    private short Get(int offset) => BinaryPrimitives.ReadInt16LittleEndian(Bytes.AsSpan(offset));

    /// <summary>
    /// Each setter also raises the field's dmFields bit, because without that bit the driver
    /// ignores the written value.
    /// </summary>
    private void Set(int offset, short value, uint field)
    {
        BinaryPrimitives.WriteInt16LittleEndian(Bytes.AsSpan(offset), value);
        Fields |= field;
    }

    /// <summary>
    /// The clone copies the bytes, so changing it leaves this instance untouched.
    /// </summary>
    public DevMode Clone() => new(Bytes.ToArray());

    /// <summary>
    /// DEVMODE por defecto de la impresora, tal como lo devuelve su driver.
    /// </summary>
    public static DevMode GetDefault(PrinterHandle printer)
    {
        // Mode 0 returns the full size the driver needs, including its private data.
        int size = WinSpool.DocumentPropertiesW(
            IntPtr.Zero, printer.Handle, printer.Name, IntPtr.Zero, IntPtr.Zero, 0);
        if (size <= 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                $"Could not read settings for \"{printer.Name}\".");
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // A negative return means failure; otherwise the driver has filled the buffer.
            if (WinSpool.DocumentPropertiesW(
                    IntPtr.Zero, printer.Handle, printer.Name, buffer, IntPtr.Zero, WinSpool.DM_OUT_BUFFER) < 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Could not read settings for \"{printer.Name}\".");
            }

            var bytes = new byte[size];
            Marshal.Copy(buffer, bytes, 0, size);
            return new DevMode(bytes);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Pasa este DEVMODE por el driver de la impresora, que lo valida y lo completa, y devuelve
    /// el resultado.
    /// <para>Con <paramref name="prompt"/>, el driver muestra antes su diálogo de propiedades,
    /// con <paramref name="promptOwner"/> como ventana dueña; si el usuario lo cancela se
    /// devuelve null.
    /// </para>
    /// </summary>
    public DevMode? Merge(PrinterHandle printer, bool prompt = false, IntPtr promptOwner = default)
    {
        int size = WinSpool.DocumentPropertiesW(
            IntPtr.Zero, printer.Handle, printer.Name, IntPtr.Zero, IntPtr.Zero, 0);
        if (size <= 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // The input buffer is at least as large as Bytes so that the copy always fits, even if
        // Bytes is bigger than the driver's size.
        var input = Marshal.AllocHGlobal(Math.Max(size, Bytes.Length));
        var output = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(Bytes, 0, input, Bytes.Length);

            // DM_IN_BUFFER merges the given settings into the driver's own settings before writing
            // the result to output.
            int mode = WinSpool.DM_IN_BUFFER | WinSpool.DM_OUT_BUFFER |
                       (prompt ? WinSpool.DM_IN_PROMPT : 0);
            // promptOwner only matters when the dialog is shown.
            int result = WinSpool.DocumentPropertiesW(
                promptOwner, printer.Handle, printer.Name, output, input, mode);

            if (result < 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"The \"{printer.Name}\" driver rejected the print settings.");
            }

            // El usuario canceló el diálogo del driver: no es un error, pero no hay resultado.
            if (result == WinSpool.IDCANCEL)
            {
                return null;
            }

            // Only the driver's reported size is copied out. Both unmanaged buffers are freed in
            // the finally.
            var merged = new byte[size];
            Marshal.Copy(output, merged, 0, size);
            return new DevMode(merged);
        }
        finally
        {
            Marshal.FreeHGlobal(input);
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// The caller owns the returned memory and must release it with Marshal.FreeHGlobal.
    /// </summary>
    public IntPtr ToHGlobal()
    {
        var pointer = Marshal.AllocHGlobal(Bytes.Length);
        Marshal.Copy(Bytes, 0, pointer, Bytes.Length);
        return pointer;
    }
}
