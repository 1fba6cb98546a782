/*
 * Parses an in-memory little-endian 32-bit ARM ELF executable into a FlashAlgorithmImage. Read
 * checks the header, reads the section table, names each section from the section-name string
 * table, and collects symbols from the one symbol table. It then finds the FlashDevice descriptor
 * in a file-backed section and copies the allocated sections into one buffer that starts at the
 * lowest section address. Symbol addresses become offsets into that buffer. Malformed input ends
 * in a FormatException.
 */
using System.Buffers.Binary;
using System.Text;

namespace NetOcd.Formats;

public static class Elf32FlashAlgorithmReader
{
    private const uint ElfMagic = 0x464c457f;
    private const ushort ExecutableType = 2;
    private const ushort ArmMachine = 40;

    private const uint ProgramBits = 1;
    private const uint SymbolTable = 2;
    private const uint StringTable = 3;
    private const uint NoBits = 8;
    private const uint AllocFlag = 2;

    public static FlashAlgorithmImage Read(ReadOnlySpan<byte> file)
    {
        // 52 bytes is the ELF32 header size, and every header field read below lies inside it.
        if (file.Length < 52 || ReadUInt32(file, 0) != ElfMagic)
            throw new FormatException("The FLM is not an ELF file.");
        // Identification bytes 4 and 5 hold the class (1 = 32-bit) and the data encoding (1 =
        // little-endian).
        if (file[4] != 1 || file[5] != 1)
            throw new FormatException("Only little-endian ELF32 FLM files are supported.");
        if (ReadUInt16(file, 16) != ExecutableType || ReadUInt16(file, 18) != ArmMachine)
            throw new FormatException("The FLM must be an ARM ELF32 executable.");

        // These are the ELF32 header fields for section table offset, entry size, entry count and
        // name-table index.
        var sectionOffset = ReadUInt32(file, 32);
        ushort sectionTableEntrySize = ReadUInt16(file, 46);
        ushort sectionCount = ReadUInt16(file, 48);
        ushort nameTableIndex = ReadUInt16(file, 50);
        // 40 is the ELF32 section header size. Larger entries are accepted, and their extra bytes
        // are ignored.
        if (sectionTableEntrySize < 40 || sectionCount == 0 || nameTableIndex >= sectionCount)
            throw new FormatException("The FLM section table is invalid.");
        // The end is computed as ulong, so a large offset times count cannot wrap past the file
        // length.
        if (sectionOffset + (ulong)sectionTableEntrySize * sectionCount > (ulong)file.Length)
            throw new FormatException("The FLM section table is truncated.");

        var sections = new ElfSection[sectionCount];
        for (int i = 0; i < sections.Length; i++)
            sections[i] = ReadSection(file, sectionOffset, sectionTableEntrySize, i);
        // Names are filled in a second pass because the name table's own header must be read
        // first.
        var names = GetSectionData(file, sections[nameTableIndex]);
        for (int i = 0; i < sections.Length; i++)
            sections[i] = sections[i] with { Name = ReadString(names, sections[i].NameOffset) };

        var symbols = ReadSymbols(file, sections);
        if (!symbols.TryGetValue("FlashDevice", out uint descriptorAddress))
            throw new FormatException("The FLM symbol 'FlashDevice' is missing.");

        // The range check is half-open, and it widens to ulong so that Address + Size cannot wrap.
        var descriptorSection = sections.FirstOrDefault(section =>
                section.Type == ProgramBits &&
                descriptorAddress >= section.Address &&
                descriptorAddress < (ulong)section.Address + section.Size)
            ?? throw new FormatException("The FLM FlashDevice descriptor has no file-backed section.");
        // Parse receives the section's bytes from the descriptor's address to the section's end.
        var device = FlashDeviceDescriptor.Parse(GetSectionData(file, descriptorSection)
            .Slice(checked((int)(descriptorAddress - descriptorSection.Address))));

        // The DevDscr section is matched case-insensitively and left out of the load image.
        var load = sections
            .Where(section => (section.Flags & AllocFlag) != 0 && section.Size != 0
                && section.Type is ProgramBits or NoBits
                && !string.Equals(section.Name, "DevDscr", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (load.Count == 0)
            throw new FormatException("The FLM contains no loadable sections.");

        // For example, sections at 0x20 (size 0x100) and 0x120 (size 0x40) give linkAddress 0x20,
        // imageEnd 0x160 and a 0x140-byte buffer.
        uint linkAddress = load.Min(section => section.Address);
        ulong imageEnd = load.Max(section => (ulong)section.Address + section.Size);
        if (imageEnd - linkAddress > int.MaxValue)
            throw new FormatException("The FLM load image is too large.");
        var loadedImage = new byte[imageEnd - linkAddress];
        // Only ProgramBits sections carry file bytes, so NoBits ranges stay zero in the new
        // buffer.
        foreach (var section in load.Where(section => section.Type == ProgramBits))
            GetSectionData(file, section).CopyTo(loadedImage.AsSpan(checked((int)(section.Address - linkAddress))));

        // Turns a link-time symbol address into an offset inside loadedImage, and requires it to
        // fall in [linkAddress, imageEnd). For example, Init at 0x45 with linkAddress 0x20 gives
        // 0x25.
        uint Symbol(string name)
        {
            if (!symbols.TryGetValue(name, out uint address) || address < linkAddress || address >= imageEnd)
                throw new FormatException($"The FLM symbol '{name}' is missing or outside the load image.");
            return checked(address - linkAddress);
        }

        // The static-data section is, in order: a ProgramBits PrgData section, then any PrgData
        // section, then the first section with flag bit 1 set.
        var data = load.FirstOrDefault(section => section.Type == ProgramBits &&
                string.Equals(section.Name, "PrgData", StringComparison.OrdinalIgnoreCase))
            ?? load.FirstOrDefault(section => string.Equals(section.Name, "PrgData", StringComparison.OrdinalIgnoreCase))
            ?? load.FirstOrDefault(section => (section.Flags & 1) != 0)
            ?? throw new FormatException("The FLM has no writable static-data section.");

        return new(loadedImage, linkAddress, checked(data.Address - linkAddress), Symbol("Init"),
            Symbol("UnInit"), Symbol("EraseChip"), Symbol("EraseSector"), Symbol("ProgramPage"), device);
    }

    private static Dictionary<string, uint> ReadSymbols(ReadOnlySpan<byte> file, IReadOnlyList<ElfSection> sections)
    {
        // More than one SymbolTable section makes SingleOrDefault throw InvalidOperationException.
        var table = sections.SingleOrDefault(section => section.Type == SymbolTable)
            ?? throw new FormatException("The FLM has no symbol table.");
        // 16 bytes is the minimum ELF32 symbol entry. Link holds the index of the symbol names'
        // string table.
        if (table.EntrySize < 16 || table.Link >= sections.Count)
            throw new FormatException("The FLM symbol table is invalid.");
        var strings = sections[checked((int)table.Link)];
        if (strings.Type != StringTable)
            throw new FormatException("The FLM symbol string table is invalid.");

        var data = GetSectionData(file, table);
        var stringData = GetSectionData(file, strings);
        var symbols = new Dictionary<string, uint>(StringComparer.Ordinal);
        // Each entry holds its name offset at byte 0 and its value at byte 4. A trailing partial
        // entry is skipped, an offset of 0 means unnamed, and a repeated name keeps the last
        // value.
        for (int offset = 0; offset + 16 <= data.Length; offset += checked((int)table.EntrySize))
        {
            uint nameOffset = ReadUInt32(data, offset);
            if (nameOffset != 0)
                symbols[ReadString(stringData, nameOffset)] = ReadUInt32(data, offset + 4);
        }
        return symbols;
    }

    private static ElfSection ReadSection(ReadOnlySpan<byte> file, uint tableOffset, ushort entrySize, int index)
    {
        // For example, a table at 0x1000 with 40-byte entries puts index 3 at 0x1078.
        int offset = checked((int)(tableOffset + index * entrySize));
        return new(string.Empty, ReadUInt32(file, offset), ReadUInt32(file, offset + 4), ReadUInt32(file, offset + 8),
            ReadUInt32(file, offset + 12), ReadUInt32(file, offset + 16), ReadUInt32(file, offset + 20),
            ReadUInt32(file, offset + 24), ReadUInt32(file, offset + 36));
    }

    private static ReadOnlySpan<byte> GetSectionData(ReadOnlySpan<byte> file, ElfSection section)
    {
        // NoBits sections occupy no file bytes.
        if (section.Type == NoBits)
            return ReadOnlySpan<byte>.Empty;
        if (section.Offset + (ulong)section.Size > (ulong)file.Length || section.Size > int.MaxValue)
            throw new FormatException($"FLM section '{section.Name}' is truncated.");
        return file.Slice(checked((int)section.Offset), checked((int)section.Size));
    }

    private static string ReadString(ReadOnlySpan<byte> strings, uint offset)
    {
        // The string runs from offset up to the first zero byte and is decoded as UTF-8.
        if (offset >= strings.Length)
            throw new FormatException("An FLM string offset is outside its string table.");
        var tail = strings[checked((int)offset)..];
        int length = tail.IndexOf((byte)0);
        if (length < 0)
            throw new FormatException("An FLM string is not terminated.");
        return Encoding.UTF8.GetString(tail[..length]);
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    /// <summary>
    /// Name stays empty until Read resolves NameOffset.
    /// </summary>
    private sealed record ElfSection(
        string Name,
        uint NameOffset,
        uint Type,
        uint Flags,
        uint Address,
        uint Offset,
        uint Size,
        uint Link,
        uint EntrySize);
}
