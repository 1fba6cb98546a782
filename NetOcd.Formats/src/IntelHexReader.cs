/*
 * Parses Intel HEX text into a FirmwareImage. DecodeRecord decodes and checksum-checks each
 * non-blank line, then Read applies the record by its type. Data bytes are collected by absolute
 * address in a sorted map, and the reader also tracks the extended address base and any start
 * address. After the last line, a missing end-of-file record is rejected, and MergeSegments turns
 * the sorted bytes into contiguous segments. Every failure is a FormatException whose message
 * carries the 1-based line number.
 */
using System.Globalization;

namespace NetOcd.Formats;

/// <summary>Reads Intel HEX records without an external dependency.</summary>
public static class IntelHexReader
{
    /// <summary>Reads a strict Intel HEX file and validates every record checksum.</summary>
    public static FirmwareImage Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using StreamReader reader = File.OpenText(path);
        // The file reader is disposed when parsing returns or throws.
        return Read(reader);
    }

    /// <summary>Reads Intel HEX records from an existing text reader.</summary>
    public static FirmwareImage Read(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Keying by absolute address lets records arrive in any order yet come out ascending, and
        // makes overlapping writes detectable.
        SortedDictionary<uint, byte> bytes = [];
        uint upperAddress = 0;
        uint? entryPoint = null;
        bool ended = false;
        int lineNumber = 0;

        while (reader.ReadLine() is { } rawLine)
        {
            lineNumber++;
            string line = rawLine.Trim();
            if (line.Length == 0) continue;
            // A record after an end-of-file record resets the address base and clears the flag, so
            // concatenated files parse, but the last non-blank record must still be end-of-file.
            if (ended) upperAddress = 0;
            ended = false;
            byte[] record = DecodeRecord(line, lineNumber);
            byte length = record[0];
            ushort offset = (ushort)((record[1] << 8) | record[2]);
            byte type = record[3];
            // DecodeRecord has already matched the byte count to the record size, so this span is
            // in range and excludes the checksum byte.
            ReadOnlySpan<byte> data = record.AsSpan(4, length);

            switch (type)
            {
                case 0x00:
                    // Example: a type 04 record with 0x0800 sets the base to 0x08000000, and
                    // offset 0x1234 then lands at 0x08001234. The sum is held as ulong so the 2^32
                    // limit check cannot wrap.
                    ulong address = upperAddress + offset;
                    if (address + length > 0x100000000)
                    {
                        throw Error(lineNumber, "The data record crosses the 32-bit address space.");
                    }

                    for (int i = 0; i < data.Length; i++)
                    {
                        uint absolute = (uint)(address + (uint)i);
                        // Writing the same value to an address twice is accepted; only a differing
                        // value fails.
                        if (bytes.TryGetValue(absolute, out byte previous) && previous != data[i])
                        {
                            throw Error(lineNumber, $"Conflicting data overlaps address 0x{absolute:X8}.");
                        }

                        bytes[absolute] = data[i];
                    }
                    break;
                case 0x01:
                    RequireDataLength(data, 0, lineNumber, type);
                    ended = true;
                    break;
                case 0x02:
                    RequireDataLength(data, 2, lineNumber, type);
                    // A segment base is shifted by four bits, so 0x1000 gives 0x10000.
                    upperAddress = (((uint)data[0] << 8) | data[1]) << 4;
                    break;
                case 0x03:
                    RequireDataLength(data, 4, lineNumber, type);
                    // CS:IP becomes CS*16+IP, so 0x1000:0x0100 gives 0x10100.
                    entryPoint = ((((uint)data[0] << 8) | data[1]) * 16u) + (((uint)data[2] << 8) | data[3]);
                    break;
                case 0x04:
                    RequireDataLength(data, 2, lineNumber, type);
                    upperAddress = (((uint)data[0] << 8) | data[1]) << 16;
                    break;
                case 0x05:
                    RequireDataLength(data, 4, lineNumber, type);
                    entryPoint = ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
                    break;
                default:
                    throw Error(lineNumber, $"Unsupported record type 0x{type:X2}.");
            }
        }

        if (!ended)
        {
            // lineNumber here is the last line read, including trailing blank lines.
            throw Error(lineNumber, "The end-of-file record is missing.");
        }

        return new FirmwareImage(MergeSegments(bytes), entryPoint);
    }

    private static byte[] DecodeRecord(string line, int lineNumber)
    {
        // Eleven characters is the colon plus five bytes: count, two address bytes, type and
        // checksum. The hex digits after the colon must pair up evenly.
        if (line.Length < 11 || line[0] != ':' || ((line.Length - 1) & 1) != 0)
        {
            throw Error(lineNumber, "The record has invalid Intel HEX syntax.");
        }

        byte[] record = new byte[(line.Length - 1) / 2];
        for (int i = 0; i < record.Length; i++)
        {
            if (!byte.TryParse(line.AsSpan(1 + (i * 2), 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out record[i]))
            {
                throw Error(lineNumber, "The record contains a non-hexadecimal character.");
            }
        }

        // The payload count plus the four header bytes and one checksum byte must fill the record
        // exactly.
        if (record.Length != record[0] + 5)
        {
            throw Error(lineNumber, "The byte count does not match the record length.");
        }

        // All bytes, checksum included, must sum to zero modulo 256; for ":00000001FF", 0x01 +
        // 0xFF = 0x100.
        if ((record.Sum(value => value) & 0xff) != 0)
        {
            throw Error(lineNumber, "The record checksum is invalid.");
        }

        return record;
    }

    private static IReadOnlyList<FirmwareSegment> MergeSegments(SortedDictionary<uint, byte> bytes)
    {
        List<FirmwareSegment> segments = [];
        if (bytes.Count == 0)
        {
            return segments;
        }

        uint start = 0;
        uint previousAddress = 0;
        List<byte> buffer = [];
        foreach (KeyValuePair<uint, byte> entry in bytes)
        {
            // A gap in address starts a new segment, so bytes at 0x100, 0x101 and 0x200 yield
            // segments (0x100, 2 bytes) and (0x200, 1 byte).
            if (buffer.Count == 0 || entry.Key != previousAddress + 1)
            {
                if (buffer.Count > 0)
                {
                    segments.Add(new FirmwareSegment(start, buffer.ToArray()));
                    buffer.Clear();
                }

                start = entry.Key;
            }

            buffer.Add(entry.Value);
            previousAddress = entry.Key;
        }

        // The last run is still buffered, and it is non-empty because the map was.
        segments.Add(new FirmwareSegment(start, buffer.ToArray()));
        return segments;
    }

    private static void RequireDataLength(ReadOnlySpan<byte> data, int expected, int lineNumber, byte recordType)
    {
        if (data.Length != expected)
        {
            throw Error(lineNumber, $"Record type 0x{recordType:X2} requires {expected} data bytes.");
        }
    }

    /// <summary>
    /// Every error message is prefixed with the line number so callers can locate the bad record.
    /// </summary>
    private static FormatException Error(int lineNumber, string message) =>
        new($"Intel HEX line {lineNumber}: {message}");
}
