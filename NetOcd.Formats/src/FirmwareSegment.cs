/*
 * Models firmware as address-tagged byte segments plus an optional start address.
 */
namespace NetOcd.Formats;

public sealed record FirmwareSegment(uint Address, byte[] Data)
{
    public ulong EndAddress => (ulong)Address + (uint)Data.Length;
}

public sealed record FirmwareImage(IReadOnlyList<FirmwareSegment> Segments, uint? StartAddress)
{
    public long TotalBytes => Segments.Sum(segment => (long)segment.Data.Length);
    /// <summary>
    /// Bounds come from the first and last segments, so they assume address-ordered segments.
    /// </summary>
    public uint? MinimumAddress => Segments.Count is 0 ? null : Segments[0].Address;
    public ulong? MaximumAddressExclusive => Segments.Count is 0 ? null : Segments[^1].EndAddress;
}
