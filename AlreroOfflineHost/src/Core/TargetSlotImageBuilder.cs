/*
 * Packs firmware, a main flash algorithm package with optional auxiliary packages, and programming
 * options into one flat slot image. Build first validates the options. PrepareFirmware then clips
 * the Intel HEX data to the target Flash regions, and BuildAlgorithmArea lays out the algorithm
 * packages. BuildInfoArea writes the 4 KiB descriptor, and BuildRuntimeArea writes the runtime
 * record. The firmware and algorithm sizes and CRCs must exist before the info and runtime areas
 * are built, because both areas embed them. The output is the info, algorithm, firmware and
 * runtime areas back to back, with every byte that is not written left at 0xff.
 */
using System.Buffers.Binary;

namespace Alrero.Offline.Host.Core;

public static class TargetSlotImageBuilder
{
    /// <summary>
    /// Area sizes in bytes. The slot image places the 4 KiB info area at 0 and the 16 KiB algorithm
    /// area at 4096. The firmware area follows at 20480, and the 16 KiB runtime area, made of four
    /// 4 KiB copies, comes after the firmware area.
    /// </summary>
    public const int BlockSize = 4096;
    public const int InfoSize = 4096;
    public const int AlgorithmAreaSize = 16384;
    public const int RuntimeCopySize = 4096;
    public const int RuntimeCopyCount = 4;
    public const int RuntimeAreaSize = 16384;
    public const uint RuntimeMagic = 0x314E_5552; // "RUN1"
    public const uint TargetInfoMagic = 0x474D_4954; // "TIMG"
    public const uint LayoutVersion = 12;
    public const uint ScriptContainerMagic = 0x3143_5354; // "TSC1"
    /// <summary>
    /// Byte offsets inside the info area. They tile without gaps: the name bitmap ends at 2976
    /// where the script container starts, and scripts end at 3964 where the encryption fields
    /// begin. The nonce at 3972 takes 12 bytes, the tag at 3984 takes 16, and the auxiliary
    /// directory runs from 4000 to 4092.
    /// </summary>
    public const int NameBitmapOffset = 504;
    public const int NameBitmapCapacity = 2472;
    public const int PreProgramScriptOffset = 2976;
    public const int PreProgramScriptCapacity = 988;
    public const int EncryptionOffset = 3964;
    public const int EncryptionNonceOffset = 3972;
    public const int EncryptionTagOffset = 3984;
    public const uint EncryptionTypeNone = 0;
    public const uint EncryptionTypeAes128Gcm = 1;
    public const uint EncryptionTypeAsconAead128 = 2;
    public const uint EncryptionKeyId = 1;
    public const int AuxiliaryDirectoryOffset = 4000;
    public const uint AuxiliaryDirectoryMagic = 0x314C_4641; // "AFL1"
    public const int MaxAuxiliaryAlgorithms = 4;
    public const int MaxFirmwareSegments = 32;
    public const int MaxFlashRegions = 8;
    /// <summary>
    /// The algorithm package header is 19 little-endian words (76 bytes): word 0 is the image size
    /// and word 18 is the sector count.
    /// </summary>
    private const int AlgorithmHeaderSize = 19 * 4;
    private const int AlgorithmSectorEntrySize = 8;

    public static TargetSlotBuildResult Build(
        IntelHexImage sourceFirmware,
        CmsisAlgorithmBuildResult algorithm,
        TargetSlotBuildOptions options)
    {
        // The firmware area size must be whole 4 KiB blocks: for example, 65536 is accepted, but
        // 65000 or 0 are rejected.
        if (options.TargetFirmwareMaxSize == 0 || options.TargetFirmwareMaxSize % BlockSize != 0)
        {
            throw new ArgumentException("Target firmware maximum size must be a non-zero multiple of 4 KiB.");
        }
        // This bound lets the later checked int cast and the image size sum work in int
        // arithmetic.
        if (options.TargetFirmwareMaxSize > int.MaxValue)
        {
            throw new ArgumentException("Target firmware maximum size is too large.");
        }
        if (!Enum.IsDefined(options.PowerMode))
        {
            throw new ArgumentException("Target power mode is invalid.");
        }
        if (!Enum.IsDefined(options.StartAction))
        {
            throw new ArgumentException("Target start action is invalid.");
        }
        if (!Enum.IsDefined(options.CompletionAction))
        {
            throw new ArgumentException("Target completion action is invalid.");
        }
        if (!Enum.IsDefined(options.VerifyMode))
        {
            throw new ArgumentException("Target verify mode is invalid.");
        }
        // Because && binds tighter than ||, this rejects a self-powered target whenever either the
        // completion action or the start action is PowerReset.
        if (options.CompletionAction == TargetCompletionAction.PowerReset &&
            options.PowerMode == TargetPowerMode.SelfPowered ||
            options.StartAction == TargetStartAction.PowerReset &&
            options.PowerMode == TargetPowerMode.SelfPowered)
        {
            throw new ArgumentException("Power reset requires programmer-supplied target power.");
        }
        if (options.Baudrate == 0)
        {
            throw new ArgumentException("Programming baudrate must be greater than zero.");
        }
        if (!Enum.IsDefined(options.EraseMode))
        {
            throw new ArgumentException("Erase mode is invalid.");
        }
        foreach (var scriptResult in (IEnumerable<TargetScriptBuildResult?>)
                 [options.PreProgramScript, options.PostProgramScript])
        {
            // Each script image must be at least its 24-byte header; a shorter one is rejected
            // before anything is packed.
            if (scriptResult is not null && scriptResult.Image.Length < TargetScriptCompiler.HeaderSize)
            {
                throw new ArgumentException("Script image has an invalid size.");
            }
            if (scriptResult is not null &&
                options.PowerMode == TargetPowerMode.SelfPowered &&
                TargetScriptCompiler.UsesPowerReset(scriptResult))
            {
                throw new ArgumentException("Power reset in a script requires programmer-supplied target power.");
            }
        }
        // The extra 8 bytes are the container header written by BuildInfoArea: a 4-byte magic plus
        // two 16-bit sizes. This leaves 980 bytes for both script images in the 988-byte field, so
        // scripts of 500 and 481 bytes are rejected.
        if ((options.PreProgramScript?.Image.Length ?? 0) +
            (options.PostProgramScript?.Image.Length ?? 0) + 8 > PreProgramScriptCapacity)
        {
            throw new ArgumentException(
                "Pre/post scripts together must fit in 980 bytes (including both TPS1 headers).");
        }

        var (segments, firmware, ignoredData) = PrepareFirmware(sourceFirmware, algorithm.FlashRegions);
        // The comparison uses uint because the maximum size is a uint; it only checks the packed
        // data, not the address span of the segments.
        if ((uint)firmware.Length > options.TargetFirmwareMaxSize)
        {
            throw new InvalidDataException(
                $"Firmware data {firmware.Length} bytes exceeds target firmware area {options.TargetFirmwareMaxSize} bytes.");
        }
        // A null auxiliary list is treated as empty, so the directory is still written, with a
        // count of zero.
        var auxiliaryAlgorithms = options.AuxiliaryAlgorithms ?? Array.Empty<CmsisAuxiliaryAlgorithmBuildResult>();
        if (auxiliaryAlgorithms.Count > MaxAuxiliaryAlgorithms)
        {
            throw new InvalidDataException(
                $"At most {MaxAuxiliaryAlgorithms} auxiliary Flash Algorithms are supported.");
        }
        var (algorithmArea, algorithmSize, algorithmCrc32, auxiliaryEntries) =
            BuildAlgorithmArea(algorithm.Package, auxiliaryAlgorithms);
        var firmwareCrc32 = Crc.Ieee32(firmware);
        var (info, infoCrc32) = BuildInfoArea(
            options, segments, algorithm.FlashRegions, firmware.Length, firmwareCrc32,
            algorithmSize, algorithmCrc32, auxiliaryEntries);
        var runtime = BuildRuntimeArea(firmwareCrc32, algorithmCrc32);
        // This cannot overflow after the int.MaxValue check above; the checked sum still guards
        // the total image length.
        var firmwareMaxSize = checked((int)options.TargetFirmwareMaxSize);
        var image = new byte[checked(AlgorithmAreaSize + InfoSize + firmwareMaxSize + RuntimeAreaSize)];
        // Pre-filling with 0xff leaves unused firmware space, unused algorithm space and the gaps
        // in every area in the erased state.
        Array.Fill(image, (byte)0xff);
        info.CopyTo(image, 0);
        algorithmArea.CopyTo(image, InfoSize);
        firmware.CopyTo(image, InfoSize + AlgorithmAreaSize);
        runtime.CopyTo(image, InfoSize + AlgorithmAreaSize + firmwareMaxSize);
        // The returned start address is that of the first kept segment, which follows source
        // segment order rather than the lowest address. The double-buffer flag is the inverse of
        // DisableDoubleBuffer.
        return new TargetSlotBuildResult(
            image,
            segments[0].TargetAddress,
            firmware.Length,
            firmwareCrc32,
            algorithmSize,
            algorithmCrc32,
            infoCrc32,
            image.Length,
            segments.Count,
            ignoredData,
            options.EraseMode,
            options.SmartProgram,
            options.VerifyMode,
            options.CompletionAction,
            LayoutVersion,
            options.PreProgramScript?.InstructionCount ?? 0,
            options.PreProgramScript?.PayloadCrc32 ?? 0,
            options.PreProgramScript?.InstructionDelayMs ?? 0,
            options.PostProgramScript?.InstructionCount ?? 0,
            options.PostProgramScript?.PayloadCrc32 ?? 0,
            options.PostProgramScript?.InstructionDelayMs ?? 0,
            options.StartAction,
            !options.DisableDoubleBuffer);
    }

    /// <summary>
    /// One contiguous piece of firmware kept after clipping, given as its target address and byte
    /// length.
    /// </summary>
    private sealed record FirmwareSegment(uint TargetAddress, uint Size);

    private static (IReadOnlyList<FirmwareSegment> Segments, byte[] Firmware, int IgnoredBytes) PrepareFirmware(
        IntelHexImage source, IReadOnlyList<CmsisFlashRegion> flashRegions)
    {
        // Between one and eight regions are allowed, because the info area has room for exactly
        // eight 8-byte region entries, ending at offset 500.
        if (flashRegions.Count == 0 || flashRegions.Count > MaxFlashRegions)
        {
            throw new InvalidDataException(
                $"Target must define between 1 and {MaxFlashRegions} Flash regions.");
        }
        // Sorting by start lets overlap be checked against only the previous region; an end of
        // exactly 2^32 is still accepted.
        var ordered = flashRegions.OrderBy(region => region.Start).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            if (ordered[index].Size == 0 ||
                (ulong)ordered[index].Start + ordered[index].Size > uint.MaxValue)
            {
                throw new InvalidDataException("Target Flash region is invalid.");
            }
            if (index != 0 && ordered[index].Start < (ulong)ordered[index - 1].Start + ordered[index - 1].Size)
            {
                throw new InvalidDataException("Target Flash regions overlap.");
            }
        }
        using var output = new MemoryStream();
        var segments = new List<FirmwareSegment>();
        // Each source segment is intersected with every region in ascending order, and the clipped
        // bytes are appended to one buffer. For example, source data at 0x08000000 of 0x100 bytes
        // and a region starting at 0x08000080 give a piece at 0x08000080 with offset 0x80 and
        // length 0x80. A source segment spanning two regions yields two pieces.
        foreach (var sourceSegment in source.Segments)
        {
            var sourceEnd = (ulong)sourceSegment.StartAddress + (uint)sourceSegment.Data.Length;
            foreach (var flashRegion in ordered)
            {
                var start = Math.Max((ulong)sourceSegment.StartAddress, flashRegion.Start);
                var end = Math.Min(sourceEnd, (ulong)flashRegion.Start + flashRegion.Size);
                if (start >= end)
                {
                    continue;
                }
                var sourceOffset = checked((int)(start - sourceSegment.StartAddress));
                var length = checked((int)(end - start));
                output.Write(sourceSegment.Data, sourceOffset, length);
                segments.Add(new FirmwareSegment(checked((uint)start), checked((uint)length)));
            }
        }
        if (segments.Count == 0)
        {
            throw new InvalidDataException("Firmware has no data inside the target Flash regions.");
        }
        if (segments.Count > MaxFirmwareSegments)
        {
            throw new InvalidDataException(
                $"Firmware has {segments.Count} valid address segments; the limit is {MaxFirmwareSegments}.");
        }
        var firmware = output.ToArray();
        // Bytes outside every Flash region are dropped and only counted here, as the source's
        // DataSize minus the bytes kept.
        var ignored = checked(source.DataSize - firmware.Length);
        return (segments, firmware, ignored);
    }

    private static (byte[] Area, int OriginalPackageSize, uint OriginalPackageCrc32,
        IReadOnlyList<AuxiliaryEntry> Auxiliary) BuildAlgorithmArea(
        ReadOnlySpan<byte> input, IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult> auxiliaryAlgorithms)
    {
        // Only the computed package size counts. Any longer input must be padded with 0xff, so
        // real data past the header-declared size causes an error.
        var size = CalculatePackageSize(input);
        for (var index = size; index < input.Length; index++)
        {
            if (input[index] != 0xff)
            {
                throw new InvalidDataException("Flash algorithm file contains non-erased data after the calculated package size.");
            }
        }
        var area = new byte[AlgorithmAreaSize];
        Array.Fill(area, (byte)0xff);
        input[..size].CopyTo(area);
        var auxiliary = new List<AuxiliaryEntry>();
        // Each auxiliary package starts at a 4-byte aligned offset after the previous one. For
        // example, a main package of 1092 bytes puts the first auxiliary package at 1092. If that
        // package is 2001 bytes, the next one starts at align4(3093), which is 3096.
        var offset = Align4(size);
        foreach (var item in auxiliaryAlgorithms)
        {
            var auxiliarySize = CalculatePackageSize(item.Package);
            // This form of the check avoids overflow: the package fits only if offset plus size
            // stays within 16384. Auxiliary inputs are not checked for trailing non-0xff data.
            if (offset > AlgorithmAreaSize - auxiliarySize)
            {
                throw new InvalidDataException("Main and auxiliary Flash Algorithms do not fit in the 16 KiB algorithm area.");
            }
            item.Package.AsSpan(0, auxiliarySize).CopyTo(area.AsSpan(offset));
            auxiliary.Add(checked(new AuxiliaryEntry((uint)offset, (uint)auxiliarySize,
                Crc.Ieee32(area.AsSpan(offset, auxiliarySize)), item.FlashStart, item.FlashSize)));
            offset = Align4(offset + auxiliarySize);
        }
        // The main CRC covers just the package bytes, so the 0xff padding and the auxiliary
        // packages do not affect it.
        return (area, size, Crc.Ieee32(area.AsSpan(0, size)), auxiliary);
    }

    private static int CalculatePackageSize(ReadOnlySpan<byte> input)
    {
        if (input.Length < AlgorithmHeaderSize)
        {
            throw new InvalidDataException("Flash algorithm package is shorter than the 19-word header.");
        }
        var imageSize = BinaryPrimitives.ReadUInt32LittleEndian(input[..4]);
        var sectorCount = BinaryPrimitives.ReadUInt32LittleEndian(input.Slice(18 * 4, 4));
        if (imageSize == 0)
        {
            throw new InvalidDataException("Flash algorithm image_size is zero.");
        }
        // 2038 sectors is the most that fits: (16384 - 76) / 8 rounded down.
        const int maxSectorCount = (AlgorithmAreaSize - AlgorithmHeaderSize) / AlgorithmSectorEntrySize;
        if (sectorCount > maxSectorCount)
        {
            throw new InvalidDataException("Flash algorithm sector_count exceeds the 16 KiB package limit.");
        }
        // Addition binds tighter than &, so the header plus the sector table is rounded up to 4
        // bytes before the image size is added. For example, 2 sectors give 76 + 16 = 92, and an
        // image size of 1000 gives 1092. The header and table lengths are both multiples of 4, so
        // the rounding leaves them unchanged.
        var sizeLong = (AlgorithmHeaderSize + (ulong)sectorCount * AlgorithmSectorEntrySize + 3 & ~3UL)
            + imageSize;
        if (sizeLong > AlgorithmAreaSize || sizeLong > (ulong)input.Length)
        {
            throw new InvalidDataException("Flash algorithm package is truncated or does not fit in 16 KiB.");
        }
        return checked((int)sizeLong);
    }

    /// <summary>
    /// Rounds up to a multiple of 4 and throws on int overflow instead of wrapping; for example,
    /// 1093 becomes 1096.
    /// </summary>
    private static int Align4(int value) => checked(value + 3) & ~3;

    private static (byte[] Area, uint InfoCrc32) BuildInfoArea(
        TargetSlotBuildOptions options,
        IReadOnlyList<FirmwareSegment> segments,
        IReadOnlyList<CmsisFlashRegion> flashRegions,
        int firmwareSize,
        uint firmwareCrc32,
        int algorithmSize,
        uint algorithmCrc32,
        IReadOnlyList<AuxiliaryEntry> auxiliaryEntries)
    {
        // A null name is treated as empty for both the UTF-8 bytes and the bitmap. The bitmap
        // limit is checked before the 128-byte text limit, so a name that breaks both gets the
        // bitmap error.
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(options.FirmwareName ?? string.Empty);
        var nameBitmap = FirmwareNameBitmapBuilder.Build(options.FirmwareName ?? string.Empty);
        if (nameBitmap.Length > NameBitmapCapacity)
        {
            throw new ArgumentException("Firmware name bitmap exceeds its slot field.");
        }
        if (nameBytes.Length > 128)
        {
            throw new ArgumentException("Firmware name exceeds its 128-byte slot field.");
        }
        var info = new byte[InfoSize];
        Array.Fill(info, (byte)0xff);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(0, 4), TargetInfoMagic);
        // The 128-byte name field is zeroed, not left at 0xff, so a shorter name is zero-padded.
        info.AsSpan(4, 128).Clear();
        nameBytes.AsSpan().CopyTo(info.AsSpan(4, nameBytes.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(132, 4), checked((uint)firmwareSize));
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(136, 4), firmwareCrc32);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(140, 4), segments[0].TargetAddress);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(144, 4), checked((uint)algorithmSize));
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(148, 4), algorithmCrc32);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(152, 4), (uint)options.PowerMode);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(156, 4), options.Baudrate);
        // Each completion action maps to its own flag bit, and the numeric enum value is not used.
        // Verify modes below use separate bits as well.
        var completionFlags = options.CompletionAction switch
        {
            TargetCompletionAction.None => 0u,
            TargetCompletionAction.SwdReset => 1u,
            TargetCompletionAction.NrstReset => 8u,
            TargetCompletionAction.PowerReset => 16u,
            _ => throw new ArgumentException("Target completion action is invalid.")
        };
        var verifyFlags = options.VerifyMode switch
        {
            TargetVerifyMode.None => 0u,
            TargetVerifyMode.Full => 4u,
            TargetVerifyMode.Crc => 64u,
            _ => throw new ArgumentException("Target verify mode is invalid.")
        };
        // Several fields are packed into one word. For example, a StartAction of numeric value 1
        // with SwdReset, SmartProgram, Crc verify and SecureSwdTransport off gives 0x80 | 1 | 2 |
        // 0x40 | 0x20 = 0xE3. The 0x20 bit is set when secure transport is off.
        var layoutFlags = ((uint)options.StartAction << 7) |
            completionFlags |
            (options.SmartProgram ? 2u : 0u) |
            verifyFlags |
            (options.SecureSwdTransport ? 0u : 0x20u) |
            (options.DisableDoubleBuffer ? 0x200u : 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(160, 4), layoutFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(164, 4), options.AllowedProgramCount);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(168, 4), LayoutVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(172, 4), checked((uint)segments.Count));
        // Up to 32 entries of address and size start at 176 and end at 432, where the region count
        // begins.
        for (var index = 0; index < segments.Count; index++)
        {
            var offset = 176 + index * 8;
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset, 4), segments[index].TargetAddress);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset + 4, 4), segments[index].Size);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(432, 4), checked((uint)flashRegions.Count));
        // Regions are written in the caller's order, not in the sorted order used for clipping.
        for (var index = 0; index < flashRegions.Count; index++)
        {
            var offset = 436 + index * 8;
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset, 4), flashRegions[index].Start);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset + 4, 4), flashRegions[index].Size);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(500, 4), (uint)options.EraseMode);
        nameBitmap.AsSpan().CopyTo(info.AsSpan(NameBitmapOffset, nameBitmap.Length));
        var preScriptSize = options.PreProgramScript?.Image.Length ?? 0;
        var postScriptSize = options.PostProgramScript?.Image.Length ?? 0;
        // Container layout: magic, pre-script size, post-script size, then the pre-script image,
        // with the post-script image packed directly after it. A missing script writes size 0 and
        // no bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(
            info.AsSpan(PreProgramScriptOffset, 4), ScriptContainerMagic);
        BinaryPrimitives.WriteUInt16LittleEndian(
            info.AsSpan(PreProgramScriptOffset + 4, 2), checked((ushort)preScriptSize));
        BinaryPrimitives.WriteUInt16LittleEndian(
            info.AsSpan(PreProgramScriptOffset + 6, 2), checked((ushort)postScriptSize));
        options.PreProgramScript?.Image.CopyTo(info.AsSpan(PreProgramScriptOffset + 8));
        options.PostProgramScript?.Image.CopyTo(info.AsSpan(PreProgramScriptOffset + 8 + preScriptSize));
        // Only the type and key id are written here; the nonce and tag bytes stay 0xff.
        BinaryPrimitives.WriteUInt32LittleEndian(
            info.AsSpan(EncryptionOffset, 4), EncryptionTypeAsconAead128);
        BinaryPrimitives.WriteUInt32LittleEndian(
            info.AsSpan(EncryptionOffset + 4, 4), EncryptionKeyId);
        BinaryPrimitives.WriteUInt32LittleEndian(
            info.AsSpan(AuxiliaryDirectoryOffset, 4), AuxiliaryDirectoryMagic);
        // The directory header holds the magic, a fixed byte 1, the entry count, an entry size of
        // 20 and four zeroed bytes. Entries then follow at 4012. Four entries end at 4092, inside
        // the 4 KiB area.
        info[AuxiliaryDirectoryOffset + 4] = 1;
        info[AuxiliaryDirectoryOffset + 5] = checked((byte)auxiliaryEntries.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(AuxiliaryDirectoryOffset + 6, 2), 20);
        info.AsSpan(AuxiliaryDirectoryOffset + 8, 4).Clear();
        for (var index = 0; index < auxiliaryEntries.Count; index++)
        {
            var item = auxiliaryEntries[index];
            var offset = AuxiliaryDirectoryOffset + 12 + index * 20;
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset, 4), item.Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset + 4, 4), item.Size);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset + 8, 4), item.Crc32);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset + 12, 4), item.FlashStart);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(offset + 16, 4), item.FlashSize);
        }
        return (info, 0xffff_ffff);
    }

    /// <summary>
    /// Directory entry for one auxiliary package: its offset and size inside the algorithm area,
    /// the CRC of the bytes as copied there, and the Flash range passed through from the input.
    /// </summary>
    private sealed record AuxiliaryEntry(uint Offset, uint Size, uint Crc32,
        uint FlashStart, uint FlashSize);

    private static byte[] BuildRuntimeArea(uint firmwareCrc32, uint algorithmCrc32)
    {
        // Only the first of the four 4 KiB copies is filled in; the other three stay fully 0xff.
        var area = new byte[RuntimeAreaSize];
        Array.Fill(area, (byte)0xff);
        var block = area.AsSpan(0, RuntimeCopySize);
        BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(0, 4), algorithmCrc32);
        BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(4, 4), firmwareCrc32);
        BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(8, 4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(12, 4), RuntimeMagic);
        // The word at 4088 is zeroed before the CRC is taken, so it is part of the checked bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(4088, 4), 0);
        // The CRC covers bytes 0 to 4091 of the copy, including the 0xff filler, and is stored in
        // its last word at 4092.
        var crc = Crc.Ieee32(block[..4092]);
        BinaryPrimitives.WriteUInt32LittleEndian(block.Slice(4092, 4), crc);
        return area;
    }
}
