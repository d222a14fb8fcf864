using RalmeRex.Core.Imaging;

namespace RalmeRex.Core.Printing;

/// <summary>Options for a pixel-graphics job.</summary>
public sealed record PixelJobOptions
{
    /// <summary>
    /// Required, so every job must be created with a name through an object initialiser.
    /// </summary>
    public required string JobName { get; init; }

    /// <summary>
    /// Defaults to one copy when not set.
    /// </summary>
    public int Copies { get; init; } = 1;

    /// <summary>Target paper size in inches (width × height, portrait orientation); <c>null</c> = keep printer default.</summary>
    public (double Width, double Height)? PaperSize { get; init; }

    /// <summary>"Portrait" or "Landscape"; <c>null</c> = printer default.</summary>
    public string? Orientation { get; init; }

    /// <summary>
    /// Defaults to the zero-initialised Margins value when not set.
    /// </summary>
    public Margins MarginsIn { get; init; }

    /// <summary>Whether the page is scaled to fit (default true).</summary>
    public bool ScaleContent { get; init; } = true;

    /// <summary>"Monochrome" or "Color"; <c>null</c> = printer default.</summary>
    public string? ColorType { get; init; }

    /// <summary>"OneSided", "Vertical" or "Horizontal"; <c>null</c> = printer default.</summary>
    public string? Duplex { get; init; }

    /// <summary>
    /// Null when not set; no default is applied here.
    /// </summary>
    public string? PaperSource { get; init; }

    /// <summary>A DEVMODE captured from the printer's own dialog; <c>null</c> = none.</summary>
    public byte[]? PresetDevMode { get; init; }

    /// <summary>Override target DPI; <c>null</c> = sensible default.</summary>
    public double? Dpi { get; init; }

    /// <summary>Cap on effective rendering DPI to keep render times bounded.</summary>
    public double MaxRenderDpi { get; init; } = 600;

    /// <summary>When set, convert each page to pure black/white.</summary>
    public MonoOptions? Monochrome { get; init; }

    /// <summary>When set, write the output there instead of sending to the printer.</summary>
    public string? OutputFile { get; init; }

    /// <summary>Turn a page that prints better sideways. On by default.</summary>
    public bool AutoRotate { get; init; } = true;

    /// <summary>Set the printed page to the document's own size, overriding <see cref="PaperSize"/>.</summary>
    public bool PaperFromDocument { get; init; }

    /// <summary>Whether the target is a label printer.</summary>
    public bool IsLabelPrinter { get; init; }

    /// <summary>Printing width per label, in inches, for thermal printers; <c>null</c> means unknown.</summary>
    public double? PrintheadWidthIn { get; init; }

    /// <summary>Hardware offset of the printable area from the physical page edge, in inches.</summary>
    public (double LeftIn, double TopIn) OffsetIn { get; init; }
}

/// <summary>Result of a pixel job.</summary>
public sealed record PixelResult(int JobId, int Pages, IReadOnlyList<string> Warnings);
