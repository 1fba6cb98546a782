/*
 * Builds and parses one transport frame. Encode writes source, destination, a length byte, the two
 * ports and the payload, then appends a little-endian CRC16/Modbus over all bytes before it, and
 * Decode checks the same layout and checksum in reverse. A frame is always the payload length plus
 * 7 bytes.
 */
using System.Buffers.Binary;

namespace Alrero.Offline.Host.Core;

/// <summary>Alrero transport frame. Length is 5 bytes plus the value of the length byte.</summary>
public sealed record AlreroFrame(byte Source, byte Destination, byte SourcePort, byte DestinationPort, byte[] Payload)
{
    /// <summary>Serializes the frame including its trailing CRC16/Modbus checksum.</summary>
    public byte[] Encode()
    {
        // 253 is the largest payload whose length byte, the payload length plus 2, still fits in
        // one byte: 253 + 2 = 255.
        if (Payload.Length > 253)
        {
            throw new ArgumentOutOfRangeException(nameof(Payload));
        }

        // The length byte counts the two port bytes plus the payload. A 4-byte payload gives 6, an
        // 11-byte frame, a CRC over the first 9 bytes, and the CRC in bytes 9 and 10.
        var lengthByte = Payload.Length + 2;
        var output = new byte[lengthByte + 5];
        output[0] = Source;
        output[1] = Destination;
        output[2] = checked((byte)lengthByte);
        output[3] = SourcePort;
        output[4] = DestinationPort;
        Payload.CopyTo(output.AsSpan(5));
        var crc = Crc.Modbus16(output.AsSpan(0, 3 + lengthByte));
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(3 + lengthByte, 2), crc);
        return output;
    }

    /// <summary>Parses one complete response frame and validates its CRC16/Modbus checksum.</summary>
    public static AlreroFrame Decode(ReadOnlySpan<byte> frame)
    {
        // Seven bytes is the smallest frame: five header bytes, no payload and two CRC bytes.
        if (frame.Length < 7)
        {
            throw new InvalidDataException("Frame too short.");
        }

        var lengthByte = frame[2];
        // A value under 2 cannot cover the two port bytes and would make the payload length
        // negative.
        if (lengthByte < 2)
        {
            throw new InvalidDataException("Invalid payload length.");
        }

        var expected = lengthByte + 5;
        if (frame.Length != expected)
        {
            throw new InvalidDataException("Frame length mismatch.");
        }

        var actual = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(3 + lengthByte, 2));
        var computed = Crc.Modbus16(frame[..(3 + lengthByte)]);
        if (actual != computed)
        {
            throw new InvalidDataException("CRC16 mismatch.");
        }

        return new AlreroFrame(frame[0], frame[1], frame[3], frame[4], frame.Slice(5, lengthByte - 2).ToArray());
    }
}
