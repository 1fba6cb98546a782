/*
 * Records holding a CMSIS pack device name and a flash region start and size.
 */
namespace Alrero.Offline.Host.Core;

public sealed record CmsisPackDeviceInfo(string Name);
public sealed record CmsisFlashRegion(uint Start, uint Size);
