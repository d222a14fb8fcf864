/*
 * Converts Margins to and from JSON. Read accepts either a bare number, applied to all four sides,
 * or an object whose side names match in any letter case. Write always emits the object shape, so
 * a value read as 5 is written back as {top,right,bottom,left}.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalmeRex.Core.Printing;

/// <summary>Accepts both shapes on the wire: a single number for all four sides, or {top,right,bottom,left}.</summary>
public sealed class MarginsConverter : JsonConverter<Margins?>
{
    public override Margins? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;

        if (reader.TokenType == JsonTokenType.Number)
        {
            var all = reader.GetDouble();
            return new Margins { Top = all, Right = all, Bottom = all, Left = all };
        }

        var m = new Margins();
        // Any token other than null or a number is parsed as an object. Unrecognised property
        // names are ignored and missing sides stay 0, so {"Top":5} gives Top 5 and the other sides
        // 0.
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            var value = p.Value.GetDouble();
            switch (p.Name.ToLowerInvariant())
            {
                case "top": m.Top = value; break;
                case "right": m.Right = value; break;
                case "bottom": m.Bottom = value; break;
                case "left": m.Left = value; break;
            }
        }
        return m;
    }

    public override void Write(Utf8JsonWriter writer, Margins? value, JsonSerializerOptions options)
    {
        // Always the object shape on output.
        JsonSerializer.Serialize(writer, new { value!.Top, value.Right, value.Bottom, value.Left }, options);
    }
}
