namespace Alrero.Offline.Host.Usb;

public interface IAlreroTransport : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken = default);
    /// <summary>Returns true if the device is still connected, false if disconnected or detached.</summary>
    Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    /// <summary>
    /// Timeouts are in milliseconds and are separate from the cancellation token.
    /// </summary>
    Task WriteAsync(ReadOnlyMemory<byte> data, int timeoutMs, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the number of bytes read into the buffer.
    /// </summary>
    Task<int> ReadAsync(Memory<byte> buffer, int timeoutMs, CancellationToken cancellationToken = default);
}
