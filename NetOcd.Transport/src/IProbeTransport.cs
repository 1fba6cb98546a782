namespace NetOcd.Abstractions;

/// <summary>
/// One CMSIS-DAP link to a probe: a request packet goes out and its response packet comes back.
/// </summary>
public interface IProbeTransport : IAsyncDisposable
{
    /// <summary>The largest CMSIS-DAP packet the link carries in one direction.</summary>
    int PacketSize { get; }

    Task OpenAsync(CancellationToken cancellationToken = default);

    /// <summary>Sends one request and returns the number of response bytes copied.</summary>
    Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response, CancellationToken cancellationToken = default);
}
