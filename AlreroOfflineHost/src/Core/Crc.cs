namespace Alrero.Offline.Host.Core;

/// <summary>The checksums of the Alrero frame and image formats.</summary>
public static class Crc
{
    /// <summary>CRC-16/Modbus: reflected polynomial 0xA001, initial value 0xFFFF, no final XOR.</summary>
    public static ushort Modbus16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
        }
        return crc;
    }

    /// <summary>The IEEE 802.3 CRC-32 (the one zip uses).</summary>
    public static uint Ieee32(ReadOnlySpan<byte> data) => System.IO.Hashing.Crc32.HashToUInt32(data);
}
