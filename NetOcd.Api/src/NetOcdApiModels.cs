/*
 * Immutable records carry the options and results of flash, erase and memory-read operations. The
 * flash result derives its total elapsed time and its programming throughput from the phase
 * timings of its programming result.
 */
using NetOcd.Formats;
using NetOcd.Probes.CmsisDap;

namespace NetOcd.Api;

public sealed record NetOcdFlashResult(
    string Target,
    string Core,
    string FirmwarePath,
    long ImageBytes,
    IReadOnlyList<PackMemory> FlashMemories,
    string Algorithm,
    int PlannedEraseSectors,
    int PlannedProgramPages,
    int UnchangedPages,
    FlashProgrammingResult Programming,
    IReadOnlyList<NetOcdFlashWarning> Warnings)
{
    /// <summary>
    /// Adds all seven phase timings, from Connect through Cleanup.
    /// </summary>
    public TimeSpan Elapsed =>
        Programming.Timings.Connect +
        Programming.Timings.Analyze +
        Programming.Timings.Prepare +
        Programming.Timings.Erase +
        Programming.Timings.Program +
        Programming.Timings.Verify +
        Programming.Timings.Cleanup;

    /// <summary>
    /// Uses only the Program phase time, so 65536 bytes programmed in 2 seconds gives 64 / 2 = 32
    /// KiB/s. It returns 0 when no bytes were programmed or that phase took no time, which avoids
    /// dividing by zero.
    /// </summary>
    public double ProgrammingSpeedKiBPerSecond =>
        Programming.ProgrammedBytes != 0 && Programming.Timings.Program > TimeSpan.Zero
            ? Programming.ProgrammedBytes / 1024.0 / Programming.Timings.Program.TotalSeconds
            : 0;
}

public sealed record NetOcdEraseOptions : NetOcdConnectionOptions
{
    public NetOcdEraseOptions()
    {
        // Defaults to true; an object initializer can still set it to false.
        ResetAfterErase = true;
    }

    public required string Target { get; init; }

    public required string PackPath { get; init; }

    public uint? SectorAddress { get; init; }

    public bool ResetAfterErase { get; init; }
}

public sealed record NetOcdEraseOperationResult(
    string Target,
    string Algorithm,
    FlashEraseResult Erase,
    TimeSpan Elapsed,
    TimeSpan Timeout);

public sealed record NetOcdMemoryReadResult(
    NetOcdProbeInfo Probe,
    byte AccessPort,
    uint AccessPortId,
    uint Address,
    MemoryAccessWidth Width,
    uint Value);
