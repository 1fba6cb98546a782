/*
 * Keeps a bounded, lock-guarded queue of USB transfer records with rising IDs, and lets readers
 * page through it by the last ID they saw. Read reports how many records after that ID were lost
 * to eviction or Clear.
 */
namespace Alrero.Offline.Host.Usb;

public sealed record UsbTrafficEntry(long Id, DateTimeOffset Timestamp, string Direction, byte Endpoint, int Requested, int Transferred, int Result, string Hex);
public sealed record UsbTrafficSnapshot(bool Available, bool Enabled, long Cursor, long Dropped, IReadOnlyList<UsbTrafficEntry> Entries);

/// <summary>
/// 固定 512 条的环形日志；关闭时不读取或复制负载，插入成本是 O(1)。
/// 连续的空 IN/0 长度读取会强烈挤压缓冲区，因此只丢弃无副作用的不活动轮询；
/// 任何 controller/device 活动、数据或错误仍会写入。
/// </summary>
public sealed class UsbTrafficLog
{
    public const int Capacity = 512;
    private readonly object _sync = new();
    private readonly Queue<UsbTrafficEntry> _entries = new();
    private readonly bool _available;
    private bool _enabled;
    private long _sequence;

    public UsbTrafficLog(bool available = true, bool enabled = false)
    {
        _available = available;
        // A log created as unavailable can never be enabled, either here or in SetEnabled.
        _enabled = available && enabled;
    }

    public void SetEnabled(bool enabled)
    {
        lock (_sync) _enabled = _available && enabled;
    }

    public void Clear()
    {
        lock (_sync) _entries.Clear();
    }

    public void Record(byte endpoint, ReadOnlySpan<byte> bytes, int requested, int result)
    {
        lock (_sync)
        {
            if (!_enabled) return;
            // Bit 0x80 marks IN. Empty IN reads that succeeded or timed out are dropped.
            if ((endpoint & 0x80) != 0 && bytes.IsEmpty && result is 0 or LibUsbAlreroTransport.Native.LibUsbErrorTimeout) return;
            // Evicts the oldest entry once 512 are held; IDs keep rising, so evicted entries show
            // up as Dropped in Read.
            if (_entries.Count == Capacity) _entries.Dequeue();
            _entries.Enqueue(new(++_sequence, DateTimeOffset.UtcNow,
                (endpoint & 0x80) == 0 ? "TX" : "RX", endpoint,
                requested, bytes.Length, result, Convert.ToHexString(bytes)));
        }
    }

    public UsbTrafficSnapshot Read(long after = 0)
    {
        lock (_sync)
        {
            // With _sequence 600 and oldest kept Id 89, after 10 gives Dropped 89-10-1 = 78 (IDs
            // 11 to 88). An empty queue treats first as _sequence+1, so every entry after the
            // cursor counts as dropped.
            after = Math.Clamp(after, 0, _sequence);
            var first = _entries.TryPeek(out var entry) ? entry.Id : _sequence + 1;
            return new(_available, _enabled, _sequence, Math.Max(0, first - after - 1),
                _entries.Where(entry => entry.Id > after).ToArray());
        }
    }
}
