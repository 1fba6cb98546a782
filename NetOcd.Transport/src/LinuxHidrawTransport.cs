/*
 * Exchanges CMSIS-DAP v1 packets with a probe through a Linux hidraw device node opened as a
 * FileStream. OpenAsync must run before ExchangeAsync, and it does nothing if a stream is already
 * open. Each exchange writes one report prefixed with a zero report-ID byte, then reads a single
 * reply and removes that prefix when it appears. DisposeAsync clears the stream, so a later
 * OpenAsync opens the node again.
 */
using NetOcd.Abstractions;

namespace NetOcd.Transport;

/// <summary>CMSIS-DAP v1 HID reports exchanged through Linux hidraw.</summary>
public sealed class LinuxHidrawTransport : IProbeTransport, IAsyncDisposable
{
    private readonly CmsisDapDeviceDescriptor _device;
    private FileStream? _stream;

    public LinuxHidrawTransport(CmsisDapDeviceDescriptor device) =>
        _device = device ?? throw new ArgumentNullException(nameof(device));

    public int PacketSize => _device.PacketSize;

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("hidraw requires Linux.");
        if (_stream is not null) return Task.CompletedTask;
        try
        {
            // The buffer is sized to one report plus its report-ID byte.
            _stream = new FileStream(_device.DevicePath, FileMode.Open, FileAccess.ReadWrite,
                FileShare.ReadWrite, PacketSize + 1, FileOptions.Asynchronous);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Permission failures are rethrown as IOException with a hint about udev access rules.
            throw new IOException(
                $"Permission denied opening '{_device.DevicePath}'. Install an appropriate udev rule.", ex);
        }
        return Task.CompletedTask;
    }

    public async Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response,
        CancellationToken cancellationToken = default)
    {
        var stream = _stream ?? throw new InvalidOperationException("Transport is not open.");
        if (request.Length > PacketSize) throw new ArgumentException("CMSIS-DAP packet exceeds the HID report size.", nameof(request));
        // Byte 0 stays zero as the report ID, and the rest of the report is padded with zeros.
        // With a PacketSize of 64, every write is 65 bytes.
        var write = new byte[PacketSize + 1];
        request.CopyTo(write.AsMemory(1));
        await stream.WriteAsync(write, cancellationToken).ConfigureAwait(false);
        var read = new byte[PacketSize + 1];
        var count = await stream.ReadAsync(read, cancellationToken).ConfigureAwait(false);
        if (count == 0) throw new EndOfStreamException("The HID probe closed the response stream.");
        // A leading zero is treated as a report ID only if the next byte echoes the command byte.
        // Otherwise the reply is copied from offset 0.
        var offset = count > 1 && read[0] == 0 && read[1] == request.Span[0] ? 1 : 0;
        // The copy is truncated to the caller's buffer, and the returned value is the number of
        // bytes actually copied.
        var length = Math.Min(count - offset, response.Length);
        read.AsMemory(offset, length).CopyTo(response);
        return length;
    }

    public async ValueTask DisposeAsync()
    {
        if (_stream is not null) await _stream.DisposeAsync().ConfigureAwait(false);
        _stream = null;
    }
}
