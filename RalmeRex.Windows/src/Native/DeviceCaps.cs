using System.Runtime.InteropServices;
using RalmeRex.Core.Printing;

namespace RalmeRex.Windows.Native;

/// <summary>
/// Lo que el driver de una impresora dice que sabe hacer, leído con DeviceCapabilitiesW:
/// papeles, bandejas, resoluciones, color y dúplex. Cada consulta va al driver; no se guarda nada.
/// </summary>
internal sealed class DeviceCaps
{
    /// <summary>DC_PAPERNAMES entries are 64 UTF-16 characters each, null-padded.</summary>
    private const int PaperNameChars = 64;
    /// <summary>DC_BINNAMES entries are 24 UTF-16 characters each, null-padded.</summary>
    private const int BinNameChars = 24;

    private readonly string _printer;
    private readonly string? _port;

    public DeviceCaps(string printerName, string? port)
    {
        _printer = printerName;
        _port = port;
    }

    /// <summary>
    /// Paper sizes in the driver's order: DMPAPER id, name and size. DC_PAPERSIZE reports tenths
    /// of a millimetre, so 2100 × 2970 becomes 8.27 × 11.69 in. A paper without a name is called
    /// "Paper &lt;id&gt;".
    /// </summary>
    public List<PaperInfo> Papers()
    {
        var ids = Query(WinSpool.DC_PAPERS, 2, (buf, i) => (int)(ushort)Marshal.ReadInt16(buf, i * 2));
        var sizes = Query(WinSpool.DC_PAPERSIZE, 8, (buf, i) => (Marshal.ReadInt32(buf, i * 8), Marshal.ReadInt32(buf, i * 8 + 4)));
        var names = Names(WinSpool.DC_PAPERNAMES, PaperNameChars);

        var papers = new List<PaperInfo>(ids.Count);
        for (int i = 0; i < ids.Count && i < sizes.Count; i++)
        {
            string name = i < names.Count && names[i].Length > 0 ? names[i] : $"Paper {ids[i]}";
            papers.Add(new PaperInfo(name, ids[i], sizes[i].Item1 / 254.0, sizes[i].Item2 / 254.0));
        }
        return papers;
    }

    /// <summary>DC_COLORDEVICE answers 1 for a colour printer.</summary>
    public bool IsColor() => WinSpool.DeviceCapabilitiesW(_printer, _port, WinSpool.DC_COLORDEVICE, IntPtr.Zero, IntPtr.Zero) == 1;

    /// <summary>DC_DUPLEX answers 1 when the driver can print both sides.</summary>
    public bool SupportsDuplex() => WinSpool.DeviceCapabilitiesW(_printer, _port, WinSpool.DC_DUPLEX, IntPtr.Zero, IntPtr.Zero) == 1;

    /// <summary>Resolutions as [x, y] dpi pairs, from DC_ENUMRESOLUTIONS (two LONGs each).</summary>
    public IReadOnlyList<int[]> Resolutions() =>
        Query(WinSpool.DC_ENUMRESOLUTIONS, 8, (buf, i) => new[] { Marshal.ReadInt32(buf, i * 8), Marshal.ReadInt32(buf, i * 8 + 4) });

    /// <summary>Bin names, in the same order as <see cref="Bins"/>.</summary>
    public IReadOnlyList<string> BinNames() => Names(WinSpool.DC_BINNAMES, BinNameChars);

    /// <summary>The DMBIN ids of the bins, which DEVMODE dmDefaultSource takes.</summary>
    public IReadOnlyList<short> Bins() => Query(WinSpool.DC_BINS, 2, (buf, i) => Marshal.ReadInt16(buf, i * 2));

    private List<string> Names(ushort capability, int chars) =>
        Query(capability, chars * 2, (buf, i) =>
        {
            // A name that fills all its characters has no terminator, so the length is capped.
            string text = Marshal.PtrToStringUni(buf + i * chars * 2, chars);
            int end = text.IndexOf('\0', StringComparison.Ordinal);
            return (end < 0 ? text : text[..end]).Trim();
        });

    /// <summary>
    /// Asks for the entry count first, then fills a buffer of count × <paramref name="entrySize"/>
    /// bytes and reads each entry. A driver that cannot answer (-1) or has no entries gives an
    /// empty list.
    /// </summary>
    private List<T> Query<T>(ushort capability, int entrySize, Func<nint, int, T> read)
    {
        int count = WinSpool.DeviceCapabilitiesW(_printer, _port, capability, IntPtr.Zero, IntPtr.Zero);
        if (count <= 0) return new List<T>();

        nint buf = Marshal.AllocHGlobal(count * entrySize);
        try
        {
            // The count can change between the two calls if the driver is reconfigured; the
            // smaller of the two is read.
            int filled = WinSpool.DeviceCapabilitiesW(_printer, _port, capability, buf, IntPtr.Zero);
            var list = new List<T>(Math.Max(0, Math.Min(count, filled)));
            for (int i = 0; i < Math.Min(count, filled); i++)
                list.Add(read(buf, i));
            return list;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
