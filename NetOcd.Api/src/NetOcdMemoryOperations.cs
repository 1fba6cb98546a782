/*
 * Immutable records reporting a memory write or a save of memory to a file, each tied to a probe
 * and access port.
 */
using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

/// <summary>
/// Carries the written value next to a read-back value so a caller can compare the two.
/// </summary>
public sealed record NetOcdMemoryWriteResult(
    NetOcdProbeInfo Probe,
    byte AccessPort,
    uint AccessPortId,
    uint Address,
    MemoryAccessWidth Width,
    uint WrittenValue,
    uint ReadBackValue);

public sealed record NetOcdMemorySaveResult(
    NetOcdProbeInfo Probe,
    byte AccessPort,
    uint AccessPortId,
    uint Address,
    int ByteCount,
    string OutputPath);
