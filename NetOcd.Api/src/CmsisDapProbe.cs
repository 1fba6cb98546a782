using System.Buffers.Binary;
using NetOcd.Abstractions;

namespace NetOcd.Probes.CmsisDap;

/// <summary>
/// CMSIS-DAP commands over one probe transport, and the SW-DP, MEM-AP and Cortex-M debug accesses
/// built on them. Every call is one request/response exchange or a short run of them.
/// </summary>
internal sealed class CmsisDapProbe(IProbeTransport transport)
{
    private const byte CommandInfo = 0x00;
    private const byte CommandConnect = 0x02;
    private const byte CommandDisconnect = 0x03;
    private const byte CommandTransferConfigure = 0x04;
    private const byte CommandTransfer = 0x05;
    private const byte CommandTransferBlock = 0x06;
    private const byte CommandWriteAbort = 0x08;
    private const byte CommandSwjClock = 0x11;
    private const byte CommandSwjSequence = 0x12;
    private const byte CommandSwdConfigure = 0x13;
    private const byte AckOk = 1;
    /// <summary>The MEM-AP increments TAR only within a 1 KiB block.</summary>
    private const uint AutoIncrementBlock = 1024;

    private int _packetSize = Math.Min(transport.PacketSize, 64);
    private uint? _select;
    private uint? _csw;

    public byte AccessPort { get; set; }

    public bool UseTransferBlock { get; set; } = true;

    private async Task<byte[]> CommandAsync(byte[] request, CancellationToken cancellationToken)
    {
        var response = new byte[Math.Max(_packetSize, 64)];
        var count = await transport.ExchangeAsync(request, response, cancellationToken).ConfigureAwait(false);
        if (count < 1 || response[0] != request[0])
            throw new IOException($"CMSIS-DAP command 0x{request[0]:X2} got no matching response.");
        return response[..count];
    }

    private async Task SimpleCommandAsync(byte[] request, string name, CancellationToken cancellationToken)
    {
        var response = await CommandAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.Length < 2 || response[1] != 0) throw new IOException($"CMSIS-DAP {name} failed.");
    }

    /// <summary>Reads the probe's packet size (DAP_Info 0xFF) and uses it for later requests.</summary>
    public async Task ReadPacketSizeAsync(CancellationToken cancellationToken)
    {
        var response = await CommandAsync([CommandInfo, 0xFF], cancellationToken).ConfigureAwait(false);
        if (response.Length < 4 || response[1] != 2) throw new IOException("The probe did not report its packet size.");
        _packetSize = Math.Clamp(BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(2)), 8, Math.Min(transport.PacketSize, 1024));
    }

    /// <summary>
    /// Connects in SWD mode, sets the clock and transfer parameters, then sends the line reset and
    /// JTAG-to-SWD sequence. Returns DPIDR.
    /// </summary>
    public async Task<uint> ConnectSwdAsync(uint frequency, CancellationToken cancellationToken)
    {
        var connect = await CommandAsync([CommandConnect, 1], cancellationToken).ConfigureAwait(false);
        if (connect.Length < 2 || connect[1] != 1) throw new IOException("The probe could not switch to SWD.");
        var clock = new byte[5];
        clock[0] = CommandSwjClock;
        BinaryPrimitives.WriteUInt32LittleEndian(clock.AsSpan(1), frequency);
        await SimpleCommandAsync(clock, "SWJ_Clock", cancellationToken).ConfigureAwait(false);
        // Idle cycles 0, 100 WAIT retries, 0 value-match retries.
        await SimpleCommandAsync([CommandTransferConfigure, 0, 100, 0, 0, 0], "TransferConfigure", cancellationToken).ConfigureAwait(false);
        await SimpleCommandAsync([CommandSwdConfigure, 0], "SWD_Configure", cancellationToken).ConfigureAwait(false);
        // At least 50 ones reset the line, 0xE79E (sent LSB first) switches JTAG to SWD, and a
        // second line reset plus idle cycles leave the DP ready for its DPIDR read.
        byte[] lineReset = [CommandSwjSequence, 56, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];
        await SimpleCommandAsync(lineReset, "SWJ_Sequence", cancellationToken).ConfigureAwait(false);
        await SimpleCommandAsync([CommandSwjSequence, 16, 0x9E, 0xE7], "SWJ_Sequence", cancellationToken).ConfigureAwait(false);
        await SimpleCommandAsync(lineReset, "SWJ_Sequence", cancellationToken).ConfigureAwait(false);
        await SimpleCommandAsync([CommandSwjSequence, 8, 0x00], "SWJ_Sequence", cancellationToken).ConfigureAwait(false);
        _select = null;
        _csw = null;
        return await ReadDpAsync(0x0, cancellationToken).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken) =>
        await CommandAsync([CommandDisconnect], cancellationToken).ConfigureAwait(false);

    /// <summary>Clears the sticky error, compare, overrun and write-data error flags.</summary>
    public async Task ClearStickyErrorsAsync(CancellationToken cancellationToken)
    {
        var request = new byte[6];
        request[0] = CommandWriteAbort;
        BinaryPrimitives.WriteUInt32LittleEndian(request.AsSpan(2), 0x1E);
        await SimpleCommandAsync(request, "WriteABORT", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Requests system and debug power-up and waits for both acknowledges.</summary>
    public async Task PowerUpDebugAsync(CancellationToken cancellationToken)
    {
        await WriteDpAsync(0x4, 0x5000_0000, cancellationToken).ConfigureAwait(false);
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if ((await ReadDpAsync(0x4, cancellationToken).ConfigureAwait(false) & 0xA000_0000) == 0xA000_0000) return;
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
        throw new IOException("The debug port did not acknowledge the power-up request.");
    }

    /// <summary>Reads the selected access port's IDR, then sets 32-bit auto-incrementing CSW.</summary>
    public async Task<uint> InitializeAccessPortAsync(CancellationToken cancellationToken)
    {
        var idr = await ReadApAsync(0xFC, cancellationToken).ConfigureAwait(false);
        if (idr == 0) throw new IOException($"Access port {AccessPort} is not present.");
        await SetCswAsync(0x2300_0012, cancellationToken).ConfigureAwait(false);
        return idr;
    }

    public Task<uint> ReadDpAsync(byte address, CancellationToken cancellationToken) =>
        ReadAsync(false, address, cancellationToken);

    public async Task WriteDpAsync(byte address, uint value, CancellationToken cancellationToken) =>
        await TransferAsync([new(false, false, address, value)], cancellationToken).ConfigureAwait(false);

    private async Task<uint> ReadApAsync(byte register, CancellationToken cancellationToken)
    {
        await SelectAsync(register, cancellationToken).ConfigureAwait(false);
        return await ReadAsync(true, (byte)(register & 0xC), cancellationToken).ConfigureAwait(false);
    }

    private async Task SelectAsync(byte register, CancellationToken cancellationToken)
    {
        var select = ((uint)AccessPort << 24) | (register & 0xF0u);
        if (_select == select) return;
        await WriteDpAsync(0x8, select, cancellationToken).ConfigureAwait(false);
        _select = select;
    }

    private async Task SetCswAsync(uint value, CancellationToken cancellationToken)
    {
        if (_csw == value) return;
        await SelectAsync(0x00, cancellationToken).ConfigureAwait(false);
        await TransferAsync([new(true, false, 0x0, value)], cancellationToken).ConfigureAwait(false);
        _csw = value;
    }

    private async Task<uint> ReadAsync(bool accessPort, byte address, CancellationToken cancellationToken) =>
        (await TransferAsync([new(accessPort, true, address, 0)], cancellationToken).ConfigureAwait(false))[0];

    private readonly record struct Transfer(bool AccessPort, bool Read, byte Address, uint Value);

    /// <summary>
    /// Sends the transfers in as few DAP_Transfer packets as fit and returns the read values. Any
    /// ACK other than OK throws, and the sticky flags are cleared so later accesses can go on.
    /// </summary>
    private async Task<uint[]> TransferAsync(IReadOnlyList<Transfer> transfers, CancellationToken cancellationToken)
    {
        var values = new List<uint>();
        var index = 0;
        while (index < transfers.Count)
        {
            var request = new List<byte> { CommandTransfer, 0, 0 };
            int count = 0, reads = 0;
            while (index < transfers.Count)
            {
                var item = transfers[index];
                if (request.Count + (item.Read ? 1 : 5) > _packetSize || 3 + (reads + (item.Read ? 1 : 0)) * 4 > _packetSize || count == 255) break;
                request.Add((byte)((item.AccessPort ? 1 : 0) | (item.Read ? 2 : 0) | (item.Address & 0xC)));
                if (!item.Read)
                {
                    var data = new byte[4];
                    BinaryPrimitives.WriteUInt32LittleEndian(data, item.Value);
                    request.AddRange(data);
                }
                else reads++;
                count++;
                index++;
            }
            request[2] = (byte)count;
            var response = await CommandAsync([.. request], cancellationToken).ConfigureAwait(false);
            if (response.Length < 3 || response[1] != count || response[2] != AckOk)
                await FailAsync(response.Length < 3 ? (byte)0 : response[2], cancellationToken).ConfigureAwait(false);
            for (var read = 0; read < reads; read++)
                values.Add(BinaryPrimitives.ReadUInt32LittleEndian(response.AsSpan(3 + read * 4)));
        }
        return [.. values];
    }

    private async Task FailAsync(byte ack, CancellationToken cancellationToken)
    {
        var name = (ack & 7) switch { 2 => "WAIT", 4 => "FAULT", 7 => "no ACK", _ => $"0x{ack:X2}" };
        // A FAULT leaves STICKYERR set; clearing it keeps the next operation from failing too.
        if ((ack & 7) == 4) await ClearStickyErrorsAsync(cancellationToken).ConfigureAwait(false);
        throw new IOException($"SWD transfer failed: {name}.");
    }

    public async Task<uint> ReadWordAsync(uint address, CancellationToken cancellationToken)
    {
        await SetCswAsync(0x2300_0012, cancellationToken).ConfigureAwait(false);
        await SelectAsync(0x00, cancellationToken).ConfigureAwait(false);
        return (await TransferAsync([new(true, false, 0x4, address), new(true, true, 0xC, 0)], cancellationToken).ConfigureAwait(false))[0];
    }

    public async Task WriteWordAsync(uint address, uint value, CancellationToken cancellationToken)
    {
        await SetCswAsync(0x2300_0012, cancellationToken).ConfigureAwait(false);
        await SelectAsync(0x00, cancellationToken).ConfigureAwait(false);
        await TransferAsync([new(true, false, 0x4, address), new(true, false, 0xC, value)], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads a word-aligned block; the length is rounded up to whole words and trimmed.</summary>
    public async Task<byte[]> ReadMemoryAsync(uint address, int length, CancellationToken cancellationToken)
    {
        var words = (length + 3) / 4;
        var output = new byte[words * 4];
        await ForEachChunkAsync(address, words, async (offset, count) =>
        {
            if (UseTransferBlock)
            {
                for (var done = 0; done < count;)
                {
                    var take = Math.Min(count - done, (_packetSize - 4) / 4);
                    var response = await CommandAsync(BlockRequest(take, true, []), cancellationToken).ConfigureAwait(false);
                    await CheckBlockAsync(response, take, cancellationToken).ConfigureAwait(false);
                    response.AsSpan(4, take * 4).CopyTo(output.AsSpan((offset + done) * 4));
                    done += take;
                }
            }
            else
            {
                for (var word = 0; word < count; word++)
                {
                    var value = (await TransferAsync([new(true, true, 0xC, 0)], cancellationToken).ConfigureAwait(false))[0];
                    BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan((offset + word) * 4), value);
                }
            }
        }, cancellationToken).ConfigureAwait(false);
        return output[..length];
    }

    /// <summary>Writes a word-aligned block; a partial last word is padded with zero bytes.</summary>
    public async Task WriteMemoryAsync(uint address, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var padded = new byte[(data.Length + 3) / 4 * 4];
        data.CopyTo(padded);
        await ForEachChunkAsync(address, padded.Length / 4, async (offset, count) =>
        {
            if (UseTransferBlock)
            {
                for (var done = 0; done < count;)
                {
                    var take = Math.Min(count - done, (_packetSize - 5) / 4);
                    var response = await CommandAsync(BlockRequest(take, false, padded.AsSpan((offset + done) * 4, take * 4)), cancellationToken).ConfigureAwait(false);
                    await CheckBlockAsync(response, take, cancellationToken).ConfigureAwait(false);
                    done += take;
                }
            }
            else
            {
                for (var word = 0; word < count; word++)
                {
                    var value = BinaryPrimitives.ReadUInt32LittleEndian(padded.AsSpan((offset + word) * 4));
                    await TransferAsync([new(true, false, 0xC, value)], cancellationToken).ConfigureAwait(false);
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Splits a word range at 1 KiB boundaries and sets TAR at the start of each part.</summary>
    private async Task ForEachChunkAsync(uint address, int words, Func<int, int, Task> body, CancellationToken cancellationToken)
    {
        if ((address & 3) != 0) throw new ArgumentException("Memory blocks must be word aligned.", nameof(address));
        await SetCswAsync(0x2300_0012, cancellationToken).ConfigureAwait(false);
        await SelectAsync(0x00, cancellationToken).ConfigureAwait(false);
        for (var offset = 0; offset < words;)
        {
            var chunkAddress = checked(address + (uint)offset * 4);
            var count = (int)Math.Min((ulong)(words - offset), (AutoIncrementBlock - (chunkAddress % AutoIncrementBlock)) / 4);
            await TransferAsync([new(true, false, 0x4, chunkAddress)], cancellationToken).ConfigureAwait(false);
            await body(offset, count).ConfigureAwait(false);
            offset += count;
        }
    }

    private static byte[] BlockRequest(int count, bool read, ReadOnlySpan<byte> data)
    {
        var request = new byte[5 + data.Length];
        request[0] = CommandTransferBlock;
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(2), (ushort)count);
        request[4] = (byte)(0x1 | (read ? 0x2 : 0) | 0xC);
        data.CopyTo(request.AsSpan(5));
        return request;
    }

    private async Task CheckBlockAsync(byte[] response, int expected, CancellationToken cancellationToken)
    {
        if (response.Length >= 4 && BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(1)) == expected && response[3] == AckOk) return;
        await FailAsync(response.Length >= 4 ? response[3] : (byte)0, cancellationToken).ConfigureAwait(false);
    }
}
