/*
 * Decides which firmware bytes the device's Flash can hold and which pack algorithm writes them.
 * Create splits each segment along the Flash memories, setting aside bytes outside all of them as
 * skipped ranges. It then keeps only the memories the mapped data touches and picks an algorithm
 * whose range covers every mapped segment, preferring one marked default.
 */
namespace NetOcd.Formats;

public sealed record SkippedFirmwareRange(uint Address, int ByteCount)
{
    /// <summary>
    /// Widened to ulong so a range ending at the top of the 32-bit space does not wrap to zero.
    /// </summary>
    public ulong EndAddress => (ulong)Address + (uint)ByteCount;
}

public sealed record FlashPlan(
    PackDevice Device,
    IReadOnlyList<PackMemory> FlashMemories,
    PackAlgorithm Algorithm,
    FirmwareImage Image,
    IReadOnlyList<SkippedFirmwareRange> SkippedRanges)
{
    public static FlashPlan Create(PackDevice device, FirmwareImage image)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(image);
        if (image.Segments.Count == 0) throw new InvalidOperationException("The firmware image contains no data.");
        var memories = device.Memories.Where(memory => memory.IsFlash).OrderBy(memory => memory.Start).ToList();
        if (memories.Count == 0) throw new InvalidOperationException($"Device '{device.Name}' has no program Flash memory.");

        var mapped = new List<FirmwareSegment>();
        var skipped = new List<SkippedFirmwareRange>();
        foreach (var segment in image.Segments) SplitByFlashMap(segment, memories, mapped, skipped);
        if (mapped.Count == 0) throw new InvalidOperationException($"Firmware image has no data mapped to Flash memory for '{device.Name}'.");
        var mappedImage = new FirmwareImage(mapped, image.StartAddress);

        // A memory counts when any mapped segment overlaps it; the operation plan later resolves
        // page addresses and checks sectors against only these.
        var relevantMemories = memories.Where(memory =>
            mappedImage.Segments.Any(segment =>
                segment.Address < (ulong)memory.Start + memory.Size &&
                segment.EndAddress > memory.Start)).ToList();

        var candidates = device.Algorithms.Where(algorithm =>
        {
            var end = (ulong)algorithm.Start + algorithm.Size;
            return mappedImage.Segments.All(segment => segment.Address >= algorithm.Start && segment.EndAddress <= end);
        }).ToList();
        // Among algorithms covering the whole mapped image, a default one wins, otherwise the
        // first in the device's order.
        var selected = candidates.FirstOrDefault(algorithm => algorithm.IsDefault)
            ?? candidates.FirstOrDefault()
            ?? throw new InvalidOperationException($"No Flash algorithm for '{device.Name}' covers the firmware image.");
        return new FlashPlan(device, relevantMemories, selected, mappedImage, skipped);
    }

    /// <summary>
    /// Cuts a segment into consecutive chunks, each either inside one Flash memory or in the gap
    /// before the next. For segment 0x1000-0x3000 and a single memory 0x2000-0x2800, it yields
    /// skipped 0x1000-0x2000, mapped 0x2000-0x2800, then skipped 0x2800-0x3000, where no later
    /// memory exists and the segment end bounds the gap.
    /// </summary>
    private static void SplitByFlashMap(
        FirmwareSegment segment,
        IReadOnlyList<PackMemory> memories,
        ICollection<FirmwareSegment> mapped,
        ICollection<SkippedFirmwareRange> skipped)
    {
        ulong cursor = segment.Address;
        while (cursor < segment.EndAddress)
        {
            var memory = memories.FirstOrDefault(candidate =>
                cursor >= candidate.Start && cursor < (ulong)candidate.Start + candidate.Size);
            var nextMemoryStart = memories.Where(candidate => candidate.Start > cursor)
                .Select(candidate => (ulong)candidate.Start)
                .DefaultIfEmpty(segment.EndAddress)
                .Min();
            var chunkEnd = memory is null
                ? Math.Min(segment.EndAddress, nextMemoryStart)
                : Math.Min(segment.EndAddress, (ulong)memory.Start + memory.Size);
            var count = checked((int)(chunkEnd - cursor));
            if (memory is null) skipped.Add(new SkippedFirmwareRange((uint)cursor, count));
            else
            {
                var bytes = new byte[count];
                // The source offset is relative to the segment's data, because the cursor is an
                // absolute address.
                Buffer.BlockCopy(segment.Data, checked((int)(cursor - segment.Address)), bytes, 0, count);
                mapped.Add(new FirmwareSegment((uint)cursor, bytes));
            }
            cursor = chunkEnd;
        }
    }
}
