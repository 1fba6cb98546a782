/*
 * Flash warning over a range, holding a 32-bit start, 64-bit end, byte count and message.
 */
namespace NetOcd.Api;

public sealed record NetOcdFlashWarning(uint Address, ulong EndAddress, ulong ByteCount, string Message);
