using System.Text.Json;
using Microsoft.Extensions.Logging;
using RalmeRex.Core.Imaging;
using RalmeRex.Core.Languages;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Core.Printing;

/// <summary>
/// The print router: resolves where a job goes, turns its data into what that target takes and
/// hands it to the spooler, the network or a file.
/// </summary>
/// <remarks>
/// Raw items (<c>type: "raw"</c>) become one raw job: commands pass through as loaded, and pdf,
/// image or html are rendered at the printer's density and encoded in its language. Every other
/// item is a pixel job the driver prints. Raw and pixel items cannot share one request, so each
/// request gives one job and one mode: <c>raw</c>, <c>raw-file</c>, <c>raw-tcp</c> or
/// <c>pixel</c>.
/// </remarks>
public sealed partial class PrintService
{
    /// <summary>The port a network target gets when it names none (the JetDirect/raw port).</summary>
    private const int DefaultRawPort = 9100;

    /// <summary>How often the queue is read while waiting for a job to finish.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly IPrintBackend _backend;
    private readonly IDocumentRenderer _renderer;
    private readonly IRawNetworkTransport _network;
    private readonly DataLoader _loader;
    private readonly ILogger<PrintService> _log;
    private readonly IPrinterSettingsStore _settings;

    public PrintService(IPrintBackend backend, IDocumentRenderer renderer, IRawNetworkTransport network,
        DataLoader loader, ILogger<PrintService> log, IPrinterSettingsStore settings)
    {
        _backend = backend;
        _renderer = renderer;
        _network = network;
        _loader = loader;
        _log = log;
        _settings = settings;
    }

    /// <summary>Where one job goes: an installed printer (optionally printing into a file), a
    /// network host, or only a file.</summary>
    private sealed record Target(PrinterSummary? Printer, string? Host, int Port, string? File)
    {
        public override string ToString() => Printer?.Name ?? (Host is not null ? $"{Host}:{Port}" : File ?? "");
    }

    /// <summary>
    /// Finds an installed printer by its name (ignoring case), then by an alias from the printer
    /// settings, then by the one printer whose name contains the text.
    /// </summary>
    /// <exception cref="ProtocolException"><c>printer_not_found</c> when none of these matches.</exception>
    public PrinterSummary ResolvePrinter(string nameOrAlias)
    {
        var wanted = nameOrAlias.Trim();
        var printers = _backend.ListPrinters();
        PrinterSummary? Exact(string name) =>
            printers.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        // A loose match must be unique, so "Zebra" finds "\\server\Zebra GK420d" only while no
        // other printer's name holds "Zebra" too.
        var loose = wanted.Length == 0 ? [] : printers.Where(p => p.Name.Contains(wanted, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return Exact(wanted)
            ?? (wanted.Length > 0 && _settings.ResolveAlias(wanted) is { } queue ? Exact(queue) : null)
            ?? (loose.Count == 1 ? loose[0] : null)
            ?? throw new ProtocolException(ErrorCodes.PrinterNotFound, $"No printer named \"{nameOrAlias}\" is installed.");
    }

    /// <summary>What the printer is, guessed from its name, driver and port, with its saved
    /// settings (dpi, language, head width) laid over the guess.</summary>
    public PrinterProfile ProfileFor(PrinterSummary printer) =>
        (_settings.Get(printer.Name) ?? new PrinterSettings()).ApplyTo(PrinterProfiles.Guess(printer.Name, printer.Driver, printer.Port));

    /// <summary>Prints one request and reports what became of it.</summary>
    /// <param name="request">Target, options and data.</param>
    /// <param name="policy">Decides network targets, files and URL downloads.</param>
    /// <param name="ct">Cancellation.</param>
    /// <param name="context">Where the request came from; its host may always be downloaded from.</param>
    /// <exception cref="ProtocolException">The request is refused or the job failed, with its code.</exception>
    public async Task<PrintOutcome> PrintAsync(PrintParams request, TrustPolicy policy, CancellationToken ct, PrintContext? context = null)
    {
        context ??= new PrintContext(null);
        if (request.Data.Count == 0)
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "Nothing to print: data is empty.");
        }

        var raw = request.Data[0].IsRaw;
        if (request.Data.Any(d => d.IsRaw != raw))
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "Raw and pixel data cannot share one job; send them as two print calls.");
        }

        var target = ResolveTarget(request.Printer, policy);
        var warnings = new List<string>();
        var outcome = raw
            ? await PrintRawAsync(request, target, policy, context, warnings, ct).ConfigureAwait(false)
            : await PrintPixelAsync(request, target, policy, context, warnings, ct).ConfigureAwait(false);

        _log.LogInformation("{Mode} job to {Printer}: {Pages} page(s), {Bytes} bytes, {Status}, {Warnings} warning(s)",
            outcome.Mode, outcome.Printer, outcome.Pages, outcome.Bytes, outcome.Status, outcome.Warnings.Count);
        return outcome;
    }

    /// <summary>
    /// Resolves the request's target in the order Name, Alias, Host, File; a file beside a name
    /// or alias receives that printer's output.
    /// </summary>
    private Target ResolveTarget(PrinterTarget requested, TrustPolicy policy)
    {
        PrinterSummary? printer = null;
        if (!string.IsNullOrWhiteSpace(requested.Name))
        {
            printer = ResolvePrinter(requested.Name);
        }
        else if (!string.IsNullOrWhiteSpace(requested.Alias))
        {
            var queue = _settings.ResolveAlias(requested.Alias.Trim())
                ?? throw new ProtocolException(ErrorCodes.AliasUnassigned, $"No printer is assigned to \"{requested.Alias}\" on this computer.");
            printer = _backend.ListPrinters().FirstOrDefault(p => p.Name.Equals(queue, StringComparison.OrdinalIgnoreCase))
                ?? throw new ProtocolException(ErrorCodes.PrinterNotFound, $"\"{requested.Alias}\" is assigned to \"{queue}\", which is not installed.");
        }
        else if (!string.IsNullOrWhiteSpace(requested.Host))
        {
            var port = requested.Port ?? DefaultRawPort;
            // Both switches are needed: raw TCP on, and this very port listed.
            if (!policy.AllowRawTcp || !policy.RawTcpAllowedPorts.Contains(port))
            {
                throw new ProtocolException(ErrorCodes.NotAllowed,
                    $"Printing to {requested.Host}:{port} over the network is not allowed by policy (allowRawTcp, rawTcpAllowedPorts).");
            }
            return new Target(null, requested.Host.Trim(), port, null);
        }
        else if (string.IsNullOrWhiteSpace(requested.File))
        {
            throw new ProtocolException(ErrorCodes.BadRequest, "No printer given: set printer.name, alias, host or file.");
        }

        var file = string.IsNullOrWhiteSpace(requested.File) ? null : requested.File;
        if (file is not null && !policy.AllowPrintToFile)
        {
            throw new ProtocolException(ErrorCodes.NotAllowed, "Printing to a file is not allowed by policy (allowPrintToFile).");
        }
        return new Target(printer, null, 0, file);
    }

    /// <summary>Prints pdf, image and html items through the printer's driver as one job.</summary>
    private async Task<PrintOutcome> PrintPixelAsync(PrintParams request, Target target, TrustPolicy policy,
        PrintContext context, List<string> warnings, CancellationToken ct)
    {
        var printer = target.Printer ?? (target.Host is not null
            ? throw new ProtocolException(ErrorCodes.Unsupported,
                "A network printer takes raw data only: send pdf, image or html as type raw to encode it in the printer's language.")
            : throw new ProtocolException(ErrorCodes.BadRequest,
                "Pixel printing needs an installed printer whose driver renders the pages: give printer.name with the file."));
        var options = request.Options;
        var profile = ProfileFor(printer);
        var settings = _settings.Get(printer.Name);
        var margins = MarginsIn(options);

        var open = new List<IDisposable>();
        try
        {
            var pages = new List<IPageSource>();
            foreach (var item in request.Data)
            {
                var format = FormatOf(item, options);
                (double W, double H)? htmlBox = null;
                if (format == "html")
                {
                    // The driver places the page inside the margins, so HTML is laid out for the
                    // box between them.
                    var paper = PaperSizeIn(options) ?? DefaultPaper(printer.Name)
                        ?? throw new ProtocolException(ErrorCodes.BadRequest, "HTML needs a page size: set options.size.");
                    htmlBox = (paper.W - margins.Left - margins.Right, paper.H - margins.Top - margins.Bottom);
                }

                var document = await OpenPagesAsync(item, format, htmlBox, new Margins(), Quality(options.Interpolation),
                    policy, context, open, ct).ConfigureAwait(false);
                var rotation = item.Options?.Rotation is { } r and not 0 ? r : options.Rotation;
                foreach (var index in Pick(item.Options?.PageRanges ?? options.PageRanges, document.Count))
                {
                    pages.Add(rotation % 360 != 0 ? new RotatedPage(document[index], rotation) : document[index]);
                }
            }
            if (pages.Count == 0)
            {
                throw new ProtocolException(ErrorCodes.BadRequest, "The page ranges pick no pages.");
            }

            var presetName = options.Preset ?? settings?.DefaultPreset;
            byte[]? devMode = presetName is null ? null : _backend.LoadPreset(printer.Name, presetName);
            if (presetName is not null && devMode is null)
            {
                warnings.Add($"Preset \"{presetName}\" is not saved for {printer.Name}; the driver's defaults were used.");
            }

            var job = new PixelJobOptions
            {
                JobName = JobName(options),
                Copies = options.Copies,
                PaperSize = PaperSizeIn(options),
                Orientation = Orientation(options.Orientation),
                MarginsIn = margins,
                ScaleContent = options.ScaleContent,
                ColorType = ColorType(options.ColorType),
                Duplex = Duplex(options.Duplex),
                PaperSource = options.PaperSource,
                PresetDevMode = devMode,
                Dpi = options.Density,
                MaxRenderDpi = options.MaxRenderDpi,
                // Thermal and receipt printers dither badly in their drivers, so unless the request
                // says otherwise the agent thresholds their pages itself.
                Monochrome = options.Monochrome is { } mono
                    ? mono.Enabled ? new MonoOptions { Threshold = mono.Threshold, Dither = mono.Dither } : null
                    : profile.PreferAgentThreshold ? new MonoOptions() : null,
                OutputFile = target.File,
                AutoRotate = options.AutoRotate,
                // A label printer's configured paper is seldom the label in it, so without a size the
                // document's own page size is used.
                PaperFromDocument = options.Size is null && profile.IsLabel,
                IsLabelPrinter = profile.IsLabel,
                PrintheadWidthIn = profile.PrintheadDots is { } dots && profile.Dpi is { } dpi ? (double)dots / dpi : null,
                OffsetIn = ((settings?.OffsetXmm ?? 0) / 25.4 + Inches(options.Offset?.X ?? 0, options.Units),
                    (settings?.OffsetYmm ?? 0) / 25.4 + Inches(options.Offset?.Y ?? 0, options.Units)),
            };

            var result = await _backend.PrintPagesAsync(printer.Name, pages, job, ct).ConfigureAwait(false);
            warnings.AddRange(result.Warnings);
            var status = target.File is not null ? "written" : "spooled";
            if (options.WaitForCompletion)
            {
                status = await WaitAsync(printer.Name, result.JobId, target.File is not null, options.TimeoutSeconds, warnings, ct)
                    .ConfigureAwait(false);
            }
            return new PrintOutcome(printer.Name, "pixel", [result.JobId], result.Pages, 0, null, status, warnings);
        }
        finally
        {
            // PDF pages draw from their open document, so the documents stay open until the
            // backend has printed.
            foreach (var document in open)
            {
                document.Dispose();
            }
        }
    }

    /// <summary>
    /// Decodes one item into its pages: images and PDFs from the loaded bytes, HTML through the
    /// renderer at <paramref name="htmlBox"/> (inches).
    /// </summary>
    private async Task<IReadOnlyList<IPageSource>> OpenPagesAsync(PrintData item, string format, (double W, double H)? htmlBox,
        Margins htmlMargins, ScaleQuality? quality, TrustPolicy policy, PrintContext context, List<IDisposable> open, CancellationToken ct)
    {
        byte[] bytes;
        if (format == "html")
        {
            var box = htmlBox ?? throw new ProtocolException(ErrorCodes.BadRequest, "HTML needs a page size: set options.size or pageWidth and pageHeight.");
            // A URL is handed to the renderer to load itself, after the same policy check a
            // download gets.
            var isUrl = item.Flavor.Trim().ToLowerInvariant() is "url" or "file";
            if (isUrl)
            {
                DataLoader.EnsureUrlAllowed(Uri.TryCreate(item.Data, UriKind.Absolute, out var uri) ? uri
                    : throw new ProtocolException(ErrorCodes.BadRequest, "File data must be an absolute http(s) URL."), policy, context);
            }
            var html = isUrl ? item.Data : await _loader.LoadTextAsync(item, policy, context, ct).ConfigureAwait(false);
            bytes = await _renderer.HtmlToPdfAsync(html, isUrl, box.W, box.H, htmlMargins, ct).ConfigureAwait(false);
            format = "pdf";
        }
        else
        {
            bytes = await _loader.LoadBytesAsync(item, null, policy, context, ct).ConfigureAwait(false);
        }

        if (format == "auto")
        {
            format = bytes.AsSpan().StartsWith("%PDF"u8) ? "pdf" : "image";
        }
        if (format == "image")
        {
            return [new ImagePage(_renderer.DecodeImage(bytes), quality)];
        }

        var pdf = _renderer.OpenPdf(bytes);
        open.Add(pdf);
        return Enumerable.Range(0, pdf.PageCount).Select(pdf.GetPage).ToList();
    }

    /// <summary>
    /// The item's format as command, pdf, image, html or auto (decided from the bytes). A pixel
    /// item may name it as its type (<c>{type: "pdf"}</c>) or leave it to options.datatype.
    /// </summary>
    private static string FormatOf(PrintData item, PrintOptions options)
    {
        var format = item.Format.Trim().ToLowerInvariant();
        if (!item.IsRaw && format is "command" or "")
        {
            format = item.Type.Trim().ToLowerInvariant() is var type and not "pixel" ? type : options.Datatype.Trim().ToLowerInvariant();
        }
        return format switch
        {
            "command" when item.IsRaw => "command",
            "pdf" or "html" or "auto" => format,
            "image" or "png" or "jpg" or "jpeg" or "gif" or "tiff" or "bmp" => "image",
            _ => throw new ProtocolException(ErrorCodes.BadRequest,
                $"Unknown format '{item.Format}' for type '{item.Type}'. Use command (raw only), pdf, image or html."),
        };
    }

    /// <summary>Polls the queue until the job is done or failed, or the timeout runs out.</summary>
    /// <returns>The status the Jobs page and the tray read: printed or written, paper_out,
    /// printer_offline, printer_error, or queued when time ran out.</returns>
    private async Task<string> WaitAsync(string printer, int jobId, bool toFile, int timeoutSeconds, List<string> warnings, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds));
        while (true)
        {
            var job = _backend.GetJobs(printer).FirstOrDefault(j => j.JobId == jobId);
            // A finished job usually leaves the queue, so a job no longer listed counts as done.
            if (job is null || job.Done)
            {
                return toFile ? "written" : "printed";
            }
            if (job.Failed)
            {
                return job.Flags.Contains("paper-out") ? ErrorCodes.PaperOut
                    : job.Flags.Contains("offline") ? ErrorCodes.PrinterOffline
                    : ErrorCodes.PrinterError;
            }
            if (DateTime.UtcNow >= deadline)
            {
                warnings.Add($"Job {jobId} was still in the queue of {printer} after {Math.Max(1, timeoutSeconds)} s.");
                return "queued";
            }
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    private static string JobName(PrintOptions options) =>
        string.IsNullOrWhiteSpace(options.JobName) ? ProtocolInfo.ProductName + " print" : options.JobName;

    /// <summary><see cref="Units.ToInches"/>, with unknown units reported as a bad request.</summary>
    private static double Inches(double value, string? units)
    {
        try
        {
            return Units.ToInches(value, units);
        }
        catch (ArgumentException error)
        {
            throw new ProtocolException(ErrorCodes.BadRequest, error.Message, error);
        }
    }

    /// <summary><see cref="PageRange.Resolve"/>, with a malformed range reported as a bad request.</summary>
    private static IReadOnlyList<int> Pick(string? ranges, int pageCount)
    {
        try
        {
            return PageRange.Resolve(ranges, pageCount);
        }
        catch (Exception error) when (error is FormatException or OverflowException)
        {
            throw new ProtocolException(ErrorCodes.BadRequest, $"Invalid pageRanges '{ranges}'. Use a list such as 1-3,5.", error);
        }
    }

    private static (double W, double H)? PaperSizeIn(PrintOptions options) =>
        options.Size is { } size ? (Inches(size.Width, options.Units), Inches(size.Height, options.Units)) : null;

    private static Margins MarginsIn(PrintOptions options)
    {
        var m = options.Margins ?? new Margins();
        return new Margins
        {
            Top = Inches(m.Top, options.Units),
            Right = Inches(m.Right, options.Units),
            Bottom = Inches(m.Bottom, options.Units),
            Left = Inches(m.Left, options.Units),
        };
    }

    /// <summary>The printer's configured default paper in inches, when the driver reports one.</summary>
    private (double W, double H)? DefaultPaper(string printer) =>
        _backend.GetDetails(printer).DefaultPaper is { } paper ? (paper.WidthIn, paper.HeightIn) : null;

    /// <summary>nearest keeps hard edges; cubic asks for smooth scaling, which bilinear gives;
    /// null lets the page choose per output.</summary>
    private static ScaleQuality? Quality(string? interpolation) => interpolation?.Trim().ToLowerInvariant() switch
    {
        null or "" => null,
        "nearest" => ScaleQuality.Nearest,
        "cubic" or "bilinear" => ScaleQuality.Bilinear,
        _ => throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown interpolation '{interpolation}'. Use nearest or cubic."),
    };

    private static string? Orientation(string? orientation) => orientation?.Trim().ToLowerInvariant() switch
    {
        null or "" or "auto" => null,
        "portrait" => "Portrait",
        "landscape" => "Landscape",
        _ => throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown orientation '{orientation}'. Use portrait, landscape or auto."),
    };

    private static string? ColorType(string? colorType) => colorType?.Trim().ToLowerInvariant() switch
    {
        null or "" or "default" => null,
        "color" or "colour" => "Color",
        "monochrome" or "grayscale" or "greyscale" or "blackwhite" => "Monochrome",
        _ => throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown colorType '{colorType}'. Use color or grayscale."),
    };

    /// <summary>
    /// A DEVMODE duplex number (1 one-sided, 2 long edge, 3 short edge), true or false, or
    /// "long"/"short"/"one-sided"; long-edge binding is the driver's "Vertical".
    /// </summary>
    private static string? Duplex(JsonElement? duplex) => duplex switch
    {
        { ValueKind: JsonValueKind.Number } n => n.TryGetInt32(out var mode) ? mode switch
        {
            1 => "OneSided",
            2 => "Vertical",
            3 => "Horizontal",
            _ => null,
        } : null,
        { ValueKind: JsonValueKind.True } => "Vertical",
        { ValueKind: JsonValueKind.False } => "OneSided",
        { ValueKind: JsonValueKind.String } s => s.GetString()!.Trim().ToLowerInvariant() switch
        {
            "long" or "long-edge" => "Vertical",
            "short" or "short-edge" => "Horizontal",
            "one-sided" or "simplex" or "none" or "" => "OneSided",
            var other => throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown duplex '{other}'. Use long, short or one-sided."),
        },
        _ => null,
    };
}
