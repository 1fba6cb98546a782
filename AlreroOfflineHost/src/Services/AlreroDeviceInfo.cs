/*
 * Immutable records carrying a device's reported identity, the outcome of initializing it, and its
 * stored configuration.
 */
namespace Alrero.Offline.Host.Services;

/// <summary>
/// Mode defaults to "app"; Uid and TargetSlotLayoutVersion stay null unless supplied.
/// </summary>
public sealed record AlreroDeviceInfo(
    ushort ProtocolVersion,
    string Info,
    bool Initialized,
    uint NorFlashSizeBytes,
    string Mode = "app",
    string? Uid = null,
    uint? TargetSlotLayoutVersion = null);

public sealed record InitializationResult(
    AlreroDeviceInfo Device,
    int SlotCount,
    uint ConfigAddress,
    uint ConfigCrc32);

/// <summary>
/// JsonIgnore keeps CryptoNonceCounter out of System.Text.Json serialization, so a deserialized
/// config keeps the ulong.MaxValue default.
/// </summary>
public sealed record AlreroDeviceConfig(
    uint TargetFirmwareMaxSize,
    uint ItemSelect,
    uint NorFlashSize,
    uint WriteCount,
    int SectorIndex,
    int SlotCount,
    uint SlotSize,
    [property: System.Text.Json.Serialization.JsonIgnore] ulong CryptoNonceCounter = ulong.MaxValue);
