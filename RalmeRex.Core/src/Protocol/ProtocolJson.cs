using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRex.Core.Protocol;

/// <summary>The serializer settings of the wire protocol.</summary>
public static class ProtocolJson
{
    /// <summary>
    /// camelCase names, case-insensitive on read, enums by name, and nulls left out so that a
    /// response carries either a result or an error.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}
