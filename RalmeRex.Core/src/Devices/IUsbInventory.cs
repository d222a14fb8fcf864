using System.Collections.Generic;

namespace RalmeRex.Core.Devices;

/// <summary>Read boundary for enumerating connected USB devices.</summary>
public interface IUsbInventory
{
    IReadOnlyList<UsbDeviceInfo> List();
}
