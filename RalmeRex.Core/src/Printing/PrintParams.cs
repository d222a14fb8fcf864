using System.Text.Json;
using System.Text.Json.Serialization;
using RalmeRex.Core.Imaging;

namespace RalmeRex.Core.Printing;

/// <summary>
/// A print request: where it goes (<see cref="Printer"/>), how to print it
/// (<see cref="Options"/>) and what to print (<see cref="Data"/>).
/// </summary>
public sealed class PrintParams
{
    public PrinterTarget Printer { get; set; } = new();
    public PrintOptions Options { get; set; } = new();
    public List<PrintData> Data { get; set; } = new();
}

/// <summary>
/// Where the print goes: a printer name, an alias, a host (port 9100 unless given) or a file.
/// </summary>
public sealed class PrinterTarget
{
    public string? Name { get; set; }

    /// <summary>A protocol name for the printer, resolved against the alias map.</summary>
    public string? Alias { get; set; }

    public string? Host { get; set; }

    /// <summary>
    /// Null means 9100, as ToString shows; only ToString applies that default here.
    /// </summary>
    public int? Port { get; set; }

    /// <summary>Write to a file or device path instead — virtual printers and testing.</summary>
    public string? File { get; set; }

    /// <summary>
    /// Precedence when several are set: Name, then Alias, then Host, then File.
    /// </summary>
    public override string ToString() =>
        Name ?? (Alias is not null ? $"alias:{Alias}" : null)
        ?? (Host is not null ? $"{Host}:{Port ?? 9100}" : null)
        ?? File
        ?? "(none)";
}

/// <summary>Paper size in the job's units; null means the target's native default.</summary>
public sealed class PageSize
{
    public double Width { get; set; }

    public double Height { get; set; }
}

/// <summary>Page margins, one value per side.</summary>
public sealed class Margins
{
    public double Top { get; set; }

    public double Right { get; set; }

    public double Bottom { get; set; }

    public double Left { get; set; }
}

public sealed class PrintOptions
{
    public string? JobName { get; set; }

    /// <summary>Defaults to "in".</summary>
    public string Units { get; set; } = "in";

    public PageSize? Size { get; set; }

    public bool ScaleContent { get; set; } = true;

    /// <summary>0 = default, 90/180/270 = rotate.</summary>
    public int Rotation { get; set; }

    /// <summary>
    /// Custom converter accepts a single number or an object; see MarginsConverter.
    /// </summary>
    [JsonConverter(typeof(MarginsConverter))]
    public Margins? Margins { get; set; }

    /// <summary>portrait | landscape | auto.</summary>
    public string? Orientation { get; set; }

    public bool AutoRotate { get; set; } = true;

    public string? ColorType { get; set; }

    /// <summary>A number or a string such as "long"/"short", kept as raw JSON.</summary>
    public JsonElement? Duplex { get; set; }

    public bool WaitForCompletion { get; set; }

    /// <summary>
    /// Defaults to 1 and is not range-checked here; zero or negative values pass through unchanged.
    /// </summary>
    public int Copies { get; set; } = 1;

    public int TimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Upper limit for rasterizing; 600 unless the request says otherwise.
    /// </summary>
    public double MaxRenderDpi { get; set; } = 600;

    public double? Density { get; set; }

    /// <summary>The paper bin/tray to print from.</summary>
    public string? PaperSource { get; set; }

    /// <summary>pdf, image or auto.</summary>
    public string Datatype { get; set; } = "auto";

    /// <summary>Force rasterization. Null lets the agent decide.</summary>
    public bool? Rasterize { get; set; }

    /// <summary>Named bundle of stored preferences.</summary>
    public string? Preset { get; set; }

    public MonoSettings? Monochrome { get; set; }

    /// <summary>Target command language (escp, esc-pos, zpl, pclxl, pcl, tspl, epl, plain).</summary>
    public string? Encoding { get; set; }

    /// <summary>Printed-page selection, e.g. "1-3,5".</summary>
    public string? PageRanges { get; set; }

    /// <summary>nearest | cubic.</summary>
    public string? Interpolation { get; set; }

    /// <summary>Print position offset.</summary>
    public Offset? Offset { get; set; }
}

public sealed class Offset
{
    public double X { get; set; }

    public double Y { get; set; }
}

public sealed class MonoSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 0-255 grey level cut-off; 128 is the midpoint.
    /// </summary>
    public int Threshold { get; set; } = 128;

    public DitherMode Dither { get; set; }
}

/// <summary>
/// One thing to print:
///   Type:   "raw" | "url"            (else a local filesystem path)
///   Format: "command" | "pdf" | "image" | "png" | "jpg" | "gif" | "tiff" | "bmp"
///   Flavor: "plain" | "base64zip"    raw only
///   Data:   raw text/bytes, a base64 string, or a path/URL for url:/file
/// </summary>
public sealed class PrintData
{
    public string Type { get; set; } = "raw";

    [JsonIgnore]
    public bool IsRaw => Type.Equals("raw", StringComparison.OrdinalIgnoreCase);

    public string Format { get; set; } = "command";

    public string Flavor { get; set; } = "plain";

    public string Data { get; set; } = "";

    public DataOptions? Options { get; set; }
}

/// <summary>Per-object overrides.</summary>
public sealed class DataOptions
{
    public string? Language { get; set; }

    /// <summary>Inline origin, printed verbatim into the command stream.</summary>
    public int X { get; set; }

    public int Y { get; set; }

    public double? DotDensity { get; set; }

    public double? PageWidth { get; set; }

    public double? PageHeight { get; set; }

    public int? Threshold { get; set; }

    public DitherMode? Dither { get; set; }

    public bool Invert { get; set; }

    public int Rotation { get; set; }

    public string? Compression { get; set; }

    /// <summary>Raw plain text: whether to inject this language's page-top and page-bottom
    /// routines. Null lets the language decide.</summary>
    public bool? Trim { get; set; }

    /// <summary>Raw plain text: whether to append this language's end-of-document cut routine.</summary>
    public bool? Cut { get; set; }

    public double? GapMm { get; set; }

    public string? Encoding { get; set; }

    public string? LineEndings { get; set; }

    public string? PageRanges { get; set; }
}
