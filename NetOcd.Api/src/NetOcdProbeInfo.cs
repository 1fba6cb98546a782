/*
 * Immutable probe description in which the USB location is optional and defaults to null.
 */
namespace NetOcd.Api;

public sealed record NetOcdProbeInfo(
    string UniqueId,
    string Vendor,
    string Product,
    ushort VendorId,
    ushort ProductId,
    string Transport,
    string? UsbLocation = null);
