namespace Alrero.Offline.Host.Services;

/// <summary>
/// Metadata for a single slot.
/// </summary>
public sealed record AlreroSlotInfo(
    int Index,
    uint Address,
    string State,
    string FirmwareName,
    uint FirmwareSize,
    uint FirmwareCrc32,
    uint FirmwareStartAddress,
    uint AlgorithmSize,
    uint AlgorithmCrc32,
    uint LayoutVersion = 0,
    int PreProgramInstructionCount = 0,
    uint PreProgramScriptCrc32 = 0,
    uint PreProgramInstructionDelayMs = 0,
    int PostProgramInstructionCount = 0,
    uint EncryptionType = 0,
    uint EncryptionKeyId = 0);

/// <summary>
/// Device layout: the device info, its config and the slots.
/// </summary>
public sealed record AlreroDeviceLayout(
    AlreroDeviceInfo Device,
    AlreroDeviceConfig Config,
    IReadOnlyList<AlreroSlotInfo> Slots);

/// <summary>Per-slot result of a full programming pass.</summary>
public sealed record SlotProgramResult(
    int SlotIndex,
    uint SlotAddress,
    uint SlotSize,
    uint SlotCrc32,
    double ConfigReadMs,
    double EraseMs,
    double WriteMs,
    double CrcComputeMs,
    double VerifyMs,
    int WriteRequests,
    int WrittenBytes);
