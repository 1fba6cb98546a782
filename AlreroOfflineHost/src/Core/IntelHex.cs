/*
 * Reads Intel HEX text into a sparse address-to-byte map, then groups consecutive addresses into
 * segments with absolute start addresses. Parse checks each record's syntax, length and checksum
 * and tracks the upper address set by extended address records. Merge builds the same kind of map
 * from images that are already parsed. Both reject a byte written twice with different values,
 * then pass the map to FromBytes, which emits segments in ascending address order.
 */
using System.Text;

namespace Alrero.Offline.Host.Core;

/// <summary>Contiguous firmware data with its absolute firmware-space address.</summary>
public sealed record IntelHexSegment(uint StartAddress, byte[] Data)
{
    /// <summary>
    /// The end is exclusive: a segment at 0x1000 holding 16 bytes ends at 0x1010.
    /// </summary>
    public uint EndAddress => checked(StartAddress + (uint)Data.Length);
}

/// <summary>Complete firmware parsed from an Intel HEX image.</summary>
public sealed record IntelHexImage(IReadOnlyList<IntelHexSegment> Segments)
{
    /// <summary>
    /// Segments are in ascending address order, so this is the lowest firmware address.
    /// </summary>
    public uint StartAddress => Segments[0].StartAddress;
    public int DataSize => Segments.Sum(segment => segment.Data.Length);

    /// <summary>Parses and validates an Intel HEX document.</summary>
    public static IntelHexImage Parse(ReadOnlySpan<byte> utf8)
    {
        var text = Encoding.UTF8.GetString(utf8);
        var bytes = new SortedDictionary<uint, byte>();
        uint upper = 0;
        var sawEof = false;
        var lineNumber = 0;
        foreach (var rawLine in text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
        {
            lineNumber++;
            // A leading byte order mark is removed so the first record still begins with ':'.
            var line = rawLine.Trim().TrimStart('\uFEFF');
            if (line.Length == 0)
            {
                continue;
            }
            if (sawEof)
            {
                // Records after an EOF record start a further concatenated image.
                upper = 0;
                sawEof = false;
            }

            // After the colon, a record is made of whole bytes written as hex pairs, so the digit
            // count must be even.
            if (line[0] != ':' || ((line.Length - 1) & 1) != 0)
            {
                throw new InvalidDataException($"Intel HEX line {lineNumber}: invalid record syntax.");
            }

            byte[] record;
            try
            {
                record = Convert.FromHexString(line[1..]);
            }
            catch (FormatException ex)
            {
                throw new InvalidDataException($"Intel HEX line {lineNumber}: invalid hexadecimal data.", ex);
            }

            // The byte count, two address bytes, type and checksum add five bytes to the data, so
            // a record carrying 16 data bytes is 21 bytes long.
            if (record.Length < 5 || record.Length != record[0] + 5)
            {
                throw new InvalidDataException($"Intel HEX line {lineNumber}: record length mismatch.");
            }

            // All bytes, including the checksum, must sum to 0 modulo 256. For the EOF record 00
            // 00 00 01 FF the sum 0x100 masks to 0.
            var sum = 0;
            foreach (var value in record)
            {
                sum = (sum + value) & 0xFF;
            }

            if (sum != 0)
            {
                throw new InvalidDataException($"Intel HEX line {lineNumber}: checksum mismatch.");
            }

            var dataLength = record[0];
            var offset = (ushort)((record[1] << 8) | record[2]);
            var type = record[3];
            switch (type)
            {
                case 0:
                    for (var index = 0; index < dataLength; index++)
                    {
                        // The offset and index are added as 32-bit values. A record at offset
                        // 0xFFFF with two bytes puts its second byte at upper + 0x10000, and
                        // checked throws if the sum passes 32 bits.
                        var address = checked(upper + offset + (uint)index);
                        var value = record[4 + index];
                        // The same value repeated at one address is accepted; only a differing
                        // value counts as a conflict.
                        if (bytes.TryGetValue(address, out var existing) && existing != value)
                        {
                            throw new InvalidDataException($"Intel HEX line {lineNumber}: conflicting data at 0x{address:X8}.");
                        }

                        bytes[address] = value;
                    }
                    break;
                case 1:
                    if (dataLength != 0)
                    {
                        throw new InvalidDataException($"Intel HEX line {lineNumber}: invalid EOF record.");
                    }

                    sawEof = true;
                    break;
                case 2:
                    if (dataLength != 2)
                    {
                        throw new InvalidDataException($"Intel HEX line {lineNumber}: invalid extended segment address record.");
                    }

                    // For an extended segment address, the base is the value times 16, so 0x1000
                    // gives 0x10000.
                    upper = (uint)(((record[4] << 8) | record[5]) << 4);
                    break;
                case 4:
                    if (dataLength != 2)
                    {
                        throw new InvalidDataException($"Intel HEX line {lineNumber}: invalid extended linear address record.");
                    }

                    // For an extended linear address, the value supplies bits 16 to 31, so 0x0800
                    // gives 0x08000000.
                    upper = (uint)(((record[4] << 8) | record[5]) << 16);
                    break;
                case 3:
                case 5:
                    // Start-address records are checked for size, but their value is not kept.
                    if (dataLength != 4)
                    {
                        throw new InvalidDataException($"Intel HEX line {lineNumber}: invalid start-address record.");
                    }
                    break;
                default:
                    throw new InvalidDataException($"Intel HEX line {lineNumber}: unsupported record type 0x{type:X2}.");
            }
        }

        // A record after an EOF clears the flag, so the last concatenated image must also end with
        // an EOF record.
        if (!sawEof)
        {
            throw new InvalidDataException("Intel HEX has no EOF record.");
        }

        if (bytes.Count == 0)
        {
            throw new InvalidDataException("Intel HEX contains no firmware data.");
        }

        return FromBytes(bytes);
    }

    /// <summary>Combines address-specific firmware images into contiguous flash segments.</summary>
    public static IntelHexImage Merge(IEnumerable<IntelHexImage> images)
    {
        ArgumentNullException.ThrowIfNull(images);

        var bytes = new SortedDictionary<uint, byte>();
        var count = 0;
        foreach (var image in images)
        {
            // Each image must be non-null and have at least one segment. An empty sequence is
            // caught after the loop by count.
            if (image is null || image.Segments.Count == 0)
            {
                throw new InvalidDataException("Firmware image contains no address segments.");
            }

            count++;
            foreach (var segment in image.Segments)
            {
                for (var index = 0; index < segment.Data.Length; index++)
                {
                    var address = checked(segment.StartAddress + (uint)index);
                    var value = segment.Data[index];
                    if (bytes.TryGetValue(address, out var existing) && existing != value)
                    {
                        throw new InvalidDataException($"Firmware images contain conflicting data at 0x{address:X8}.");
                    }

                    bytes[address] = value;
                }
            }
        }

        if (count == 0)
        {
            throw new InvalidDataException("At least one firmware image is required.");
        }

        return FromBytes(bytes);
    }

    private static IntelHexImage FromBytes(SortedDictionary<uint, byte> bytes)
    {
        if (bytes.Count == 0)
        {
            throw new InvalidDataException("Intel HEX contains no firmware data.");
        }

        var segments = new List<IntelHexSegment>();
        uint segmentStart = 0;
        uint previous = 0;
        var data = new List<byte>();
        foreach (var item in bytes)
        {
            // A new segment starts at the first byte and at every gap. The keys are sorted and
            // distinct, so previous + 1 never passes the current key and checked cannot throw. For
            // keys 0x100, 0x101 and 0x200 this gives (0x100, 2 bytes) and (0x200, 1 byte).
            if (data.Count == 0 || item.Key != checked(previous + 1))
            {
                if (data.Count != 0)
                {
                    segments.Add(new IntelHexSegment(segmentStart, data.ToArray()));
                }

                segmentStart = item.Key;
                data.Clear();
            }

            data.Add(item.Value);
            previous = item.Key;
        }

        // The last open segment is added here, and since bytes is not empty, it holds at least one
        // byte.
        segments.Add(new IntelHexSegment(segmentStart, data.ToArray()));
        return new IntelHexImage(segments);
    }
}

/// <summary>A contiguous slice of firmware data for one NOR write.</summary>
public readonly record struct NorWriteChunk(uint Address, int Offset, int Length);
