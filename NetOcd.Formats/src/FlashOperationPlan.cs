/*
 * Turns a flash plan and an algorithm's device geometry into sorted page writes and sector erases.
 * Create copies every firmware byte into pages aligned to their Flash memory, then walks each
 * segment sector by sector to collect unique erase ranges. FilterToChangedPages narrows a built
 * plan to the sectors holding changed pages.
 */
namespace NetOcd.Formats;

public sealed record FlashOperationPlan(
    IReadOnlyList<FlashEraseOperation> EraseOperations,
    IReadOnlyList<FlashProgramOperation> ProgramOperations)
{
    /// <summary>
    /// Keeps each erase whose sector contains any changed page address, then every page write
    /// starting inside a kept sector, since erasing also wipes that sector's unchanged pages. An
    /// empty set yields an empty plan.
    /// </summary>
    public FlashOperationPlan FilterToChangedPages(IReadOnlySet<uint> changedPageAddresses)
    {
        ArgumentNullException.ThrowIfNull(changedPageAddresses);
        var changedSectors = EraseOperations
            .Where(erase => changedPageAddresses.Any(address =>
                address >= erase.Address &&
                address < (ulong)erase.Address + erase.Size))
            .ToList();
        var programs = ProgramOperations
            .Where(program => changedSectors.Any(erase =>
                program.Address >= erase.Address &&
                program.Address < (ulong)erase.Address + erase.Size))
            .ToList();
        return new FlashOperationPlan(changedSectors, programs);
    }

    public static FlashOperationPlan Create(FlashPlan plan, FlashAlgorithmImage algorithm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(algorithm);
        // A zero page size would divide by zero below, and an empty sector map leaves FindSector
        // nothing to match.
        if (algorithm.Device.PageSize == 0 || algorithm.Device.Sectors.Count == 0)
            throw new InvalidOperationException("The FLM has no usable page or sector geometry.");

        var pageSize = algorithm.Device.PageSize;
        var pages = new SortedDictionary<uint, (byte[] Data, bool[] Mask)>();
        foreach (var segment in plan.Image.Segments)
        {
            for (var index = 0; index < segment.Data.Length; index++)
            {
                var address = checked(segment.Address + (uint)index);
                var memory = FindFlashMemory(plan.FlashMemories, address);
                // Pages align to the containing memory's start, not to zero: with memory at
                // 0x08000000 and 0x100 pages, address 0x08000123 falls in page 0x08000100 at
                // offset 0x23.
                var absolutePageAddress = memory.Start + ((address - memory.Start) / pageSize * pageSize);
                if (!pages.TryGetValue(absolutePageAddress, out var page))
                {
                    // A new page starts fully erased with an all-false mask, so bytes the image
                    // never sets are written as the erased value.
                    page = (
                        Enumerable.Repeat(algorithm.Device.ErasedValue, checked((int)pageSize)).ToArray(),
                        new bool[pageSize]);
                    pages.Add(absolutePageAddress, page);
                }
                var offset = checked((int)(address - absolutePageAddress));
                page.Data[offset] = segment.Data[index];
                page.Mask[offset] = true;
            }
        }

        // The last argument counts only the bytes the image actually supplied.
        var programs = pages.Select(pair => new FlashProgramOperation(
            pair.Key,
            pair.Value.Data,
            pair.Value.Mask.Count(present => present))).ToList();

        var erases = new SortedDictionary<uint, uint>();
        foreach (var segment in plan.Image.Segments)
        {
            var cursor = segment.Address;
            while (cursor < segment.EndAddress)
            {
                var sector = FindSector(algorithm.Device, cursor);
                var absoluteSector = checked(algorithm.Device.StartAddress + sector.Address);
                if (!IsRangeInFlash(plan.FlashMemories, absoluteSector, sector.Size))
                    throw new InvalidOperationException(
                        $"FLM sector 0x{absoluteSector:X8}-0x{(ulong)absoluteSector + sector.Size - 1:X8} " +
                        "is not contained in device Flash memory.");
                // Assigning by key records a sector shared by several segments once.
                erases[absoluteSector] = sector.Size;
                var next = (ulong)absoluteSector + sector.Size;
                // A sector ending at the top of the 32-bit space would wrap the cursor to zero and
                // loop forever, so the walk stops.
                if (next > uint.MaxValue) break;
                cursor = (uint)next;
            }
        }
        return new FlashOperationPlan(
            erases.Select(pair => new FlashEraseOperation(pair.Key, pair.Value)).ToList(),
            programs);
    }

    private static PackMemory FindFlashMemory(IReadOnlyList<PackMemory> memories, uint address) =>
        memories.FirstOrDefault(memory => address >= memory.Start && address < (ulong)memory.Start + memory.Size)
        ?? throw new InvalidOperationException(
            $"Address 0x{address:X8} is not mapped to device Flash memory.");

    private static bool IsRangeInFlash(IReadOnlyList<PackMemory> memories, uint address, uint size) =>
        memories.Any(memory => address >= memory.Start &&
            (ulong)address + size <= (ulong)memory.Start + memory.Size);

    private static FlashSector FindSector(FlashDeviceDescriptor device, uint absoluteAddress)
    {
        if (absoluteAddress < device.StartAddress ||
            absoluteAddress >= (ulong)device.StartAddress + device.Size)
            throw new InvalidOperationException(
                $"Address 0x{absoluteAddress:X8} is outside the FLM device range.");
        var offset = absoluteAddress - device.StartAddress;
        // Each entry marks where a run of equal-size sectors begins; the last one at or below the
        // offset covers it, and the offset is rounded down within that run. With entries 0x0 (size
        // 0x4000) and 0x10000 (size 0x10000), offset 0x9000 gives sector 0x8000 of size 0x4000,
        // relative to the device start.
        var sector = device.Sectors.OrderBy(item => item.Address).ToList()
            .LastOrDefault(candidate => candidate.Address <= offset)
            ?? throw new InvalidOperationException(
                $"The FLM sector map does not cover address 0x{absoluteAddress:X8}.");
        return new FlashSector(sector.Size, sector.Address + ((offset - sector.Address) / sector.Size * sector.Size));
    }
}
