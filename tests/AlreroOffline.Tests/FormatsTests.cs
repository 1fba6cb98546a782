/*
 * Exercises the format and planning layer that turns a device description and a firmware image
 * into flash work. It covers Intel HEX parsing, CMSIS pack device lookup, ELF flash algorithm
 * reading, choosing an algorithm, building page-level erase and program operations, and laying out
 * an algorithm in RAM. Most inputs are built in memory or in a temporary zip. The ELF test instead
 * reads the file at StandIn.FlmPath. The shared Flash and Ram memories and the Algorithm helper
 * feed the planning tests, and FlashPlan output is passed straight into FlashOperationPlan.
 */
using System.IO.Compression;
using System.Text;
using NetOcd.Formats;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class FormatsTests
{
    /// <summary>
    /// Flash and Ram differ in id, address range and the last flag. Passing Flash where the load
    /// plan expects a RAM memory is rejected further down.
    /// </summary>
    private static readonly PackMemory Flash = new("IROM1", 0x0800_0000, 0x2000, true, true);
    private static readonly PackMemory Ram = new("IRAM1", 0x2000_0000, 0x1000, true, false);

    [Fact]
    public void IntelHexReaderMergesRecordsIntoSegmentsAndRejectsBadFiles()
    {
        // The first record sets the upper address half to 0x0800. The four data bytes therefore
        // land at 0x08000000, and the two bytes at offset 8 start a second segment because offsets
        // 4 to 7 are absent. The type-05 record gives the start address 0x08000001, and 4 + 2 = 6
        // bytes in all.
        var image = IntelHexReader.Read(new StringReader(":020000040800F2\n:0400000001020304F2\n:02000800AABB91\n:0400000508000001EE\n:00000001FF\n"));
        Assert.Equal([0x0800_0000u, 0x0800_0008u], image.Segments.Select(segment => segment.Address));
        Assert.Equal(0x0800_0001u, image.StartAddress);
        Assert.Equal(6, image.TotalBytes);

        // Each bad input breaks one rule: a checksum wrong in its last digit, two one-byte records
        // putting different values at address 0, and data with no closing type-01 record.
        Assert.Contains("checksum", Assert.Throws<FormatException>(() => IntelHexReader.Read(new StringReader(":0400000001020304F3\n:00000001FF\n"))).Message);
        Assert.Contains("Conflicting", Assert.Throws<FormatException>(() => IntelHexReader.Read(new StringReader(":0100000001FE\n:0100000002FD\n:00000001FF\n"))).Message);
        Assert.Contains("end-of-file", Assert.Throws<FormatException>(() => IntelHexReader.Read(new StringReader(":0100000001FE\n"))).Message);
    }

    [Fact]
    public void CmsisPackReaderFindsDevicesWithInheritedMemoriesAndReadsTheAlgorithm()
    {
        // The reader takes a path, so the pack is written to disk under a GUID name and deleted in
        // the finally block.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pack");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // The family supplies the core, IRAM1 and the default algorithm, which its devices and
            // variants inherit, and CHIP-A adds IROM1. The devices SAME and same differ only in
            // case.
            Write(archive, "Vendor.Pack.pdsc", """
                <package><devices><family Dfamily="F">
                  <processor Dcore="Cortex-M0"/>
                  <memory id="IRAM1" start="0x20000000" size="0x1000"/>
                  <algorithm name="Flash\A.FLM" start="0x08000000" size="0x2000" default="1"/>
                  <device Dname="CHIP-A"><memory id="IROM1" start="0x08000000" size="0x2000"/>
                    <variant Dvariant="CHIP-A1"/></device>
                  <device Dname="SAME"/><device Dname="same"/>
                </family></devices></package>
                """);
            Write(archive, "Flash/A.FLM", "flm");
        }
        try
        {
            // Lookup matches the variant name without regard to case and returns its own spelling.
            // The family memory comes before the device's own memory in the result.
            var device = CmsisPackReader.FindDevice(path, "chip-a1");
            Assert.Equal("CHIP-A1", device.Name);
            Assert.Equal("Cortex-M0", device.Core);
            Assert.Equal(["IRAM1", "IROM1"], device.Memories.Select(memory => memory.Id));
            // The pdsc names the algorithm with a backslash but the zip entry uses a slash, so the
            // reader has to map one to the other to return the entry bytes.
            Assert.Equal("flm", Encoding.ASCII.GetString(CmsisPackReader.ReadAlgorithm(path, device.Algorithms.Single().Name)));
            Assert.Throws<KeyNotFoundException>(() => CmsisPackReader.FindDevice(path, "CHIP-B"));
            // Two devices that match case-insensitively raise FormatException instead of one being
            // picked.
            Assert.Throws<FormatException>(() => CmsisPackReader.FindDevice(path, "SAME"));
            Assert.Throws<KeyNotFoundException>(() => CmsisPackReader.ReadAlgorithm(path, "Flash/B.FLM"));
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static void Write(ZipArchive archive, string name, string text)
    {
        using var stream = archive.CreateEntry(name).Open();
        stream.Write(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void Elf32FlashAlgorithmReaderReadsTheStandInFlm()
    {
        // The file's algorithm is linked at 0 with Init at offset 0, and its image ends 4 bytes
        // past the static base offset.
        var algorithm = Elf32FlashAlgorithmReader.Read(File.ReadAllBytes(StandIn.FlmPath));
        Assert.Equal(0u, algorithm.LinkAddress);
        Assert.Equal(0u, algorithm.InitOffset);
        Assert.True(algorithm.StaticBaseOffset >= algorithm.ProgramPageOffset);
        Assert.Equal((int)algorithm.StaticBaseOffset + 4, algorithm.Image.Length);
        Assert.Equal(0x0800_0000u, algorithm.Device.StartAddress);
        Assert.Equal(0x400u, algorithm.Device.PageSize);
        Assert.Equal(0xFF, algorithm.Device.ErasedValue);
        Assert.Equal([new FlashSector(0x1000, 0)], algorithm.Device.Sectors);

        var notArm = File.ReadAllBytes(StandIn.FlmPath);
        // In an ELF32 header, offset 18 is the low byte of e_machine. Setting it to 3 names a
        // non-ARM machine, and the reader refuses the file.
        notArm[18] = 3;
        Assert.Throws<FormatException>(() => Elf32FlashAlgorithmReader.Read(notArm));
    }

    [Fact]
    public void FlashPlanSplitsOffDataOutsideFlashAndPicksTheCoveringAlgorithm()
    {
        // Both algorithms start at the flash base, but small.FLM covers only 0x1000 bytes. The
        // segment runs from 0x08001FF0 to 0x08002010, crossing the flash end at 0x08002000, so
        // only all.FLM covers the part that is kept.
        var device = new PackDevice("D", null, null, null, [Flash, Ram],
            [new PackAlgorithm("small.FLM", 0x0800_0000, 0x1000, false), new PackAlgorithm("all.FLM", 0x0800_0000, 0x2000, true)]);
        var image = new FirmwareImage([new FirmwareSegment(0x0800_1FF0, new byte[0x20])], null);
        var plan = FlashPlan.Create(device, image);
        Assert.Equal("all.FLM", plan.Algorithm.Name);
        // The 0x10 bytes past the flash end are split off as a skipped range instead of failing
        // the plan, which leaves 0x10 bytes to program.
        Assert.Equal([new SkippedFirmwareRange(0x0800_2000, 0x10)], plan.SkippedRanges);
        Assert.Equal(0x10, plan.Image.TotalBytes);

        // A segment lying wholly outside every flash memory leaves nothing to program, so Create
        // throws.
        Assert.Throws<InvalidOperationException>(() => FlashPlan.Create(device, new FirmwareImage([new FirmwareSegment(0x0900_0000, new byte[4])], null)));
    }

    [Fact]
    public void FlashOperationPlanFillsPagesAndKeepsOnlySectorsWithChangedPages()
    {
        // A page size of 0x400 and one sector group of 0x1000 give four 1 KiB pages per 4 KiB
        // sector.
        var algorithm = Algorithm(pageSize: 0x400);
        var device = new PackDevice("D", null, null, null, [Flash], [new PackAlgorithm("A.FLM", 0x0800_0000, 0x2000, true)]);
        // Bytes 1 and 2 fall in page 0x08000000 of sector 0x08000000. Byte 3 falls in page
        // 0x08001400 of sector 0x08001000.
        var image = new FirmwareImage([new FirmwareSegment(0x0800_0002, [1, 2]), new FirmwareSegment(0x0800_1400, [3])], null);
        var operations = FlashOperationPlan.Create(FlashPlan.Create(device, image), algorithm);

        Assert.Equal([0x0800_0000u, 0x0800_1000u], operations.EraseOperations.Select(erase => erase.Address));
        var first = operations.ProgramOperations[0];
        Assert.Equal(0x0800_0000u, first.Address);
        Assert.Equal(2, first.ImageByteCount);
        // The page is filled with the erased value 0xFF around the two image bytes at offsets 2
        // and 3. ImageByteCount counts only those real bytes.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 2, 0xFF }, first.Data[..5]);

        // When only page 0x08001400 is marked changed, the first sector and its page drop out,
        // leaving one erase and one program operation.
        var changed = operations.FilterToChangedPages(new HashSet<uint> { 0x0800_1400 });
        Assert.Equal([0x0800_1000u], changed.EraseOperations.Select(erase => erase.Address));
        Assert.Equal([0x0800_1400u], changed.ProgramOperations.Select(page => page.Address));
    }

    [Fact]
    public void FlashAlgorithmLoadPlanUsesASecondPageBufferOnlyWhenItFits()
    {
        var roomy = FlashAlgorithmLoadPlan.Create(Algorithm(pageSize: 0x100), Ram);
        Assert.Equal(0x2000_0000u, roomy.LoadAddress);
        // The stack top is the load address plus the 0x10 image bytes plus 1024, so a 1 KiB stack
        // directly follows the image. The page buffers and then the breakpoint come after it.
        Assert.Equal(0x2000_0000u + 0x10 + 1024, roomy.StackPointer);
        Assert.Equal(roomy.PageBufferAddress + 0x100, roomy.SecondPageBufferAddress);
        Assert.Equal(roomy.SecondPageBufferAddress + 0x100, roomy.BreakpointAddress);
        // The erase-sector entry is the load address plus 4, one of the offsets supplied by the
        // Algorithm helper.
        Assert.Equal(0x2000_0004u, roomy.EraseSectorAddress);

        // In 0x1000 bytes of RAM, 0x10 + 0x400 + 2 × 0x700 would overrun, but a single 0x700
        // buffer fits. The second buffer therefore aliases the first.
        var tight = FlashAlgorithmLoadPlan.Create(Algorithm(pageSize: 0x700), Ram);
        Assert.Equal(tight.PageBufferAddress, tight.SecondPageBufferAddress);
        Assert.Equal(tight.PageBufferAddress + 0x700, tight.BreakpointAddress);

        // A 0x1000-byte page alone fills the whole RAM before the image and stack, so no layout
        // exists. Passing Flash as the RAM region is an argument error.
        Assert.Throws<InvalidOperationException>(() => FlashAlgorithmLoadPlan.Create(Algorithm(pageSize: 0x1000), Ram));
        Assert.Throws<ArgumentException>(() => FlashAlgorithmLoadPlan.Create(Algorithm(pageSize: 0x100), Flash));
    }

    /// <summary>
    /// Builds a 16-byte algorithm image with fixed entry offsets and a descriptor for 8 KiB of
    /// flash at 0x08000000 in 0x1000 sectors. Only the page size changes between tests.
    /// </summary>
    private static FlashAlgorithmImage Algorithm(uint pageSize) => new(new byte[0x10], 0, 0xC, 0, 2, 0x8, 4, 6,
        new FlashDeviceDescriptor(0x101, "T", 1, 0x0800_0000, 0x2000, pageSize, 0xFF, 100, 1000, [new FlashSector(0x1000, 0)]));
}
