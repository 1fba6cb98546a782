namespace Alrero.Offline.Host.Core;

/// <summary>
/// STAND-IN for the target-side CRC-32 analyzer that the Alrero programmer runs on the target. The
/// real machine code is not part of this source; these Thumb bytes (BKPT #0, NOP) stop the core at
/// once. The length stays a multiple of 4, as the package layout expects.
/// </summary>
internal static class Crc32TargetStub
{
    public static readonly byte[] Bytes = [0x00, 0xBE, 0x00, 0xBF];
}
