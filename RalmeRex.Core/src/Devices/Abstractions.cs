using System.Text.Json.Nodes;

namespace RalmeRex.Core.Devices;

/// <summary>One connected USB device as the inventory reports it.</summary>
public sealed record UsbDeviceInfo(string VendorId, string ProductId, string Description, string Service);

/// <summary>
/// Outbound transport for a device client.
/// </summary>
public interface IDeviceClient
{
    /// <summary>The client's identity.</summary>
    string Id { get; }

    /// <summary>Push an event to the client.</summary>
    void SendEvent(string name, JsonNode? data);
}
