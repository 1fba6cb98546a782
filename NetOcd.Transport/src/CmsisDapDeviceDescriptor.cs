/*
 * Holds one discovered CMSIS-DAP probe's USB identity, its transport label, and the path,
 * interface, endpoints and packet size used to open it.
 */
namespace NetOcd.Transport;

public sealed record CmsisDapDeviceDescriptor(
    string Manufacturer,
    string Product,
    string SerialNumber,
    ushort VendorId,
    ushort ProductId,
    string Transport,
    string DevicePath = "",
    int InterfaceNumber = -1,
    byte InEndpoint = 0,
    byte OutEndpoint = 0,
    int PacketSize = 64,
    bool UsesInterruptTransfers = false,
    string? UsbLocation = null);
