/*
 * Init-only connection settings with defaults, so callers set only what differs; the flash options
 * record inherits all of them.
 */
using NetOcd.Abstractions;

namespace NetOcd.Api;

public record NetOcdConnectionOptions
{
    public string? ProbeUid { get; init; }

    public uint Frequency { get; init; } = 1_000_000;

    public bool UseTransferBlock { get; init; } = true;

    /// <summary>
    /// The default is computed from CortexM.ApAccessMask when the record is initialized.
    /// </summary>
    public byte AccessPort { get; init; } = CortexM.AccessPortNumberFromApAccessMask(CortexM.ApAccessMask);

    public TimeSpan OperationTimeout { get; init; } = TimeSpan.FromMinutes(5);
}
