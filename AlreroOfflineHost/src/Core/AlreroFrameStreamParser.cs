/*
 * Reassembles response frames from a byte stream that may arrive split or mixed with stray bytes.
 * Append collects bytes, and TryReadResponse scans for a start marker, waits until the declared
 * length has arrived and hands the candidate to AlreroFrame.Decode. Calling Reset before a new
 * command keeps leftovers from an earlier exchange from being read as its reply.
 */
namespace Alrero.Offline.Host.Core;

public sealed class AlreroFrameStreamParser
{
    private readonly List<byte> _buffer = [];

    /// <summary>Discards buffered bytes before a new probe command.</summary>
    public void Reset() => _buffer.Clear();

    /// <summary>Appends probe bytes in arrival order without assuming frame boundaries.</summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            _buffer.Add(value);
        }
    }

    /// <summary>Returns the next CRC-valid response frame, preserving any trailing partial frame.</summary>
    public bool TryReadResponse(out AlreroFrame? frame)
    {
        frame = null;
        while (_buffer.Count >= 2)
        {
            var start = -1;
            for (var index = 0; index < _buffer.Count - 1; index++)
            {
                // A response frame is recognised by source byte 'h' followed by destination byte
                // 0.
                if (_buffer[index] == (byte)'h' && _buffer[index + 1] == 0)
                {
                    start = index;
                    break;
                }
            }

            if (start < 0)
            {
                // A trailing 'h' may be the first half of a marker whose 0 byte has not arrived
                // yet, so it is kept.
                var endsWithStartByte = _buffer[^1] == (byte)'h';
                _buffer.Clear();
                if (endsWithStartByte)
                {
                    _buffer.Add((byte)'h');
                }

                return false;
            }

            if (start > 0)
            {
                _buffer.RemoveRange(0, start);
            }

            if (_buffer.Count < 3)
            {
                return false;
            }

            var lengthByte = _buffer[2];
            if (lengthByte < 2)
            {
                // Dropping only one byte lets the scan resume at the next possible marker, so a
                // real frame that starts inside the rejected bytes is not lost.
                _buffer.RemoveAt(0);
                continue;
            }

            var declaredLength = lengthByte + 5;
            if (_buffer.Count < declaredLength)
            {
                // An incomplete frame stays buffered until later Append calls complete it.
                return false;
            }

            var candidate = _buffer.GetRange(0, declaredLength).ToArray();
            try
            {
                frame = AlreroFrame.Decode(candidate);
                _buffer.RemoveRange(0, declaredLength);
                return true;
            }
            catch (InvalidDataException)
            {
                // A CRC failure is treated as a false marker, and the loop searches again from the
                // next byte.
                _buffer.RemoveAt(0);
            }
        }

        return false;
    }
}
