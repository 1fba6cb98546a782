/*
 * Wraps another probe transport so that only one request and response exchange runs at a time, and
 * so that disposal waits for an exchange in progress before closing the wrapped transport. A
 * one-slot semaphore is the shared gate. Opening and the packet size pass straight through without
 * it.
 */
using NetOcd.Abstractions;
namespace NetOcd.Transport;
public sealed class SerializedProbeTransport : IProbeTransport, IAsyncDisposable
{
    private readonly IProbeTransport _inner;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;
    public SerializedProbeTransport(IProbeTransport inner) => _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    public int PacketSize => _inner.PacketSize;
    public Task OpenAsync(CancellationToken cancellationToken = default) => _inner.OpenAsync(cancellationToken);
    public async Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An exchange that waited while disposal took the gate must not reach the closed
            // inner transport.
            ObjectDisposedException.ThrowIf(_disposed, this);
            return await _inner.ExchangeAsync(request, response, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
    public async ValueTask DisposeAsync()
    {
        // The flag is set before waiting for the gate, so new exchanges fail at once while one
        // already holding the gate finishes first. A second disposal returns immediately.
        if (_disposed) return;
        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _inner.DisposeAsync().ConfigureAwait(false); }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }
}
