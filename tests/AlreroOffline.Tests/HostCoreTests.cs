/*
 * Checks the host core: frame encoding with a Modbus CRC-16 and a streaming frame parser, Intel
 * HEX parsing and merging, firmware file checks, the target script compiler, the algorithm package
 * builder and the slot image builder. The slot tests chain these steps. The pack and HEX files
 * under StandIn feed CmsisPackAlgorithmBuilder.Build, and its package goes with a compiled script
 * and options into TargetSlotImageBuilder.Build. Assertions then read fixed little-endian offsets
 * in the result. The last test compares HostVersion with what git reports for the test's output
 * folder.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class HostCoreTests
{
    private static byte[] PackBytes => File.ReadAllBytes(StandIn.PackPath);
    private static IntelHexImage SampleHex => IntelHexImage.Parse(File.ReadAllBytes(StandIn.FirmwarePath));

    [Fact]
    public void FramesRoundTripWithModbusCrcAndTheParserFindsThemAmongNoiseAndSplitReads()
    {
        // The ASCII string 123456789 is the usual check input, and CRC-16/MODBUS gives 0x4B37 for
        // it.
        Assert.Equal(0x4B37, Crc.Modbus16("123456789"u8));
        var frame = new AlreroFrame((byte)'h', 0, 1, 2, [1, 2, 3, 4]);
        var bytes = frame.Encode();
        // A four-byte payload encodes to 11 bytes. The CRC covers the first 9 bytes and is stored
        // little-endian in the last two.
        Assert.Equal(11, bytes.Length);
        Assert.Equal(Crc.Modbus16(bytes.AsSpan(0, 9)), BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(9)));
        var decoded = AlreroFrame.Decode(bytes);
        Assert.Equal(frame.Payload, decoded.Payload);
        Assert.Equal((frame.SourcePort, frame.DestinationPort), (decoded.SourcePort, decoded.DestinationPort));

        var corrupt = bytes.ToArray();
        // Flipping a byte inside the covered range breaks the CRC, so Decode throws. A 254-byte
        // payload is beyond the length that Encode accepts.
        corrupt[6] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => AlreroFrame.Decode(corrupt));
        Assert.Throws<ArgumentOutOfRangeException>(() => new AlreroFrame(0, 0, 0, 0, new byte[254]).Encode());

        var parser = new AlreroFrameStreamParser();
        // The stream holds noise, a lone 'h', the whole corrupt frame and the first 5 bytes of the
        // good frame. The parser has to pass over the first three and then wait for more data
        // instead of failing.
        parser.Append([0x00, (byte)'h', 0x55, .. corrupt, .. bytes.AsSpan(0, 5)]);
        Assert.False(parser.TryReadResponse(out _));
        parser.Append(bytes.AsSpan(5));
        // Once the other 6 bytes arrive, exactly one frame comes out and nothing is left to read.
        Assert.True(parser.TryReadResponse(out var found));
        Assert.Equal(frame.Payload, found!.Payload);
        Assert.False(parser.TryReadResponse(out _));
    }

    [Fact]
    public void IntelHexImageParsesConcatenatedImagesAndMergesOnlyAgreeingBytes()
    {
        // Two images are joined, each closed by a type-01 record. The second image has no extended
        // address record, so its bytes sit at 0x00000002 and not under 0x0800: the address base
        // does not carry over. A CRLF line ending is accepted, and 2 + 2 gives 4 bytes.
        var text = ":020000040800F2\n:0200000001FEFF\n:00000001FF\n:020002000304F5\r\n:00000001FF\n";
        var image = IntelHexImage.Parse(Encoding.UTF8.GetBytes(text));
        Assert.Equal([0x0800_0000u, 0x0000_0002u], image.Segments.Select(segment => segment.StartAddress).Order().Reverse());
        Assert.Equal(4, image.DataSize);

        // Address 0x101 holds 2 in both images, so they merge into one 3-byte segment from 0x100.
        // A disagreeing 9 at that address, or an empty list, throws.
        var a = new IntelHexImage([new IntelHexSegment(0x100, [1, 2])]);
        var b = new IntelHexImage([new IntelHexSegment(0x101, [2, 3])]);
        var merged = IntelHexImage.Merge([a, b]);
        Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(merged.Segments).Data);
        Assert.Throws<InvalidDataException>(() => IntelHexImage.Merge([a, new IntelHexImage([new IntelHexSegment(0x101, [9])])]));
        Assert.Throws<InvalidDataException>(() => IntelHexImage.Merge([]));
        // The first text lacks an end-of-file record, and the second has a checksum off by one.
        Assert.Throws<InvalidDataException>(() => IntelHexImage.Parse(":0200000001FEFF\n"u8));
        Assert.Throws<InvalidDataException>(() => IntelHexImage.Parse(":0200000001FEFE\n:00000001FF\n"u8));
    }

    [Fact]
    public async Task FirmwareFileReaderReadsAnAbsoluteHexAndRefusesOtherInput()
    {
        // For a valid file the method returns the raw file bytes. It refuses a relative path, a
        // non-.hex file, an empty file and a file larger than the 16-byte limit.
        Assert.Equal(File.ReadAllBytes(StandIn.FirmwarePath), await FirmwareFileReader.ReadHexAsync(StandIn.FirmwarePath, 1 << 20, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => FirmwareFileReader.ReadHexAsync("firmware.hex", 1 << 20, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => FirmwareFileReader.ReadHexAsync(StandIn.PackPath, 1 << 20, default));
        var empty = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hex");
        File.WriteAllBytes(empty, []);
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => FirmwareFileReader.ReadHexAsync(empty, 1 << 20, default));
            await Assert.ThrowsAsync<InvalidDataException>(() => FirmwareFileReader.ReadHexAsync(StandIn.FirmwarePath, 16, default));
        }
        finally
        {
            File.Delete(empty);
        }
    }

    [Fact]
    public void ScriptsCompileLabelsAndForwardBranchesAndRejectBadStatements()
    {
        // The label emits no instruction of its own, yet the script holds 5. The image is the
        // header plus 5 fixed-size instructions, starts with Magic, and stores the IEEE CRC-32 of
        // everything after the header.
        var script = TargetScriptCompiler.Compile("r0 = read32(0x20000000)\nif_eq(r0, 0xFF, 0x12, skip)\nwrite32(0x20000004, 1)\nskip:\ndelay(10)\n")!;
        Assert.Equal(5, script.InstructionCount);
        Assert.Equal(TargetScriptCompiler.HeaderSize + 5 * TargetScriptCompiler.InstructionSize, script.Image.Length);
        Assert.Equal(TargetScriptCompiler.Magic, BinaryPrimitives.ReadUInt32LittleEndian(script.Image));
        Assert.Equal(script.PayloadCrc32, Crc.Ieee32(script.Image.AsSpan(TargetScriptCompiler.HeaderSize)));
        // The branch at index 1 skips one instruction to land on delay at index 3.
        Assert.Equal(1u, BinaryPrimitives.ReadUInt32LittleEndian(script.Image.AsSpan(TargetScriptCompiler.HeaderSize + 20 + 12)));
        // A source with nothing but a label compiles to null rather than to an empty script.
        Assert.Null(TargetScriptCompiler.Compile("only_a_label:\n"));

        // Each flm_ call is reported with its address and a width: 4 for flm_write32 and 1 for
        // flm_erase. A label in front of a call is allowed, and delay yields nothing.
        Assert.Equal([new TargetScriptMemoryWrite(0x0800_0000, 4), new TargetScriptMemoryWrite(0x0800_1000, 1)],
            TargetScriptCompiler.FindFlmAccesses("flm_write32(0x08000000, 1)\nx: flm_erase(0x08001000)\ndelay(1)"));
        // preset counts as a power reset and nreset does not. The slot builder relies on this when
        // the target is self-powered.
        Assert.True(TargetScriptCompiler.UsesPowerReset(TargetScriptCompiler.Compile("preset(10)")!));
        Assert.False(TargetScriptCompiler.UsesPowerReset(TargetScriptCompiler.Compile("nreset(10)")!));

        // Each bad source is matched by a fragment of its message. The cases are a branch back to
        // an earlier label, a branch to an undefined label, a 32-bit write to an unaligned
        // address, and an 8-bit write of 0x100, which is reported with its line.
        foreach (var (source, message) in new[]
        {
            ("top:\nr0 = read32(0x20000000)\nif_eq(r0, 1, 1, top)\ndelay(1)", "后面的标签"),
            ("r0 = read32(0x20000000)\nif_eq(r0, 1, 1, nowhere)\ndelay(1)", "找不到标签"),
            ("write32(0x20000002, 1)", "对齐"),
            ("write8(0x20000000, 0x100)", "第 1 行"),
        })
        {
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => TargetScriptCompiler.Compile(source)).Message);
        }
    }

    [Fact]
    public void AlgorithmBuilderPacksTheStandInFlmWithItsStubAndRamLimit()
    {
        // The pack holds one device, and Build below finds it from a lowercase name.
        Assert.Equal("STANDIN-M4-64K", Assert.Single(CmsisPackAlgorithmBuilder.ListDevices(PackBytes)).Name);

        var full = CmsisPackAlgorithmBuilder.Build(PackBytes, "standin-m4-64k", SampleHex.Segments, secureSwdTransport: false);
        Assert.Equal("Flash/StandIn_64K.FLM", full.AlgorithmPath);
        Assert.Equal([new CmsisFlashRegion(0x0800_0000, 0x1_0000)], full.FlashRegions);
        Assert.Equal(0x5000u, full.RamSize);
        uint Word(byte[] package, int index) => BinaryPrimitives.ReadUInt32LittleEndian(package.AsSpan(index * 4));
        var package = full.Package;
        var imageLength = (int)Word(package, 0);
        // The package is 76 bytes, then 8 more, then the program image, whose length is stored in
        // word 0.
        Assert.Equal(package.Length, 76 + 8 + imageLength);
        // Word 2 places the image so that it ends at 0x20005000, the top of the 0x5000 bytes of
        // RAM reported by RamSize.
        Assert.Equal(0x2000_5000u - (uint)imageLength, Word(package, 2));
        // Words 5 and 12 to 16 carry the page size 0x400, the 64 KiB flash range, the page size
        // again and the erased value 0xFF, as the FLM descriptor gives them. Words 17 and 18 must
        // equal 3000 and 1.
        Assert.Equal([0x400u, 0x0800_0000u, 0x1_0000u, 0x400u, 0xFFu, 100u, 3000u, 1u], new[] { 5, 12, 13, 14, 15, 16, 17, 18 }.Select(index => Word(package, index)));
        Assert.Equal(0xFFFF_FFFFu, Word(package, 11));
        // The footer names the CRC stub section and where the stub sits in the program image.
        var footer = package.AsSpan(package.Length - 16);
        Assert.Equal(0x3143_5243u, BinaryPrimitives.ReadUInt32LittleEndian(footer));
        var stubOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(footer[4..]);
        // The program image starts at byte 84 (76 + 8). The footer's offset points at the
        // Crc32TargetStub bytes inside it.
        Assert.Equal(new byte[] { 0x00, 0xBE, 0x00, 0xBF }, package.AsSpan(84 + stubOffset, 4).ToArray());

        // At 80 percent, the usable RAM drops from 0x5000 to 0x4000. A limit of 90, an unknown
        // device and firmware outside flash are all rejected.
        var limited = CmsisPackAlgorithmBuilder.Build(PackBytes, "STANDIN-M4-64K", SampleHex.Segments, secureSwdTransport: false, ramUsagePercent: 80);
        Assert.Equal(0x4000u, limited.RamSize);
        Assert.Throws<InvalidDataException>(() => CmsisPackAlgorithmBuilder.Build(PackBytes, "STANDIN-M4-64K", SampleHex.Segments, ramUsagePercent: 90));
        Assert.Throws<InvalidDataException>(() => CmsisPackAlgorithmBuilder.Build(PackBytes, "OTHER", SampleHex.Segments));
        Assert.Throws<InvalidDataException>(() => CmsisPackAlgorithmBuilder.Build(PackBytes, "STANDIN-M4-64K", [new IntelHexSegment(0x0900_0000, [1])]));

        // The writes at 0x08000010 and 0x08002000 both fall in the 64 KiB flash at 0x08000000 and
        // share one algorithm. The write at 0x09000000 lies in no flash and adds none. An empty
        // device name with no writes gives an empty result.
        var auxiliary = Assert.Single(CmsisPackAlgorithmBuilder.BuildAuxiliaryAlgorithms(PackBytes, "STANDIN-M4-64K",
            [new TargetScriptMemoryWrite(0x0800_0010, 4), new TargetScriptMemoryWrite(0x0800_2000, 1), new TargetScriptMemoryWrite(0x0900_0000, 4)]));
        Assert.Equal(0x0800_0000u, auxiliary.FlashStart);
        Assert.Empty(CmsisPackAlgorithmBuilder.BuildAuxiliaryAlgorithms(PackBytes, "", []));
    }

    /// <summary>
    /// Builds defaults that tests adjust with `with`: a 64 KiB firmware limit, a name with
    /// non-ASCII text, 3.3 V power, sector erase and CRC verify, plus an optional pre-program
    /// script.
    /// </summary>
    private static TargetSlotBuildOptions Options(TargetScriptBuildResult? script = null) => new(
        0x1_0000, "demo 固件", TargetPowerMode.V3_3, 1_000_000, 0, TargetCompletionAction.SwdReset, TargetEraseMode.Sector,
        true, TargetVerifyMode.Crc, PreProgramScript: script);

    [Fact]
    public void SlotImageCarriesInfoAlgorithmFirmwareAndRuntimeAreas()
    {
        var algorithm = CmsisPackAlgorithmBuilder.Build(PackBytes, "STANDIN-M4-64K", SampleHex.Segments);
        var script = TargetScriptCompiler.Compile("delay(5)")!;
        var result = TargetSlotImageBuilder.Build(SampleHex, algorithm, Options(script));
        var image = result.Image;
        // The slot is 4096 bytes of info, 16384 of algorithm, a 64 KiB firmware area and 16384 of
        // runtime data. The offsets 4096, 20480 and 20480 + 0x10000 below follow from this.
        Assert.Equal(4096 + 16384 + 0x1_0000 + 16384, image.Length);
        Assert.Equal(SampleHex.Segments.Count, result.SegmentCount);
        Assert.Equal(SampleHex.DataSize, result.FirmwareSize);
        Assert.Equal(0, result.IgnoredBytes);
        Assert.True(result.DoubleBufferEnabled);

        uint At(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan(offset));
        Assert.Equal(TargetSlotImageBuilder.TargetInfoMagic, At(0));
        Assert.Equal((uint)result.FirmwareSize, At(132));
        Assert.Equal(result.FirmwareCrc32, At(136));
        Assert.Equal((uint)result.SegmentCount, At(172));
        // The segment table starts at 176 with 8-byte entries. The first and last entries give the
        // sample's first and last start addresses.
        Assert.Equal([0x0800_0000u, 0x0800_1800u], new[] { At(176), At(176 + 8 * (result.SegmentCount - 1)) });
        Assert.Equal(1u, At(432));
        Assert.Equal((uint)TargetEraseMode.Sector, At(500));
        // The name bitmap: a width, the fixed height, then ink in its rows.
        Assert.True(BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(504)) > 0);
        Assert.Equal(FirmwareNameBitmapBuilder.PixelHeight, BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(506)));
        Assert.Contains(image.AsSpan(508, 64).ToArray(), value => value != 0);
        // The script container lies inside the info area: its magic is at 2976, and the compiled
        // script bytes start 8 bytes later.
        Assert.Equal(TargetSlotImageBuilder.ScriptContainerMagic, At(2976));
        Assert.Equal(script.Image, image.AsSpan(2984, script.Image.Length).ToArray());
        Assert.Equal(algorithm.Package, image.AsSpan(4096, algorithm.Package.Length).ToArray());

        // The firmware is packed from 20480, and the CRC stored in the info area must match the
        // packed bytes.
        var firmware = image.AsSpan(20480, result.FirmwareSize);
        Assert.Equal(result.FirmwareCrc32, Crc.Ieee32(firmware));
        Assert.Equal(SampleHex.Segments[0].Data, firmware[..SampleHex.Segments[0].Data.Length].ToArray());
        var runtime = 20480 + 0x1_0000;
        Assert.Equal([result.AlgorithmCrc32, result.FirmwareCrc32, TargetSlotImageBuilder.RuntimeMagic], new[] { At(runtime), At(runtime + 4), At(runtime + 12) });
        // The last word of the first 4096 runtime bytes is the CRC-32 of the 4092 bytes before it.
        Assert.Equal(Crc.Ieee32(image.AsSpan(runtime, 4092)), At(runtime + 4092));
    }

    [Fact]
    public void SlotImageRejectsPowerResetWithoutPowerAndOversizedInput()
    {
        var algorithm = CmsisPackAlgorithmBuilder.Build(PackBytes, "STANDIN-M4-64K", SampleHex.Segments);
        // A PowerReset completion, or a script using preset, needs power from the programmer, so
        // SelfPowered is refused. A 1000-byte limit is smaller than the sample, and 400 wide
        // characters make the name too wide.
        Assert.Throws<ArgumentException>(() => TargetSlotImageBuilder.Build(SampleHex, algorithm,
            Options() with { PowerMode = TargetPowerMode.SelfPowered, CompletionAction = TargetCompletionAction.PowerReset }));
        Assert.Throws<ArgumentException>(() => TargetSlotImageBuilder.Build(SampleHex, algorithm,
            Options(TargetScriptCompiler.Compile("preset(10)")) with { PowerMode = TargetPowerMode.SelfPowered }));
        Assert.Throws<ArgumentException>(() => TargetSlotImageBuilder.Build(SampleHex, algorithm, Options() with { TargetFirmwareMaxSize = 1000 }));
        Assert.Throws<ArgumentException>(() => TargetSlotImageBuilder.Build(SampleHex, algorithm, Options() with { FirmwareName = new string('W', 400) }));
        // A narrow name whose bitmap fits but whose UTF-8 bytes overrun the 128-byte name field.
        Assert.Throws<ArgumentException>(() => TargetSlotImageBuilder.Build(SampleHex, algorithm, Options() with { FirmwareName = new string('i', 130) }));
    }

    [Fact]
    public void HostVersionCarriesTheBuildsCommit()
    {
        // Runs git in the test output folder, so the test needs git on the PATH and that folder
        // inside the checkout.
        var git = Process.Start(new ProcessStartInfo("git", "rev-parse HEAD") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory })!;
        var head = git.StandardOutput.ReadToEnd().Trim();
        git.WaitForExit();
        Assert.Equal(head, HostVersion.Current.Commit);
        Assert.Equal("1.0.0", HostVersion.Current.Version);
        Assert.True(HostVersion.Current.CommitCount > 0);
        Assert.NotNull(HostVersion.Current.Dirty);
    }
}
