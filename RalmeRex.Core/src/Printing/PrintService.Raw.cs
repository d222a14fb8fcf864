using RalmeRex.Core.Imaging;
using RalmeRex.Core.Languages;
using RalmeRex.Core.Protocol;
using RalmeRex.Core.Security;

namespace RalmeRex.Core.Printing;

/// <summary>The raw half of the print router: commands and graphics encoded in a printer language.</summary>
public sealed partial class PrintService
{
    /// <summary>ESC/POS page top: ESC @ resets the printer.</summary>
    private static readonly byte[] EscPosInit = [0x1B, 0x40];

    /// <summary>ESC/POS end of document: GS V 66 0 feeds to the cutter and cuts.</summary>
    private static readonly byte[] EscPosCut = [0x1D, 0x56, 0x42, 0x00];

    /// <summary>Builds one raw job from every item and sends it to the printer's queue, a network
    /// host or a file.</summary>
    private async Task<PrintOutcome> PrintRawAsync(PrintParams request, Target target, TrustPolicy policy,
        PrintContext context, List<string> warnings, CancellationToken ct)
    {
        var options = request.Options;
        var profile = target.Printer is { } installed ? ProfileFor(installed) : null;
        var settings = target.Printer is { } withSettings ? _settings.Get(withSettings.Name) : null;

        using var job = new MemoryStream();
        var language = PrinterLanguage.Unknown;
        var pages = 0;
        foreach (var item in request.Data)
        {
            var format = FormatOf(item, options);
            PrinterLanguage used;
            if (format == "command")
            {
                var data = await _loader.LoadBytesAsync(item, null, policy, context, ct).ConfigureAwait(false);
                used = Command(item, data, profile, options, job, warnings);
            }
            else
            {
                (used, var encoded) = await GraphicsAsync(item, format, profile, settings, options, target, job, warnings, policy, context, ct)
                    .ConfigureAwait(false);
                pages += encoded;
            }
            if (language == PrinterLanguage.Unknown)
            {
                language = used;
            }
        }

        var payload = job.ToArray();
        var languageName = language == PrinterLanguage.Unknown ? null : language.ToString().ToLowerInvariant();
        var timeout = TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSeconds));
        if (target.Host is { } host)
        {
            var sent = await _network.SendAsync(host, target.Port, payload, timeout, ct).ConfigureAwait(false);
            return new PrintOutcome(target.ToString(), "raw-tcp", [], pages, sent, languageName, "sent", warnings);
        }

        if (target.Printer is not { } printer)
        {
            // A bare file target has no queue in between: the bytes are the file.
            await WriteFileAsync(target.File!, payload, ct).ConfigureAwait(false);
            return new PrintOutcome(target.File!, "raw-file", [], pages, payload.Length, languageName, "written", warnings);
        }

        // With a file beside the printer, the spooler writes the printer's job into it.
        var spooled = await _backend.SendRawAsync(printer.Name, payload, new RawSendOptions(JobName(options), "auto", target.File, timeout), ct)
            .ConfigureAwait(false);
        var status = target.File is not null ? "written" : "spooled";
        if (options.WaitForCompletion)
        {
            status = await WaitAsync(printer.Name, spooled.JobId, target.File is not null, options.TimeoutSeconds, warnings, ct)
                .ConfigureAwait(false);
        }
        return new PrintOutcome(printer.Name, target.File is not null ? "raw-file" : "raw", [spooled.JobId], pages,
            spooled.BytesSent, languageName, status, warnings);
    }

    /// <summary>
    /// Appends one command item, options.Copies times, and returns its language: the one stated
    /// by the item (else by options.Encoding), else what the data looks like, else the printer's.
    /// </summary>
    /// <remarks>
    /// Trim and cut add the language's own page-top and cut routines where it has ones to add
    /// (ESC/POS); other languages set these inside their commands.
    /// </remarks>
    private static PrinterLanguage Command(PrintData item, byte[] data, PrinterProfile? profile, PrintOptions options, Stream job, List<string> warnings)
    {
        var stated = PrinterLanguages.Parse(item.Options?.Language ?? options.Encoding);
        var sniffed = PrinterLanguages.Sniff(data);
        var language = stated != PrinterLanguage.Unknown ? stated
            : sniffed != PrinterLanguage.Unknown ? sniffed
            : profile?.RawLanguage ?? PrinterLanguage.Unknown;

        if (profile is { RawLanguage: not PrinterLanguage.Unknown and var expected } && sniffed != PrinterLanguage.Unknown && sniffed != expected)
        {
            warnings.Add($"The data looks like {sniffed}, but the printer is set up for {expected}.");
        }
        if (language == PrinterLanguage.Tspl && DataLoader.HasBareLineFeed(data))
        {
            warnings.Add("TSPL commands end in CRLF, but this data has bare line feeds; set lineEndings to crlf if the printer ignores them.");
        }

        var escPos = language == PrinterLanguage.EscPos;
        if (!escPos && (item.Options?.Trim == true || item.Options?.Cut == true))
        {
            warnings.Add($"trim and cut are not added to {language} commands; set them in the commands.");
        }
        for (var copy = 0; copy < Math.Max(1, options.Copies); copy++)
        {
            if (escPos && item.Options?.Trim == true)
            {
                job.Write(EscPosInit);
            }
            job.Write(data);
            if (escPos && item.Options?.Cut == true)
            {
                job.Write(EscPosCut);
            }
        }
        return language;
    }

    /// <summary>
    /// Renders a pdf, image or html item at the printer's density and head width, makes it 1-bit
    /// and appends it encoded in the printer's language; returns the language and the pages added.
    /// </summary>
    private async Task<(PrinterLanguage Language, int Pages)> GraphicsAsync(PrintData item, string format, PrinterProfile? profile,
        PrinterSettings? settings, PrintOptions options, Target target, Stream job, List<string> warnings,
        TrustPolicy policy, PrintContext context, CancellationToken ct)
    {
        var opts = item.Options ?? new DataOptions();
        var stated = PrinterLanguages.Parse(opts.Language ?? options.Encoding);
        var language = stated != PrinterLanguage.Unknown ? stated : profile?.RawLanguage ?? PrinterLanguage.Unknown;
        if (!GraphicsEncoders.Supports(language))
        {
            throw new ProtocolException(ErrorCodes.Unsupported, language == PrinterLanguage.Unknown
                ? $"The language of {target} is unknown: set options.language, or the printer's language in printers.json, or print as pixel."
                : $"Images cannot be encoded in {language}; print as pixel through the driver instead.");
        }

        var dpi = (int)Math.Round(opts.DotDensity ?? options.Density ?? profile?.Dpi ?? PrinterLanguages.DefaultDpi);
        double? pageW = opts.PageWidth is { } w ? Inches(w, options.Units) : options.Size is { } size ? Inches(size.Width, options.Units) : null;
        double? pageH = opts.PageHeight is { } h ? Inches(h, options.Units) : options.Size is { } size2 ? Inches(size2.Height, options.Units) : null;
        var head = profile?.PrintheadDots;
        (double, double)? htmlBox = pageW is { } bw && pageH is { } bh ? (bw, bh) : null;

        var open = new List<IDisposable>();
        try
        {
            var document = await OpenPagesAsync(item, format, htmlBox, MarginsIn(options), Quality(options.Interpolation), policy, context, open, ct)
                .ConfigureAwait(false);
            var rotation = opts.Rotation != 0 ? opts.Rotation : options.Rotation;
            // Saved offsets and the request's offset both shift the image; ^FO and its kin take no
            // negative origin, so a left or upward shift stops at the edge.
            var shiftX = (int)Math.Round(((settings?.OffsetXmm ?? 0) / 25.4 + Inches(options.Offset?.X ?? 0, options.Units)) * dpi);
            var shiftY = (int)Math.Round(((settings?.OffsetYmm ?? 0) / 25.4 + Inches(options.Offset?.Y ?? 0, options.Units)) * dpi);
            var mono = new MonoOptions
            {
                Threshold = opts.Threshold ?? options.Monochrome?.Threshold ?? 128,
                Dither = opts.Dither ?? options.Monochrome?.Dither ?? DitherMode.None,
                Invert = opts.Invert,
            };
            var compression = opts.Compression is null ? ZplCompression.Z64
                : Enum.TryParse<ZplCompression>(opts.Compression, ignoreCase: true, out var parsed) ? parsed
                : throw new ProtocolException(ErrorCodes.BadRequest, $"Unknown compression '{opts.Compression}'. Use z64, acs or hex.");

            var picked = Pick(opts.PageRanges ?? options.PageRanges, document.Count);
            foreach (var index in picked)
            {
                IPageSource page = rotation % 360 != 0 ? new RotatedPage(document[index], rotation) : document[index];
                var (naturalW, naturalH) = page.NaturalSize;
                // Scaling fits the page into the requested size; without it, one inch stays one inch.
                var scale = options.ScaleContent ? Math.Min((pageW ?? naturalW) / naturalW, (pageH ?? naturalH) / naturalH) : 1;
                var width = Math.Max(1, (int)Math.Round(naturalW * scale * dpi));
                var height = Math.Max(1, (int)Math.Round(naturalH * scale * dpi));
                if (head is { } dots && width > dots)
                {
                    if (options.ScaleContent)
                    {
                        height = Math.Max(1, (int)Math.Round((double)height * dots / width));
                        width = dots;
                    }
                    else
                    {
                        warnings.Add($"Page {index + 1} is {width} dots wide, wider than the {dots}-dot printhead: its right edge is cut off.");
                    }
                }

                var bitmap = Monochrome.Convert(page.Render(width, height, forMonochrome: true), mono);
                int x = Math.Max(0, opts.X + shiftX), y = Math.Max(0, opts.Y + shiftY);
                // Trimming (the default) sends only the ink, moved to where it sat on the page.
                if (opts.Trim ?? true)
                {
                    (bitmap, var left, var top) = ImageOps.TrimWhite(bitmap);
                    x += left;
                    y += top;
                }

                job.Write(GraphicsEncoders.Encode(language, bitmap, new LabelLayout
                {
                    X = x,
                    Y = y,
                    Copies = options.Copies,
                    LabelWidthDots = pageW is { } labelW ? (int)Math.Round(labelW * dpi) : width,
                    LabelHeightDots = pageH is { } labelH ? (int)Math.Round(labelH * dpi) : height,
                    Dpi = dpi,
                    ZplCompression = compression,
                    GapMm = opts.GapMm,
                    Cut = opts.Cut ?? true,
                }));
            }
            return (language, picked.Count);
        }
        finally
        {
            foreach (var document in open)
            {
                document.Dispose();
            }
        }
    }

    /// <summary>Writes a raw job into a file or device path; a failed write is print_failed.</summary>
    private static async Task WriteFileAsync(string path, byte[] data, CancellationToken ct)
    {
        try
        {
            await File.WriteAllBytesAsync(path, data, ct).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new ProtocolException(ErrorCodes.PrintFailed, $"Could not write to {path}: {error.Message}", error);
        }
    }
}
