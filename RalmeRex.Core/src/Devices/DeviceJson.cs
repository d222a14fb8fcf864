/*
 * Serializes any value to a JSON node using the protocol's shared serializer options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalmeRex.Core.Protocol;

namespace RalmeRex.Core.Devices;

public static class DeviceJson
{
    public static JsonNode? ToJson<T>(T value) => JsonSerializer.SerializeToNode(value, ProtocolJson.Options);
}
