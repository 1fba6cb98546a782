namespace Alrero.Offline.Host.Core;

/// <summary>
/// Immutable address and width pair; records compare by value.
/// </summary>
public sealed record TargetScriptMemoryWrite(uint Address, byte Width);

/// <summary>
/// Record equality compares Image by array reference, not by contents.
/// </summary>
public sealed record TargetScriptBuildResult(
    byte[] Image,
    int InstructionCount,
    uint PayloadCrc32,
    uint InstructionDelayMs);
