using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using RalmeRex.Core.Imaging;
using RalmeRex.Core.Printing;
using RalmeRex.Core.Protocol;
using RalmeRex.Windows.Native;

namespace RalmeRex.Windows;

/// <summary>
/// Prints pages through the printer's own driver with GDI: a printer DC made with the job's
/// DEVMODE, one StretchDIBits per page, placed by the margins and offsets of
/// <see cref="PixelJobOptions"/>.
/// </summary>
internal sealed class GdiPagePrinter
{
    /// <summary>Paper sizes closer than this (inches) count as the same form.</summary>
    private const double PaperTolerance = 0.02;

    private readonly ILogger _log;

    public GdiPagePrinter(ILogger log) => _log = log;

    /// <summary>
    /// Prints <paramref name="pages"/> as one job and returns its spooler id. Win32 failures reach
    /// callers as ProtocolException "print_failed"; settings the driver refuses as
    /// "driver_rejected". A job that does not finish is aborted.
    /// </summary>
    public PixelResult Print(string printerName, IReadOnlyList<IPageSource> pages, PixelJobOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var warnings = new List<string>();
        nint devMode = IntPtr.Zero;
        nint hdc = IntPtr.Zero;
        int job = 0;
        bool ended = false;
        try
        {
            using (var printer = PrinterHandle.Open(printerName))
                devMode = JobDevMode(printer, pages, options, warnings).ToHGlobal();

            hdc = Gdi32.CreateDCW("WINSPOOL", printerName, null, devMode);
            if (hdc == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not open a drawing context on \"{printerName}\".");
            var device = Device.Of(hdc);
            _log.LogDebug("{Printer}: {DpiX}x{DpiY} dpi, paper {Width}x{Height} px, printable from ({X},{Y})",
                printerName, device.DpiX, device.DpiY, device.PaperWidth, device.PaperHeight, device.OffsetX, device.OffsetY);

            // With an output file the driver writes its output there instead of to the port.
            var doc = new Gdi32.DOCINFOW
            {
                cbSize = Marshal.SizeOf<Gdi32.DOCINFOW>(),
                lpszDocName = options.JobName,
                lpszOutput = options.OutputFile,
            };
            job = Gdi32.StartDocW(hdc, ref doc);
            if (job <= 0)
                throw new ProtocolException(ErrorCodes.PrintFailed,
                    $"The spooler refused the job for \"{printerName}\": {new Win32Exception(Marshal.GetLastWin32Error()).Message}");

            var cut = new List<int>();
            for (int i = 0; i < pages.Count; i++)
            {
                // Cancellation is honoured between pages; the finally aborts the started job.
                ct.ThrowIfCancellationRequested();
                if (Gdi32.StartPage(hdc) <= 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"The driver could not start page {i + 1}.");
                if (!DrawPage(hdc, device, pages[i], i + 1, options)) cut.Add(i + 1);
                if (Gdi32.EndPage(hdc) <= 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"The driver could not finish page {i + 1}.");
            }

            if (cut.Count > 0)
                warnings.Add($"{(cut.Count == 1 ? "Page" : "Pages")} {string.Join(", ", cut)} reach past the area {printerName} can print; their edges may be cut.");

            ended = Gdi32.EndDoc(hdc) > 0;
            if (!ended)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The spooler could not finish the job.");
            _log.LogInformation("Printed {Pages} page(s) to {Printer} as job {Job}", pages.Count, printerName, job);
            return new PixelResult(job, pages.Count, warnings);
        }
        catch (Win32Exception e)
        {
            throw new ProtocolException(ErrorCodes.PrintFailed, e.Message, e);
        }
        finally
        {
            if (job > 0 && !ended) Gdi32.AbortDoc(hdc);
            if (hdc != IntPtr.Zero) Gdi32.DeleteDC(hdc);
            if (devMode != IntPtr.Zero) Marshal.FreeHGlobal(devMode);
        }
    }

    /// <summary>
    /// The job's DEVMODE: the preset (or the driver's default) with each option the job sets
    /// written over it, then merged by the driver so it is valid for this printer.
    /// </summary>
    private static DevMode JobDevMode(PrinterHandle printer, IReadOnlyList<IPageSource> pages, PixelJobOptions options, List<string> warnings)
    {
        DevMode dm;
        try
        {
            // A copy, so the setters below leave the caller's preset bytes untouched.
            dm = options.PresetDevMode is { } preset ? new DevMode(preset.ToArray()) : DevMode.GetDefault(printer);
        }
        catch (ArgumentException)
        {
            warnings.Add($"The preset for {printer.Name} is not a driver setting; the driver's defaults were used.");
            dm = DevMode.GetDefault(printer);
        }

        DeviceCaps? caps = null;
        DeviceCaps Caps() => caps ??= new DeviceCaps(printer.Name, PortOf(printer));

        if (PaperFor(pages, options) is { } paper)
        {
            // A form the driver lists is chosen by id; any other size goes as a custom one, in
            // tenths of a millimetre (4 × 6 in gives 1016 × 1524).
            var form = Caps().Papers().FirstOrDefault(p =>
                Math.Abs(p.WidthIn - paper.Width) < PaperTolerance && Math.Abs(p.HeightIn - paper.Height) < PaperTolerance);
            if (form is not null)
            {
                dm.PaperSize = (short)form.Id;
                dm.ClearFields(DevMode.DM_PAPERWIDTH | DevMode.DM_PAPERLENGTH);
            }
            else
            {
                dm.PaperSize = DevMode.DMPAPER_USER;
                dm.PaperWidth = (short)Math.Round(paper.Width * 254);
                dm.PaperLength = (short)Math.Round(paper.Height * 254);
            }
        }

        if (options.Orientation is "Portrait" or "Landscape")
            dm.Orientation = options.Orientation == "Landscape" ? DevMode.DMORIENT_LANDSCAPE : DevMode.DMORIENT_PORTRAIT;
        if (options.ColorType is "Monochrome" or "Color")
            dm.Color = options.ColorType == "Color" ? DevMode.DMCOLOR_COLOR : DevMode.DMCOLOR_MONOCHROME;
        switch (options.Duplex)
        {
            case "OneSided": dm.Duplex = DevMode.DMDUP_SIMPLEX; break;
            case "Vertical": dm.Duplex = DevMode.DMDUP_VERTICAL; break;
            case "Horizontal": dm.Duplex = DevMode.DMDUP_HORIZONTAL; break;
        }
        // One copy is the default, so it only overrides a preset's count when more are asked.
        if (options.Copies > 1 || options.PresetDevMode is null)
            dm.Copies = (short)Math.Clamp(options.Copies, 1, short.MaxValue);

        if (!string.IsNullOrWhiteSpace(options.PaperSource))
        {
            // A bin is given by its DMBIN number, or named as the driver lists it.
            var source = options.PaperSource.Trim();
            int index = Caps().BinNames().ToList().FindIndex(n => n.Equals(source, StringComparison.OrdinalIgnoreCase));
            var bins = Caps().Bins();
            if (short.TryParse(source, out short bin)) dm.DefaultSource = bin;
            else if (index >= 0 && index < bins.Count) dm.DefaultSource = bins[index];
            else warnings.Add($"{printer.Name} has no paper source \"{options.PaperSource}\"; the driver's default was used.");
        }

        // The driver prints at the requested density when it offers that resolution.
        if (options.Dpi is { } dpi && Caps().Resolutions().Any(r => r.Length == 2 && r[0] == (int)dpi && r[1] == (int)dpi))
        {
            dm.PrintQuality = (short)dpi;
            dm.YResolution = (short)dpi;
        }

        try
        {
            return dm.Merge(printer) ?? dm;
        }
        catch (Win32Exception e)
        {
            throw new ProtocolException(ErrorCodes.DriverRejected, e.Message, e);
        }
    }

    /// <summary>
    /// The paper to ask for in inches: the first page's own size when the job takes the paper from
    /// the document, else the job's size, else none (the driver's). A label wider than the
    /// printhead that fits across it is asked for sideways when the job may rotate.
    /// </summary>
    private static (double Width, double Height)? PaperFor(IReadOnlyList<IPageSource> pages, PixelJobOptions options)
    {
        (double Width, double Height)? paper = options.PaperFromDocument && pages.Count > 0
            ? (pages[0].NaturalSize.WidthIn, pages[0].NaturalSize.HeightIn)
            : options.PaperSize;
        if (paper is not { } p || !double.IsFinite(p.Width) || !double.IsFinite(p.Height) || p.Width <= 0 || p.Height <= 0)
            return null;
        if (options.AutoRotate && options.IsLabelPrinter && options.PrintheadWidthIn is { } head
            && p.Width > head + PaperTolerance && p.Height <= head + PaperTolerance)
            return (p.Height, p.Width);
        return p;
    }

    /// <summary>
    /// Renders one page and draws it in the box the margins leave on the paper (no wider than the
    /// printhead on a label printer), turned a quarter when the job may rotate and the page lies
    /// the other way, fitted when the job scales content, else at its natural size. Positions are
    /// measured from the paper's edge and moved by the job's offset.
    /// </summary>
    /// <returns>False when the page reaches past the printable area.</returns>
    private static bool DrawPage(nint hdc, Device device, IPageSource page, int number, PixelJobOptions options)
    {
        var margins = options.MarginsIn;
        double left = margins?.Left ?? 0, top = margins?.Top ?? 0;
        double boxWidth = device.PaperWidth / (double)device.DpiX - left - (margins?.Right ?? 0);
        double boxHeight = device.PaperHeight / (double)device.DpiY - top - (margins?.Bottom ?? 0);
        if (options.IsLabelPrinter && options.PrintheadWidthIn is { } head && head > 0)
            boxWidth = Math.Min(boxWidth, head);
        if (boxWidth <= 0 || boxHeight <= 0)
            throw new ProtocolException(ErrorCodes.BadRequest, "The margins leave no room on the paper.");

        var (width, height) = page.NaturalSize;
        if (options.AutoRotate && width != height && boxWidth != boxHeight && (width > height) != (boxWidth > boxHeight))
        {
            page = new RotatedPage(page, 90);
            (width, height) = page.NaturalSize;
        }
        // A page with no usable size of its own fills the box.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            (width, height) = (boxWidth, boxHeight);
        double scale = options.ScaleContent ? Math.Min(boxWidth / width, boxHeight / height) : 1;
        width *= scale;
        height *= scale;

        // Rendered at the job's dpi (else the device's), capped by MaxRenderDpi; GDI stretches the
        // bitmap to the device's pixels.
        double renderX = Math.Min(options.Dpi ?? device.DpiX, options.MaxRenderDpi);
        double renderY = Math.Min(options.Dpi ?? device.DpiY, options.MaxRenderDpi);
        var image = page.Render(Math.Max(1, (int)Math.Round(width * renderX)), Math.Max(1, (int)Math.Round(height * renderY)),
            forMonochrome: options.Monochrome is not null);

        // The DC's origin is the printable area's corner, PHYSICALOFFSET pixels in from the edge.
        int x = (int)Math.Round((left + options.OffsetIn.LeftIn) * device.DpiX) - device.OffsetX;
        int y = (int)Math.Round((top + options.OffsetIn.TopIn) * device.DpiY) - device.OffsetY;
        int w = (int)Math.Round(width * device.DpiX);
        int h = (int)Math.Round(height * device.DpiY);
        var (bits, info) = options.Monochrome is { } mono ? MonoDib(Monochrome.Convert(image, mono)) : ColorDib(image);
        int lines = Gdi32.StretchDIBits(hdc, x, y, w, h, 0, 0, image.Width, image.Height, bits, ref info,
            Gdi32.DIB_RGB_COLORS, Gdi32.SRCCOPY);
        if (lines == 0 || lines == Gdi32.GDI_ERROR)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The driver could not draw page {number}.");
        return x >= 0 && y >= 0 && x + w <= device.PrintableWidth && y + h <= device.PrintableHeight;
    }

    /// <summary>
    /// A bottom-up 32-bit DIB of the image. GDI ignores alpha, so translucent pixels are blended
    /// over white first, as they would print on paper.
    /// </summary>
    private static (byte[] Bits, Gdi32.BITMAPINFO Info) ColorDib(RasterImage image)
    {
        int stride = image.Width * 4;
        var bits = new byte[stride * image.Height];
        for (int y = 0; y < image.Height; y++)
        {
            int src = y * image.Stride, dst = (image.Height - 1 - y) * stride;
            Buffer.BlockCopy(image.Pixels, src, bits, dst, stride);
            for (int i = dst; i < dst + stride; i += 4)
            {
                int alpha = bits[i + 3];
                if (alpha == 255) continue;
                for (int c = 0; c < 3; c++) bits[i + c] = (byte)((bits[i + c] * alpha + 255 * (255 - alpha)) / 255);
            }
        }
        return (bits, Header(image.Width, image.Height, 32, colors: 0));
    }

    /// <summary>
    /// A bottom-up 1-bit DIB: rows padded to four bytes, colour 0 white and 1 black, so the
    /// bitmap's set bits print as dots.
    /// </summary>
    private static (byte[] Bits, Gdi32.BITMAPINFO Info) MonoDib(MonoBitmap mono)
    {
        int stride = (mono.Width + 31) / 32 * 4;
        var bits = new byte[stride * mono.Height];
        for (int y = 0; y < mono.Height; y++)
            mono.Row(y).CopyTo(bits.AsSpan((mono.Height - 1 - y) * stride));
        return (bits, Header(mono.Width, mono.Height, 1, colors: 2));
    }

    private static Gdi32.BITMAPINFO Header(int width, int height, ushort bitCount, uint colors) => new()
    {
        bmiHeader = new Gdi32.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Gdi32.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = height,
            biPlanes = 1,
            biBitCount = bitCount,
            biCompression = Gdi32.BI_RGB,
            biClrUsed = colors,
        },
        bmiColors = [0x00FF_FFFF, 0x0000_0000],
    };

    /// <summary>The printer's port, which DeviceCapabilities takes with the name; null when unknown.</summary>
    private static string? PortOf(PrinterHandle printer)
    {
        WinSpool.GetPrinterW(printer.Handle, 2, IntPtr.Zero, 0, out int needed);
        if (needed == 0) return null;
        nint buf = Marshal.AllocHGlobal(needed);
        try
        {
            return WinSpool.GetPrinterW(printer.Handle, 2, buf, needed, out _)
                ? Marshal.PtrToStringUni(Marshal.PtrToStructure<WinSpool.PRINTER_INFO_2>(buf).pPortName)
                : null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>The DC's measures in device pixels: resolution, paper, and the printable area with its offset.</summary>
    private readonly record struct Device(int DpiX, int DpiY, int PaperWidth, int PaperHeight,
                                          int OffsetX, int OffsetY, int PrintableWidth, int PrintableHeight)
    {
        public static Device Of(nint hdc)
        {
            int dpiX = Math.Max(1, Gdi32.GetDeviceCaps(hdc, Gdi32.LOGPIXELSX));
            int dpiY = Math.Max(1, Gdi32.GetDeviceCaps(hdc, Gdi32.LOGPIXELSY));
            int offsetX = Gdi32.GetDeviceCaps(hdc, Gdi32.PHYSICALOFFSETX);
            int offsetY = Gdi32.GetDeviceCaps(hdc, Gdi32.PHYSICALOFFSETY);
            int printableWidth = Gdi32.GetDeviceCaps(hdc, Gdi32.HORZRES);
            int printableHeight = Gdi32.GetDeviceCaps(hdc, Gdi32.VERTRES);
            // A driver that does not report the physical paper gets the printable area with equal
            // unprintable edges on both sides.
            int paperWidth = Gdi32.GetDeviceCaps(hdc, Gdi32.PHYSICALWIDTH);
            int paperHeight = Gdi32.GetDeviceCaps(hdc, Gdi32.PHYSICALHEIGHT);
            if (paperWidth <= 0) paperWidth = printableWidth + 2 * offsetX;
            if (paperHeight <= 0) paperHeight = printableHeight + 2 * offsetY;
            return new Device(dpiX, dpiY, paperWidth, paperHeight, offsetX, offsetY, printableWidth, printableHeight);
        }
    }
}
