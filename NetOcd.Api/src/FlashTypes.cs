namespace NetOcd.Probes.CmsisDap;

/// <summary>The phase a FlashProgress report belongs to; the job log shows its lower-case name.</summary>
public enum FlashStage
{
    Erase,
    Program,
    Verify,
}

public sealed record FlashProgress(FlashStage Stage, long Completed, long Total, uint Address);

public sealed record FlashPhaseTimings(
    TimeSpan Connect,
    TimeSpan Analyze,
    TimeSpan Prepare,
    TimeSpan Erase,
    TimeSpan Program,
    TimeSpan Verify,
    TimeSpan Cleanup);

public sealed record FlashProgrammingResult(
    int ErasedSectors,
    long ProgrammedBytes,
    long VerifiedBytes,
    FlashPhaseTimings Timings);

/// <summary>What one erase call cleared: the whole chip, or the sector at Address.</summary>
public sealed record FlashEraseResult(bool ChipErase, uint Address, uint Size);

public enum MemoryAccessWidth
{
    Bits8 = 8,
    Bits16 = 16,
    Bits32 = 32,
}

public enum CortexMExecutionState
{
    Running,
    Halted,
    Sleeping,
    LockedUp,
    Reset,
}
