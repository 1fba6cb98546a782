/*
 * Checks CMSIS-DAP discovery and the two transports. The probe must be found with its USB details
 * and answer DAP_Info through LibUsbTransport, which requires opening first and enforces the
 * packet size. SerializedProbeTransport must let only one exchange at a time reach its inner
 * transport and must pass disposal on to it.
 */
using NetOcd.Abstractions;
using NetOcd.Transport;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class TransportTests
{
    [Fact]
    public async Task DiscoveryReportsTheStandInProbeAndItsTransportExchangesDapInfo()
    {
        var probe = Assert.Single(CmsisDapDiscovery.FindDevices());
        Assert.Equal("CMSIS-DAP v2 libusb", probe.Transport);
        Assert.Equal("STANDIN0001", probe.SerialNumber);
        // Bit 7 of 0x81 is set, which is the USB IN direction, on endpoint 1.
        Assert.Equal((byte)0x81, probe.InEndpoint);
        Assert.Equal(64, probe.PacketSize);

        await using var transport = CmsisDapDiscovery.CreateTransport(probe);
        Assert.IsType<LibUsbTransport>(transport);
        await transport.OpenAsync();
        var response = new byte[64];
        // Command 0x00 with ID 0xFF is the CMSIS-DAP DAP_Info request for the packet size. The
        // reply echoes 0x00, gives a length of 2, then 64 as a little-endian 16-bit value.
        var count = await transport.ExchangeAsync(new byte[] { 0x00, 0xFF }, response);
        Assert.Equal(64, count);
        Assert.Equal(new byte[] { 0x00, 2, 64, 0 }, response[..4]);
    }

    [Fact]
    public async Task LibUsbTransportRefusesAnOversizedPacketAndAnUnopenedExchange()
    {
        var probe = Assert.Single(CmsisDapDiscovery.FindDevices());
        await using var transport = new LibUsbTransport(probe);
        // An exchange before OpenAsync must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.ExchangeAsync(new byte[] { 0 }, new byte[64]));
        await transport.OpenAsync();
        // The 65-byte request is larger than the 64-byte PacketSize.
        await Assert.ThrowsAsync<ArgumentException>(() => transport.ExchangeAsync(new byte[65], new byte[64]));
    }

    [Fact]
    public async Task SerializedProbeTransportRunsOneExchangeAtATimeAndDisposesItsTransport()
    {
        var inner = new SlowTransport();
        var serialized = new SerializedProbeTransport(inner);
        // Four exchanges start together and each waits 20 ms inside SlowTransport, so any overlap
        // would push MostAtOnce above 1.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => serialized.ExchangeAsync(new byte[1], new byte[1])));
        Assert.Equal(1, inner.MostAtOnce);
        Assert.Equal(4, inner.Exchanges);

        await serialized.DisposeAsync();
        Assert.True(inner.Disposed);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => serialized.ExchangeAsync(new byte[1], new byte[1]));
    }

    private sealed class SlowTransport : IProbeTransport
    {
        private int _running;
        public int MostAtOnce;
        public int Exchanges;
        public bool Disposed;
        public int PacketSize => 64;
        public Task OpenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public async Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response, CancellationToken cancellationToken = default)
        {
            // Counts the exchanges in progress atomically and keeps the highest count seen.
            MostAtOnce = Math.Max(MostAtOnce, Interlocked.Increment(ref _running));
            await Task.Delay(20, cancellationToken);
            Interlocked.Decrement(ref _running);
            Interlocked.Increment(ref Exchanges);
            return 0;
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }
}
