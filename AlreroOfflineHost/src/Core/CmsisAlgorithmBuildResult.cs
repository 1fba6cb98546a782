/*
 * Records holding a built CMSIS flash algorithm package together with its flash and RAM address
 * ranges and page size.
 */
namespace Alrero.Offline.Host.Core;

public sealed record CmsisAlgorithmBuildResult(
    byte[] Package,
    string Device,
    string AlgorithmPath,
    uint FlashStart,
    uint FlashSize,
    uint PageSize,
    uint RamStart,
    uint RamSize,
    IReadOnlyList<CmsisFlashRegion> FlashRegions);

/// <summary>
/// Auxiliary variant without the device name or flash region list.
/// </summary>
public sealed record CmsisAuxiliaryAlgorithmBuildResult(
    byte[] Package,
    string AlgorithmPath,
    uint FlashStart,
    uint FlashSize,
    uint PageSize,
    uint RamStart,
    uint RamSize);
