/*
 * Result codes stored in one byte, numbered from zero with Ok first.
 */
namespace Alrero.Offline.Host.Core;

public enum AlreroStatus : byte
{
    Ok,
    Failed,
    BadCommand,
    BadLength,
    BadCrc,
    OutOfRange,
    Busy,
    SequenceConflict,
    NotInitialized,
    Timeout,
    Authorization,
}
