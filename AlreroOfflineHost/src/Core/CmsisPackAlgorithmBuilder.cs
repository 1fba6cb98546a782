/*
 * Reads a CMSIS-Pack zip archive and walks its PDSC XML to collect each device's memories and
 * Flash algorithm entries, which pass down from family to sub-family, device and variant elements.
 * It then turns a chosen FLM file, an ARM ELF, into a compact reduced package. That package holds
 * a table of addresses, entry offsets and FlashDevice parameters, then the sector table, then the
 * algorithm image, which is placed at the top of a chosen RAM window. Build picks the FLM whose
 * Flash regions cover the most firmware bytes and appends a stub to it. BuildAuxiliaryAlgorithms
 * picks, without a stub, up to four FLMs that cover pre-program script writes. Each public call
 * reopens the archive and parses the PDSC again, so calls share no state.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace Alrero.Offline.Host.Core;

public static class CmsisPackAlgorithmBuilder
{
    /// <summary>
    /// PdscDirectory is the folder of the .pdsc entry inside the archive; algorithm paths in the
    /// PDSC are resolved relative to it.
    /// </summary>
    private sealed record PackContext(string PdscDirectory, IReadOnlyList<DeviceDescriptor> Devices);
    private sealed record DeviceDescriptor(string Name, IReadOnlyList<MemoryDescriptor> Memories, IReadOnlyList<AlgorithmDescriptor> Algorithms);
    private sealed record MemoryDescriptor(string Name, uint Start, uint Size, string Access)
    {
        /// <summary>
        /// A blank name falls back to start and size in hex, for example "08000000:00020000", so
        /// unnamed memories at different ranges do not replace each other while merging.
        /// </summary>
        public string Key => string.IsNullOrWhiteSpace(Name) ? $"{Start:X8}:{Size:X8}" : Name;
    }

    private sealed record AlgorithmDescriptor(string Path, uint Start, uint Size, uint RamStart, uint RamSize)
    {
        /// <summary>
        /// The key includes the range as well as the path, so the same FLM listed with two
        /// different ranges stays as two descriptors.
        /// </summary>
        public string Key => $"{Start:X8}:{Size:X8}:{Path}";
    }

    /// <summary>
    /// Holds one parsed FLM: its load image, symbol values, FlashDevice parameters and sector
    /// table. Parse validates the ELF and builds the object; BuildReducedPackage then lays it out
    /// for a given RAM window.
    /// </summary>
    private sealed class FlmImage
    {
        /// <summary>
        /// Symbol name to st_value, with the first occurrence kept; values are PrgCode-relative
        /// because PrgCode must start at address 0.
        /// </summary>
        private readonly Dictionary<string, uint> _symbols;
        /// <summary>
        /// The flat load image from address 0, with code and initialised data copied in and the
        /// zero-init area left as zeros.
        /// </summary>
        private readonly byte[] _algoData;
        /// <summary>
        /// Address of the writable data within the image; it is later shifted by the RAM load
        /// address to give the data base.
        /// </summary>
        private readonly uint _rwStart;
        /// <summary>
        /// Pairs of (address, size) in FlashDevice order, ended by the all-ones terminator, with
        /// between 1 and 512 entries.
        /// </summary>
        private readonly IReadOnlyList<(uint Address, uint Size)> _sectors;

        public uint FlashStart { get; }
        public uint FlashSize { get; }
        public uint PageSize { get; }
        public byte ValueEmpty { get; }
        public uint ProgramTimeoutMs { get; }
        public uint EraseTimeoutMs { get; }

        private FlmImage(
            Dictionary<string, uint> symbols,
            byte[] algoData,
            uint rwStart,
            uint flashStart,
            uint flashSize,
            uint pageSize,
            byte valueEmpty,
            uint programTimeoutMs,
            uint eraseTimeoutMs,
            IReadOnlyList<(uint, uint)> sectors)
        {
            _symbols = symbols;
            _algoData = algoData;
            _rwStart = rwStart;
            FlashStart = flashStart;
            FlashSize = flashSize;
            PageSize = pageSize;
            ValueEmpty = valueEmpty;
            ProgramTimeoutMs = programTimeoutMs;
            EraseTimeoutMs = eraseTimeoutMs;
            _sectors = sectors;
        }

        /// <summary>
        /// Checks the ELF32 header, reads the section headers, resolves the symbols, builds the
        /// load image and decodes the FlashDevice structure that the FlashDevice symbol points to.
        /// Any inconsistency throws InvalidDataException, and arithmetic overflow throws from the
        /// checked blocks.
        /// </summary>
        public static FlmImage Parse(byte[] elf)
        {
            if (elf.Length < 52 || elf[0] != 0x7f || elf[1] != (byte)'E' || elf[2] != (byte)'L' || elf[3] != (byte)'F')
                throw new InvalidDataException("FLM is not an ELF file.");
            if (elf[4] != 1 || elf[5] != 1) // ELFCLASS32, ELFDATA2LSB
                throw new InvalidDataException("FLM must be ELF32 little-endian.");
            // The e_machine field at offset 18 must be 40.
            if (BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(18, 2)) != 40) // EM_ARM
                throw new InvalidDataException("FLM ELF machine is not ARM.");

            // The standard ELF32 header fields: e_shoff at 32, e_shentsize at 46, e_shnum at 48
            // and e_shstrndx at 50.
            ulong shoff = BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(32, 4));
            ushort shEntrySize = BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(46, 2));
            ushort shNum = BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(48, 2));
            ushort shStr = BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(50, 2));
            if (shEntrySize < 40 || shNum == 0 || shStr >= shNum)
                throw new InvalidDataException("FLM ELF section table is invalid.");
            // The check is done in ulong so that a huge shoff or count cannot wrap and pass.
            if (shoff + (ulong)shEntrySize * shNum > (ulong)elf.Length)
                throw new InvalidDataException("FLM ELF section table is truncated.");

            var raw = new List<RawSection>(shNum);
            for (int i = 0; i < shNum; i++)
            {
                int p = checked((int)(shoff + (uint)i * shEntrySize));
                // The section header fields read are sh_name, sh_type, sh_addr, sh_offset,
                // sh_size, sh_link and sh_entsize, at offsets 0, 4, 12, 16, 20, 24 and 36.
                raw.Add(new RawSection(
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p, 4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p + 4, 4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p + 12, 4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p + 16, 4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p + 20, 4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p + 24, 4)),
                    BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(p + 36, 4))));
            }

            var shstr = raw[shStr];
            var shstrBytes = SliceFile(elf, shstr.Offset, shstr.Size, "section name table");
            // A section's name is read from the section name table by its name offset; an
            // out-of-range offset gives an empty name instead of throwing.
            var sections = raw.Select((section, index) => new ElfSection(
                index,
                ReadCString(shstrBytes, section.NameOffset),
                section.Type,
                section.Address,
                section.Offset,
                section.Size,
                section.Link,
                section.EntrySize)).ToList();

            var symbols = ReadSymbols(elf, sections);
            // These five symbols must exist; EraseChip and Verify are optional and become
            // MissingEntry later.
            foreach (var required in new[] { "Init", "UnInit", "EraseSector", "ProgramPage", "FlashDevice" })
            {
                if (!symbols.ContainsKey(required))
                    throw new InvalidDataException($"FLM is missing symbol '{required}'.");
            }

            // Type 1 is SHT_PROGBITS; SingleOrDefault also throws if two such PrgCode sections
            // exist.
            var code = sections.SingleOrDefault(s => s.Name == "PrgCode" && s.Type == 1)
                ?? throw new InvalidDataException("FLM is missing PrgCode PROGBITS section.");
            if (code.Address != 0)
                throw new InvalidDataException($"FLM PrgCode must start at address 0, got 0x{code.Address:X8}.");

            var data = sections.SingleOrDefault(s => s.Name == "PrgData" && s.Type == 1);
            var bss = sections.SingleOrDefault(s => s.Name == "PrgData" && s.Type == 8); // SHT_NOBITS
            // Without PrgData the writable area starts right after the code with size 0, and the
            // zero-init area defaults to just after that.
            uint rwStart = data?.Address ?? checked(code.Address + code.Size);
            uint rwSize = data?.Size ?? 0;
            uint zeroStart = bss?.Address ?? checked(rwStart + rwSize);
            uint zeroSize = bss?.Size ?? 0;
            // The image spans up to the furthest end of the three areas. For example, code 0x300,
            // data at 0x300 of size 0x10 and bss at 0x310 of size 0x40 give 0x350 bytes.
            ulong imageSize = new[]
            {
                (ulong)code.Address + code.Size,
                (ulong)rwStart + rwSize,
                (ulong)zeroStart + zeroSize
            }.Max();
            if (imageSize == 0 || imageSize > int.MaxValue)
                throw new InvalidDataException("FLM algorithm image size is invalid.");

            // The zero-init section is never copied; it stays zero because a new byte array starts
            // zeroed.
            var algoData = new byte[(int)imageSize];
            CopySection(elf, code, algoData);
            if (data is not null) CopySection(elf, data, algoData);

            uint deviceAddress = symbols["FlashDevice"];
            // Reads the fixed 0xA0-byte FlashDevice part through the section map, since the symbol
            // holds a virtual address, not a file offset.
            byte[] device = ReadVirtual(elf, sections, deviceAddress, 0xA0);
            // The fields are taken at fixed offsets: base address 0x84, size 0x88, page size 0x8C,
            // empty byte 0x94, and program and erase timeouts at 0x98 and 0x9C.
            uint flashStart = BinaryPrimitives.ReadUInt32LittleEndian(device.AsSpan(0x84, 4));
            uint flashSize = BinaryPrimitives.ReadUInt32LittleEndian(device.AsSpan(0x88, 4));
            uint pageSize = BinaryPrimitives.ReadUInt32LittleEndian(device.AsSpan(0x8C, 4));
            byte valueEmpty = device[0x94];
            uint programTimeout = BinaryPrimitives.ReadUInt32LittleEndian(device.AsSpan(0x98, 4));
            uint eraseTimeout = BinaryPrimitives.ReadUInt32LittleEndian(device.AsSpan(0x9C, 4));
            if (flashSize == 0 || pageSize == 0)
                throw new InvalidDataException("FLM FlashDevice has invalid flash/page size.");

            var sectors = new List<(uint, uint)>();
            // Sector entries follow at 0xA0 as 8-byte (size, address) pairs; the table ends at the
            // first pair with both words all ones, or after 512 entries.
            for (int i = 0; i < 512; i++)
            {
                // Reading an entry outside PROGBITS data throws, so a table with no terminator
                // that runs off the section fails here.
                var entry = ReadVirtual(elf, sections, checked(deviceAddress + 0xA0 + (uint)i * 8), 8);
                uint sectorSize = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(0, 4));
                uint sectorAddress = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(4, 4));
                if (sectorSize == 0xFFFFFFFF && sectorAddress == 0xFFFFFFFF)
                    break;
                if (sectorSize == 0 || sectorAddress == 0xFFFFFFFF)
                    throw new InvalidDataException("FLM FlashDevice sector table is invalid.");
                sectors.Add((sectorAddress, sectorSize));
            }
            if (sectors.Count == 0)
                throw new InvalidDataException("FLM FlashDevice has no sector table entries.");

            return new FlmImage(
                symbols,
                algoData,
                rwStart,
                flashStart,
                flashSize,
                pageSize,
                valueEmpty,
                programTimeout,
                eraseTimeout,
                sectors);
        }

        /// <summary>
        /// Builds the bytes of the reduced package. The program image is placed at the top of RAM,
        /// with the page buffer or buffers below it and the stack at the bottom. The package is a
        /// table of words, then the sectors, then the program image, and it must fit in 16 KiB.
        /// </summary>
        public byte[] BuildReducedPackage(uint ramStart, uint ramSize, bool secureSwdTransport = false, bool targetCrcAnalyzer = false)
        {
            // Rounds the algorithm up to 4 bytes; a 0x3FD-byte image pads to 0x400, so
            // programOrigin becomes 0x404 after the 4-byte header word.
            int paddedAlgo = (_algoData.Length + 3) & ~3;
            int programOrigin = checked(4 + paddedAlgo);
            bool appendStub = secureSwdTransport || targetCrcAnalyzer;
            byte[] stub = secureSwdTransport ? SwdTransportStub.Bytes : targetCrcAnalyzer ? Crc32TargetStub.Bytes : [];
            // The SWD stub gets 168 bytes of transport space and the CRC stub 4, written into the
            // footer as the third word.
            int transportSize = secureSwdTransport ? 168 : 4;
            const uint SwdSectionMagic = 0x33445753; // "SWD3"
            const uint TargetCrcSectionMagic = 0x31435243; // "CRC1"
            // When a stub is appended, the image is laid out as header, algorithm, stub at a
            // 4-aligned offset, then transport space at an 8-aligned offset, with a 16-byte footer
            // last. For example, with programOrigin 0x404 and a 0x100-byte stub, stubOffset is
            // 0x404, transportOffset is AlignUp(0x504, 8) = 0x508, and the length is 0x508 +
            // transportSize + 16.
            uint stubOffset = appendStub ? AlignUp((uint)programOrigin, 4) : 0;
            uint transportOffset = appendStub ? AlignUp(checked(stubOffset + (uint)stub.Length), 8) : 0;
            // Without a stub, the image is just the header word plus the padded algorithm.
            byte[] programImage = new byte[appendStub ? checked((int)transportOffset + transportSize + 16) : programOrigin];
            BinaryPrimitives.WriteUInt32LittleEndian(programImage.AsSpan(0, 4), FlashBlobHeader);
            _algoData.CopyTo(programImage, 4);
            if (appendStub)
            {
                stub.CopyTo(programImage, checked((int)stubOffset));
                var footer = programImage.AsSpan(programImage.Length - 16, 16);
                uint marker = secureSwdTransport ? SwdSectionMagic : TargetCrcSectionMagic;
                BinaryPrimitives.WriteUInt32LittleEndian(footer, marker);
                BinaryPrimitives.WriteUInt32LittleEndian(footer[4..], stubOffset);
                BinaryPrimitives.WriteUInt32LittleEndian(footer[8..], transportOffset);
                BinaryPrimitives.WriteUInt32LittleEndian(footer[12..], checked((uint)transportSize));
            }

            // The worked RAM layout is for RAM 0x20000000 of size 0x5000, image length 0x808 and
            // PageSize 0x400. That gives programStart 0x200047F8, algorithmBuffer
            // AlignDown(0x200043F8, 16) = 0x200043F0 and a second buffer candidate of 0x20003FF0.
            uint stack = AlignUp(ramStart, 4);
            ulong end = (ulong)ramStart + ramSize;
            if (end > uint.MaxValue)
                throw new InvalidDataException("RAM region exceeds uint32 address space.");
            uint bufferEnd = AlignDown((uint)end, 4);
            if (bufferEnd <= stack)
                throw new InvalidDataException("RAM region is too small for FLM.");
            if ((ulong)programImage.Length > (ulong)bufferEnd - stack)
                throw new InvalidDataException("FLM image does not fit in RAM.");
            // The image is placed flush against the aligned end of RAM, so its start is bufferEnd
            // minus its length.
            uint programStart = checked(bufferEnd - (uint)programImage.Length);
            // The writable data base is the load address plus the 4-byte header plus the data's
            // offset within the algorithm image.
            uint rwBase = checked(programStart + 4 + _rwStart);
            // One page-sized buffer sits below the image, aligned down to 16; the stack grows up
            // from the bottom of RAM toward it.
            uint algorithmBuffer = AlignDown(checked(programStart - PageSize), 16);
            if (algorithmBuffer < stack)
                throw new InvalidDataException("RAM does not have room for FLM page buffer.");
            ulong stackSpace = (ulong)algorithmBuffer - stack;
            int minimumStack = secureSwdTransport ? MinimumSecureTransportStackSize : MinimumStackSize;
            if (stackSpace < (ulong)minimumStack)
                throw new InvalidDataException($"RAM does not have room for the {minimumStack}-byte FLM/SWD transport stack.");
            // A second page buffer below the first is used only if it stays above the stack base
            // with at least 512 bytes of stack below it. Otherwise both buffer words point at the
            // same single buffer.
            bool canUseSplitProgramBuffer = algorithmBuffer >= PageSize;
            uint programBuffer2Candidate = canUseSplitProgramBuffer ? AlignDown(algorithmBuffer - PageSize, 16) : 0;
            bool hasSplitProgramBuffer = canUseSplitProgramBuffer &&
                                         programBuffer2Candidate >= stack &&
                                         (programBuffer2Candidate - stack) >= MinimumTwoBufferStackSize;
            uint programBuffer = hasSplitProgramBuffer ? programBuffer2Candidate : algorithmBuffer;

            // The order of these 19 words is the layout of the package header, so it must not
            // change. The sector count comes last, and the sector pairs follow immediately after
            // it.
            uint[] words =
            [
                (uint)programImage.Length,
                rwBase,
                programStart,
                programBuffer,
                algorithmBuffer,
                PageSize,
                EntryOffset("Init"),
                EntryOffset("UnInit"),
                EntryOffset("EraseChip"),
                EntryOffset("EraseSector"),
                EntryOffset("ProgramPage"),
                EntryOffset("Verify"),
                FlashStart,
                FlashSize,
                PageSize,
                ValueEmpty,
                ProgramTimeoutMs,
                EraseTimeoutMs,
                checked((uint)_sectors.Count)
            ];

            // Header plus sectors, rounded to 4. For example, with 2 sectors that is 76 + 16 = 92
            // bytes, and the program image starts at offset 92.
            int fixedSize = checked((words.Length * 4 + _sectors.Count * 8 + 3) & ~3);
            int used = checked(fixedSize + programImage.Length);
            if (used > AlgorithmAreaSize)
                throw new InvalidDataException($"Reduced FLM package is {used} bytes and exceeds the fixed 16 KiB algorithm area.");

            byte[] output = new byte[used];
            // The buffer is pre-filled with 0xFF, so any byte not written later reads as erased.
            Array.Fill(output, (byte)0xFF);
            for (int i = 0; i < words.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(i * 4, 4), words[i]);

            int offset = words.Length * 4;
            // Sectors are written address first, then size, which is the reverse of the order they
            // are read from the FLM.
            foreach (var sector in _sectors)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset, 4), sector.Address);
                BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(offset + 4, 4), sector.Size);
                offset += 8;
            }
            programImage.CopyTo(output, fixedSize);
            return output;
        }

        private uint EntryOffset(string name)
        {
            // Symbol values are offsets from the start of PrgCode, and PrgCode sits at image
            // offset 4. A missing optional entry point becomes MissingEntry.
            return _symbols.TryGetValue(name, out uint address) ? checked(4 + address) : MissingEntry;
        }

        /// <summary>
        /// Scans every section of type 2 (SHT_SYMTAB). Each one's sh_link names its string table.
        /// Only the first 16 bytes of each entry are read: st_name at offset 0 and st_value at
        /// offset 4.
        /// </summary>
        private static Dictionary<string, uint> ReadSymbols(byte[] elf, IReadOnlyList<ElfSection> sections)
        {
            var result = new Dictionary<string, uint>(StringComparer.Ordinal);
            foreach (var table in sections.Where(s => s.Type == 2))
            {
                if (table.Link >= sections.Count)
                    throw new InvalidDataException("FLM symbol table string link is invalid.");
                var strings = sections[(int)table.Link];
                var stringBytes = SliceFile(elf, strings.Offset, strings.Size, "symbol string table");
                // An entry size of 0 is treated as the ELF32 symbol size of 16; a table that is
                // not a whole number of entries is rejected.
                uint entrySize = table.EntrySize == 0 ? 16u : table.EntrySize;
                if (entrySize < 16 || table.Size % entrySize != 0)
                    throw new InvalidDataException("FLM symbol table entry size is invalid.");
                uint count = table.Size / entrySize;
                for (uint i = 0; i < count; i++)
                {
                    uint entry = checked(table.Offset + i * entrySize);
                    var bytes = SliceFile(elf, entry, 16, "symbol table entry");
                    uint name = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(0, 4));
                    uint value = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
                    string symbolName = ReadCString(stringBytes, name);
                    // Unnamed symbols are skipped, and the first table and entry to define a name
                    // wins.
                    if (symbolName.Length > 0 && !result.ContainsKey(symbolName))
                        result[symbolName] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads bytes at a virtual address by finding the PROGBITS section that holds each part. A
        /// read can cross into the next section, for example 8 bytes starting 4 bytes before one
        /// section ends. Any gap that no section holds throws.
        /// </summary>
        private static byte[] ReadVirtual(byte[] elf, IReadOnlyList<ElfSection> sections, uint address, int length)
        {
            var result = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                uint current = checked(address + (uint)offset);
                var section = sections.FirstOrDefault(s => s.Type == 1 && s.Address <= current && current < (ulong)s.Address + s.Size)
                    ?? throw new InvalidDataException($"FLM virtual address 0x{current:X8} is not backed by PROGBITS data.");
                uint sectionOffset = current - section.Address;
                // The amount taken is limited to what is left in this section, and the loop
                // continues at the next address.
                int count = (int)Math.Min((uint)(length - offset), section.Size - sectionOffset);
                var source = SliceFile(elf, checked(section.Offset + sectionOffset), (uint)count, "virtual data");
                source.CopyTo(result, offset);
                offset += count;
            }
            return result;
        }

        /// <summary>
        /// Copies a section's file bytes to its address inside the image, failing if it would run
        /// past the image end.
        /// </summary>
        private static void CopySection(byte[] elf, ElfSection section, byte[] destination)
        {
            var source = SliceFile(elf, section.Offset, section.Size, section.Name);
            if ((ulong)section.Address + section.Size > (ulong)destination.Length)
                throw new InvalidDataException($"FLM section '{section.Name}' exceeds algorithm image.");
            source.CopyTo(destination, checked((int)section.Address));
        }

        /// <summary>
        /// Returns a copy of the range after a ulong bounds check, so offset plus size cannot wrap.
        /// </summary>
        private static byte[] SliceFile(byte[] data, uint offset, uint size, string name)
        {
            if ((ulong)offset + size > (ulong)data.Length)
                throw new InvalidDataException($"FLM {name} is truncated.");
            return data.AsSpan(checked((int)offset), checked((int)size)).ToArray();
        }

        /// <summary>
        /// An offset past the table gives an empty string; a missing terminator reads to the table
        /// end.
        /// </summary>
        private static string ReadCString(byte[] table, uint offset)
        {
            if (offset >= (uint)table.Length) return string.Empty;
            int start = checked((int)offset);
            int end = start;
            while (end < table.Length && table[end] != 0) end++;
            return Encoding.ASCII.GetString(table, start, end - start);
        }

        /// <summary>
        /// Works only for power-of-two alignments, which is what every caller passes; checked makes
        /// a wrap near uint.MaxValue throw.
        /// </summary>
        private static uint AlignUp(uint value, uint alignment)
        {
            return checked((value + alignment - 1) & ~(alignment - 1));
        }

        /// <summary>
        /// Clears the low bits; the same power-of-two rule applies as for AlignUp.
        /// </summary>
        private static uint AlignDown(uint value, uint alignment)
        {
            return value & ~(alignment - 1);
        }

        private sealed record RawSection(uint NameOffset, uint Type, uint Address, uint Offset, uint Size, uint Link, uint EntrySize);
        private sealed record ElfSection(int Index, string Name, uint Type, uint Address, uint Offset, uint Size, uint Link, uint EntrySize);
    }

    /// <summary>
    /// Written as the first word of every program image, before the algorithm bytes.
    /// </summary>
    private const uint FlashBlobHeader = 0xE7FDBE00;
    /// <summary>
    /// Stored in place of the entry offset of an optional function that the FLM does not define.
    /// </summary>
    private const uint MissingEntry = 0xFFFFFFFF;
    /// <summary>
    /// The whole reduced package, including header, sectors and program image, must fit within this
    /// many bytes.
    /// </summary>
    private const int AlgorithmAreaSize = 16 * 1024;
    /// <summary>
    /// The minimum stack is the bytes between the stack base and the page buffer: 64 bytes normally
    /// and 256 with the SWD transport stub.
    /// </summary>
    private const int MinimumStackSize = 64;
    private const int MinimumSecureTransportStackSize = 256;
    /// <summary>
    /// Stack space required below a second page buffer before that buffer is used.
    /// </summary>
    private const int MinimumTwoBufferStackSize = 512;

    /// <summary>
    /// Returns device names from the PDSC, each name once regardless of case and sorted without
    /// regard to case.
    /// </summary>
    public static IReadOnlyList<CmsisPackDeviceInfo> ListDevices(ReadOnlySpan<byte> packBytes)
    {
        using var stream = new MemoryStream(packBytes.ToArray(), writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        return LoadContext(archive).Devices
            .Select(d => d.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => new CmsisPackDeviceInfo(name))
            .ToArray();
    }

    /// <summary>
    /// Validates the inputs, then finds the device by trimmed name without regard to case. Every
    /// FLM of the device is tried, and each one whose Flash regions hold some firmware bytes is
    /// kept as a candidate. The best candidate is built with the CRC stub, or with the SWD stub
    /// when secureSwdTransport is set.
    /// </summary>
    public static CmsisAlgorithmBuildResult Build(
        ReadOnlySpan<byte> packBytes,
        string deviceName,
        IReadOnlyList<IntelHexSegment> firmwareSegments,
        bool secureSwdTransport = true,
        int ramUsagePercent = 100)
    {
        ValidateRamUsagePercent(ramUsagePercent);
        if (string.IsNullOrWhiteSpace(deviceName))
            throw new ArgumentException("Target device must be selected.");
        if (firmwareSegments.Count == 0)
            throw new ArgumentException("Firmware must contain at least one address segment.");

        using var stream = new MemoryStream(packBytes.ToArray(), writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        var context = LoadContext(archive);
        var device = context.Devices.FirstOrDefault(d => string.Equals(d.Name, deviceName.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"CMSIS-Pack does not define device '{deviceName}'.");

        var candidates = new List<(AlgorithmDescriptor Descriptor, FlmImage Flm, IReadOnlyList<CmsisFlashRegion> Regions, ulong Covered)>();
        var parseErrors = new List<string>();
        // A failure anywhere in reading, parsing or matching one FLM is recorded and that FLM is
        // skipped, so one bad file does not stop the others.
        foreach (var descriptor in device.Algorithms)
        {
            try
            {
                byte[] elf = ReadEntry(archive, context.PdscDirectory, descriptor.Path);
                var flm = FlmImage.Parse(elf);
                // Flash regions must lie inside the FLM's FlashDevice range and, when the PDSC
                // gives one, inside the algorithm's own range.
                var regions = device.Memories
                    .Where(IsFlash)
                    .Where(memory => RegionFitsAlgorithm(memory, descriptor, flm))
                    .OrderBy(memory => memory.Start)
                    .Select(memory => new CmsisFlashRegion(memory.Start, memory.Size))
                    .ToArray();
                // Sums the bytes where each firmware segment overlaps each region. For example, a
                // 0x1000-byte segment at 0x08000000 and a 0x800-byte region at the same start add
                // 0x800.
                ulong covered = firmwareSegments.Aggregate(0UL, (total, segment) =>
                    total + regions.Aggregate(0UL, (subtotal, region) => subtotal + IntersectionSize(segment.StartAddress, (uint)segment.Data.Length, region.Start, region.Size)));
                if (covered > 0)
                    candidates.Add((descriptor, flm, regions, covered));
            }
            catch (Exception ex)
            {
                parseErrors.Add($"{descriptor.Path}: {ex.Message}");
            }
        }

        if (candidates.Count == 0)
        {
            // At most the first three parse errors are added to the message.
            string errors = parseErrors.Count == 0 ? string.Empty : $" FLM parse errors: {string.Join(" | ", parseErrors.Take(3))}";
            throw new InvalidDataException($"Firmware has no data in a Flash region of device '{device.Name}'.{errors}");
        }

        // The FLM covering the most firmware bytes wins. Ties go to the smaller FlashSize, then to
        // the path in case-insensitive order.
        var selected = candidates.OrderByDescending(item => item.Covered).ThenBy(item => item.Flm.FlashSize).ThenBy(item => item.Descriptor.Path, StringComparer.OrdinalIgnoreCase).First();
        if (selected.Regions.Count > 16)
            throw new InvalidDataException("Device defines more than 16 Flash regions for the selected FLM.");
        var ram = SelectRam(device, selected.Descriptor, ramUsagePercent)
            ?? throw new InvalidDataException($"Device '{device.Name}' has no usable RAM region for the FLM algorithm.");
        byte[] reduced = selected.Flm.BuildReducedPackage(ram.Start, ram.Size, secureSwdTransport, targetCrcAnalyzer: true);
        return new CmsisAlgorithmBuildResult(
            reduced,
            device.Name,
            selected.Descriptor.Path,
            selected.Flm.FlashStart,
            selected.Flm.FlashSize,
            selected.Flm.PageSize,
            ram.Start,
            ram.Size,
            selected.Regions);
    }

    /// <summary>
    /// For each pre-program script write, picks an FLM whose FlashDevice range and PDSC range both
    /// hold the write's bytes. Each distinct path is built once with no stub. An empty write list
    /// returns an empty result before the device name is checked.
    /// </summary>
    public static IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult> BuildAuxiliaryAlgorithms(
        ReadOnlySpan<byte> packBytes,
        string deviceName,
        IReadOnlyList<TargetScriptMemoryWrite> writes,
        int ramUsagePercent = 100)
    {
        ValidateRamUsagePercent(ramUsagePercent);
        if (writes.Count == 0) return [];
        if (string.IsNullOrWhiteSpace(deviceName))
            throw new ArgumentException("Target device must be selected.");

        using var stream = new MemoryStream(packBytes.ToArray(), writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        var context = LoadContext(archive);
        var device = context.Devices.FirstOrDefault(d => string.Equals(d.Name, deviceName.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"CMSIS-Pack does not define device '{deviceName}'.");
        var images = new List<(AlgorithmDescriptor Descriptor, FlmImage Flm)>();
        var failures = new List<(AlgorithmDescriptor Descriptor, string Error)>();
        foreach (var descriptor in device.Algorithms)
        {
            try
            {
                images.Add((descriptor, FlmImage.Parse(ReadEntry(archive, context.PdscDirectory, descriptor.Path))));
            }
            catch (Exception ex)
            {
                // Incompatible algorithm metadata never matters unless a pre-load write needs it.
                failures.Add((descriptor, ex.Message));
            }
        }

        var selected = new List<(AlgorithmDescriptor Descriptor, FlmImage Flm)>();
        foreach (var write in writes)
        {
            // The write covers [Address, Address + Width), computed in ulong so a write at the top
            // of the address space does not wrap.
            ulong end = (ulong)write.Address + write.Width;
            // An FLM with an explicit PDSC range is preferred to one without (size 0 sorts last).
            // Among those, the smaller PDSC range wins, then the smaller FlashSize.
            var match = images.Where(item => write.Address >= item.Flm.FlashStart
                                             && end <= (ulong)item.Flm.FlashStart + item.Flm.FlashSize
                                             && (item.Descriptor.Size == 0
                                                 || (write.Address >= item.Descriptor.Start
                                                     && end <= (ulong)item.Descriptor.Start + item.Descriptor.Size)))
                .OrderBy(item => item.Descriptor.Size == 0 ? ulong.MaxValue : item.Descriptor.Size)
                .ThenBy(item => item.Flm.FlashSize)
                .FirstOrDefault();
            // When nothing matches, the default tuple has a null Descriptor and the write is
            // ignored, unless the PDSC range of an algorithm that failed to load holds it.
            // Algorithms are added once per path.
            var failure = failures.FirstOrDefault(item => item.Descriptor.Size == 0
                                                          || (write.Address >= item.Descriptor.Start
                                                              && end <= (ulong)item.Descriptor.Start + item.Descriptor.Size));
            if (match.Descriptor is null && failure.Descriptor is not null)
                throw new InvalidDataException($"Pre-program script writes 0x{write.Address:X8}, but Flash Algorithm '{failure.Descriptor.Path}' cannot be used: {failure.Error}");
            if (match.Descriptor is not null && match.Flm is not null && !selected.Any(item => string.Equals(item.Descriptor.Path, match.Descriptor.Path, StringComparison.OrdinalIgnoreCase)))
                selected.Add(match);
        }

        // At most four distinct auxiliary FLMs are allowed across all writes.
        if (selected.Count > 4)
            throw new InvalidDataException("Pre-program script requires more than four auxiliary Flash Algorithms.");
        return selected.Select(item =>
        {
            var ram = SelectRam(device, item.Descriptor, ramUsagePercent)
                ?? throw new InvalidDataException($"Device '{device.Name}' has no usable RAM region for '{item.Descriptor.Path}'.");
            byte[] reduced = item.Flm.BuildReducedPackage(ram.Start, ram.Size);
            return new CmsisAuxiliaryAlgorithmBuildResult(
                reduced,
                item.Descriptor.Path,
                item.Flm.FlashStart,
                item.Flm.FlashSize,
                item.Flm.PageSize,
                ram.Start,
                ram.Size);
        }).ToArray();
    }

    /// <summary>
    /// A memory counts as Flash if its access string holds 'x', its name contains FLASH, or its
    /// name starts with IROM, all without regard to case.
    /// </summary>
    private static bool IsFlash(MemoryDescriptor memory)
    {
        return memory.Access.Contains("x", StringComparison.OrdinalIgnoreCase)
               ||
               memory.Name.Contains("FLASH", StringComparison.OrdinalIgnoreCase) ||
               memory.Name.StartsWith("IROM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The memory must lie within the FLM's device range. A nonzero PDSC algorithm size further
    /// limits it to [start, start + size); a size of zero puts no extra limit on it.
    /// </summary>
    private static bool RegionFitsAlgorithm(MemoryDescriptor memory, AlgorithmDescriptor descriptor, FlmImage flm)
    {
        ulong memoryEnd = (ulong)memory.Start + memory.Size;
        ulong flmEnd = (ulong)flm.FlashStart + flm.FlashSize;
        if (memory.Start < flm.FlashStart || memoryEnd > flmEnd)
            return false;
        if (descriptor.Size == 0)
            return true;
        ulong algorithmEnd = (ulong)descriptor.Start + descriptor.Size;
        return memory.Start >= descriptor.Start && memoryEnd <= algorithmEnd;
    }

    /// <summary>
    /// Overlap length of two ranges in ulong. For example, [0x100, 0x200) and [0x180, 0x300) give
    /// 0x80; ranges that do not overlap give 0.
    /// </summary>
    private static ulong IntersectionSize(uint firstStart, uint firstSize, uint secondStart, uint secondSize)
    {
        ulong start = Math.Max(firstStart, secondStart);
        ulong end = Math.Min((ulong)firstStart + firstSize, (ulong)secondStart + secondSize);
        return end <= start ? 0 : end - start;
    }

    /// <summary>
    /// Uses the first entry ending in .pdsc. Every family element anywhere in the document is
    /// matched by local name, so XML namespaces are ignored.
    /// </summary>
    private static PackContext LoadContext(ZipArchive archive)
    {
        var pdsc = archive.Entries.FirstOrDefault(entry => entry.FullName.EndsWith(".pdsc", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("CMSIS-Pack does not contain a .pdsc file.");
        XDocument document;
        using (var pdscStream = pdsc.Open())
            document = XDocument.Load(pdscStream, LoadOptions.None);

        var devices = new List<DeviceDescriptor>();
        foreach (var family in document.Descendants().Where(e => e.Name.LocalName == "family"))
            Traverse(family, [], [], devices);
        if (devices.Count == 0)
            throw new InvalidDataException("CMSIS-Pack PDSC contains no devices.");

        // A pdsc at the archive root gives an empty directory, so algorithm paths are then used as
        // they are.
        int slash = pdsc.FullName.LastIndexOf('/');
        string dir = slash >= 0 ? pdsc.FullName[..slash] : string.Empty;
        return new PackContext(dir, devices);
    }

    /// <summary>
    /// Depth-first walk of family, subFamily, device and variant elements. Each level merges its
    /// own memory and algorithm children over what it inherited, so entries with the same key from
    /// a deeper level replace the outer ones.
    /// </summary>
    private static void Traverse(
        XElement element,
        IReadOnlyList<MemoryDescriptor> inheritedMemories,
        IReadOnlyList<AlgorithmDescriptor> inheritedAlgorithms,
        List<DeviceDescriptor> devices)
    {
        IReadOnlyList<MemoryDescriptor> memories = MergeMemories(inheritedMemories, element.Elements().Where(e => e.Name.LocalName == "memory"));
        IReadOnlyList<AlgorithmDescriptor> algorithms = MergeAlgorithms(inheritedAlgorithms, element.Elements().Where(e => e.Name.LocalName == "algorithm"));
        string local = element.Name.LocalName;
        if (local is "device" or "variant")
        {
            // A device uses Dname; a variant uses Dname if present, else Dvariant. Elements with
            // neither are not added, but their children are still walked.
            string? name = Attr(element, "Dname") ?? (local == "variant" ? Attr(element, "Dvariant") : null);
            if (!string.IsNullOrWhiteSpace(name))
                devices.Add(new DeviceDescriptor(name, memories, algorithms));
        }

        foreach (var child in element.Elements().Where(e => e.Name.LocalName is "subFamily" or "device" or "variant"))
            Traverse(child, memories, algorithms, devices);
    }

    /// <summary>
    /// Entries whose start or size is missing or unparsable, or whose size is zero, are skipped.
    /// The name falls back to id, then to the hex start.
    /// </summary>
    private static IReadOnlyList<MemoryDescriptor> MergeMemories(IReadOnlyList<MemoryDescriptor> inherited, IEnumerable<XElement> elements)
    {
        var result = inherited.ToDictionary(m => m.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var element in elements)
        {
            if (!TryParseUInt(Attr(element, "start"), out uint start) ||
                !TryParseUInt(Attr(element, "size"), out uint size) ||
                size == 0)
                continue;
            string name = Attr(element, "name") ?? Attr(element, "id") ?? $"0x{start:X8}";
            string access = Attr(element, "access") ?? string.Empty;
            var memory = new MemoryDescriptor(name, start, size, access);
            result[memory.Key] = memory;
        }
        return result.Values.ToArray();
    }

    /// <summary>
    /// Entries without a name attribute are skipped. Unparsable or missing numbers become 0; a size
    /// of 0 later means no range limit, and a RAMsize of 0 means fall back to device RAM.
    /// </summary>
    private static IReadOnlyList<AlgorithmDescriptor> MergeAlgorithms(IReadOnlyList<AlgorithmDescriptor> inherited, IEnumerable<XElement> elements)
    {
        var result = inherited.ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var element in elements)
        {
            string? path = Attr(element, "name");
            if (string.IsNullOrWhiteSpace(path)) continue;
            TryParseUInt(Attr(element, "start"), out uint start);
            TryParseUInt(Attr(element, "size"), out uint size);
            TryParseUInt(Attr(element, "RAMstart"), out uint ramStart);
            TryParseUInt(Attr(element, "RAMsize"), out uint ramSize);
            var descriptor = new AlgorithmDescriptor(path, start, size, ramStart, ramSize);
            result[descriptor.Key] = descriptor;
        }
        return result.Values.ToArray();
    }

    /// <summary>
    /// Only 80 and 100 are accepted; any other value throws.
    /// </summary>
    public static void ValidateRamUsagePercent(int percent)
    {
        if (percent is not (80 or 100))
            throw new InvalidDataException("烧录 RAM 使用比例只能选择 100% 或 80%。");
    }

    /// <summary>
    /// If the algorithm entry gives RAMsize, that window is used, limited by the usage percentage.
    /// Otherwise the largest RAM-like device memory after limiting is used, with ties going to the
    /// lower start. Memories that limit to nothing are dropped.
    /// </summary>
    private static MemoryDescriptor? SelectRam(DeviceDescriptor device, AlgorithmDescriptor algorithm, int ramUsagePercent)
    {
        if (algorithm.RamSize != 0)
            return LimitWorkingRam(device.Name, new MemoryDescriptor("algorithm RAM", algorithm.RamStart, algorithm.RamSize, "rwx"), ramUsagePercent);
        return device.Memories.Where(memory => memory.Size > 0 && IsRam(memory))
            .Select(memory => LimitWorkingRam(device.Name, memory, ramUsagePercent))
            .OfType<MemoryDescriptor>()
            .OrderByDescending(memory => memory.Size).ThenBy(memory => memory.Start).FirstOrDefault();
    }


    private static MemoryDescriptor? LimitWorkingRam(string deviceName, MemoryDescriptor memory, int ramUsagePercent)
    {
        // Scales the size by the percentage and rounds down to 4. For example, 0x5000 at 80% gives
        // 0x4000. A result of zero returns null.
        memory = memory with { Size = unchecked((uint)((ulong)memory.Size * (uint)ramUsagePercent / 100) & ~3u) };
        if (memory.Size == 0)
            return null;
        // Only device names with the two prefixes checked here get an extra clip; all other
        // devices keep the scaled region.
        if (!deviceName.StartsWith("AT32F402", StringComparison.OrdinalIgnoreCase) &&
            !deviceName.StartsWith("AT32F405", StringComparison.OrdinalIgnoreCase))
            return memory;

        // The region is clipped to [0x20000000, 0x20000000 + 96 KiB). For example, 0x20000000 with
        // size 0x30000 becomes size 0x18000; a region entirely outside that window gives null.
        const uint workingRamStart = 0x20000000;
        const uint workingRamUsageKb = 96;
        uint start = Math.Max(memory.Start, workingRamStart);
        ulong end = Math.Min((ulong)memory.Start + memory.Size, (ulong)workingRamStart + workingRamUsageKb * 1024u);
        if (end <= start)
            return null;
        return memory with { Start = start, Size = (uint)(end - start) };
    }

    private static bool IsRam(MemoryDescriptor memory)
    {
        return memory.Access.Contains("w", StringComparison.OrdinalIgnoreCase) ||
               memory.Name.Contains("RAM", StringComparison.OrdinalIgnoreCase) ||
               memory.Name.StartsWith("IRAM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a PDSC path against the pdsc's folder, using forward slashes and with leading
    /// slashes dropped. Entries are compared after both sides are normalised, without regard to
    /// case. For example, folder "pack" and "Flash\\A.FLM" find "pack/Flash/A.FLM".
    /// </summary>
    private static byte[] ReadEntry(ZipArchive archive, string pdscDirectory, string relativePath)
    {
        string normalized = relativePath.Replace('\\', '/').TrimStart('/');
        string combined = string.IsNullOrEmpty(pdscDirectory) ? normalized : $"{pdscDirectory}/{normalized}";
        combined = NormalizeArchivePath(combined);
        var entry = archive.Entries.FirstOrDefault(candidate => string.Equals(NormalizeArchivePath(candidate.FullName), combined, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"CMSIS-Pack file '{relativePath}' was not found.");
        using var source = entry.Open();
        using var target = new MemoryStream();
        source.CopyTo(target);
        return target.ToArray();
    }

    /// <summary>
    /// Removes empty and "." segments and resolves "..". A ".." with nothing before it is dropped,
    /// so "../a/./b" becomes "a/b".
    /// </summary>
    private static string NormalizeArchivePath(string path)
    {
        var parts = new List<string>();
        foreach (string part in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// Matches the attribute by local name only, so a namespaced attribute with the same local name
    /// also matches.
    /// </summary>
    private static string? Attr(XElement element, string name)
        => element.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    /// <summary>
    /// A leading "0x" or "0X" selects hex, otherwise the text is parsed as decimal; for example,
    /// "0x20000" gives 131072. On failure, result is left at 0.
    /// </summary>
    private static bool TryParseUInt(string? value, out uint result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string text = value.Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result)
            : uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }
}
