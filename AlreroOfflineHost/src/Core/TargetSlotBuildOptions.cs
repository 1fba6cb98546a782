/*
 * Groups the settings for building one target slot into an immutable record with value equality.
 */
namespace Alrero.Offline.Host.Core;

/// <summary>
/// Callers may omit the last six: scripts and auxiliary algorithms default to null, secure SWD
/// transport is on, start uses SwdReset, and double buffering stays enabled.
/// </summary>
public sealed record TargetSlotBuildOptions(
    uint TargetFirmwareMaxSize,
    string? FirmwareName,
    TargetPowerMode PowerMode,
    uint Baudrate,
    uint AllowedProgramCount,
    TargetCompletionAction CompletionAction,
    TargetEraseMode EraseMode,
    bool SmartProgram,
    TargetVerifyMode VerifyMode,
    TargetScriptBuildResult? PreProgramScript = null,
    IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult>? AuxiliaryAlgorithms = null,
    TargetScriptBuildResult? PostProgramScript = null,
    bool SecureSwdTransport = true,
    TargetStartAction StartAction = TargetStartAction.SwdReset,
    bool DisableDoubleBuffer = false);
