namespace Alrero.Offline.Host.Core;

/// <summary>
/// A built target slot image and the values its info and runtime areas carry. Record equality
/// compares Image by reference.
/// </summary>
public sealed record TargetSlotBuildResult(
    byte[] Image,
    uint FirmwareStartAddress,
    int FirmwareSize,
    uint FirmwareCrc32,
    int AlgorithmSize,
    uint AlgorithmCrc32,
    uint InfoCrc32,
    int ImageSize,
    int SegmentCount,
    int IgnoredBytes,
    TargetEraseMode EraseMode,
    bool SmartProgram,
    TargetVerifyMode VerifyMode,
    TargetCompletionAction CompletionAction,
    uint LayoutVersion,
    int PreProgramInstructionCount,
    uint PreProgramScriptCrc32,
    uint PreProgramInstructionDelayMs,
    int PostProgramInstructionCount,
    uint PostProgramScriptCrc32,
    uint PostProgramInstructionDelayMs,
    TargetStartAction StartAction,
    bool DoubleBufferEnabled);
