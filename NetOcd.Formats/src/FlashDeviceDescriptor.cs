/*
 * Decodes the FlashDevice descriptor of an FLM flash algorithm. It is a fixed little-endian
 * header, followed by 8-byte sector entries of size and address ending at an all-ones pair.
 * FlashSector holds one such pair.
 */
using System.Buffers.Binary;
using System.Text;

namespace NetOcd.Formats;

public sealed record FlashSector(uint Size, uint Address);

public sealed record FlashDeviceDescriptor(
    ushort Version,
    string Name,
    ushort Type,
    uint StartAddress,
    uint Size,
    uint PageSize,
    byte ErasedValue,
    uint ProgramTimeoutMilliseconds,
    uint EraseTimeoutMilliseconds,
    IReadOnlyList<FlashSector> Sectors)
{
    /// <summary>
    /// 160 header bytes plus at least one 8-byte sector entry.
    /// </summary>
    private const int HeaderLength = 168;
    private const int DeviceNameLength = 128;
    private const int SectorOffset = 160;
    private const int SectorLength = 8;

    public static FlashDeviceDescriptor Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength)
            throw new FormatException("The FLM FlashDevice descriptor is truncated.");
        // The name is a 128-byte field at offset 2, cut at the first NUL byte, or kept at full
        // length if it has no NUL.
        ReadOnlySpan<byte> nameBytes = data.Slice(2, DeviceNameLength);
        int end = nameBytes.IndexOf((byte)0);
        if (end >= 0)
            nameBytes = nameBytes[..end];
        List<FlashSector> sectors = [];
        // Without an all-ones terminator, every whole 8-byte pair up to the end of the data is
        // read, and any trailing partial pair is ignored.
        for (int offset = SectorOffset; offset + SectorLength <= data.Length; offset += SectorLength)
        {
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
            uint address = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 4)..]);
            if (size == 0xFFFF_FFFF && address == 0xFFFF_FFFF)
                break;
            if (size == 0)
                throw new FormatException("The FLM contains a zero-sized Flash sector.");
            sectors.Add(new(size, address));
        }
        if (sectors.Count == 0)
            throw new FormatException("The FLM contains no Flash sector layout.");
        // Fields are read at fixed offsets: version at 0, type at 130, start at 132, size at 136,
        // page size at 140, erased byte at 148, and the program and erase timeouts at 152 and 156.
        return new(
            BinaryPrimitives.ReadUInt16LittleEndian(data),
            Encoding.ASCII.GetString(nameBytes),
            BinaryPrimitives.ReadUInt16LittleEndian(data[130..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[132..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[136..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[140..]),
            data[148],
            BinaryPrimitives.ReadUInt32LittleEndian(data[152..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[156..]),
            sectors);
    }
}
