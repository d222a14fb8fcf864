using System.Text.Json.Serialization;

namespace RalmeRex.Core.Imaging;

/// <summary>Dithering modes for 1-bit output.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DitherMode>))]
public enum DitherMode
{
    /// <summary>
    /// None sends the image to 1-bit output without any dithering.
    /// </summary>
    None,
    FloydSteinberg,
    Atkinson,
    Ordered,
}

/// <summary>Resampling quality for 1-bit scaling.</summary>
public enum ScaleQuality
{
    /// <summary>
    /// Nearest keeps hard pixel edges; Bilinear blends neighboring pixels; Area averages every
    /// source pixel an output pixel covers, for downscaling photos.
    /// </summary>
    Nearest,
    Bilinear,
    Area,
}
