/*
 * Tests the host USB layer: UsbTrafficLog's filtering and bounded buffer, UsbDeviceMonitor with a
 * scripted watcher and with the native one, and LibUsbAlreroTransport carrying a frame to the
 * programmer and back. The monitor's callbacks may run off the test thread, so the tests collect
 * under locks and wait with Until instead of asserting at once. StandIn.DetachProgrammer removes
 * the programmer at 1:8:0D28:0204 for the length of a using block.
 */
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Usb;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class UsbTests
{
    [Fact]
    public void TrafficLogRecordsDirectionsDropsIdleReadsAndKeepsItsCapacity()
    {
        var log = new UsbTrafficLog(enabled: true);
        // Endpoint 0x03 has bit 7 clear and is logged as TX. 0x83 has it set and is logged as RX.
        log.Record(0x03, [0xAB, 0xCD], 2, 0);
        log.Record(0x83, [], 64, 0);
        log.Record(0x83, [], 64, -7);
        log.Record(0x83, [], 64, -4);
        log.Record(0x83, [0x01], 64, 0);
        // The empty reads with results 0 and -7 are dropped. The empty read with -4 and the read
        // with data are kept, which gives TX, RX, RX with -4 at index 1.
        var snapshot = log.Read();
        Assert.Equal(["TX", "RX", "RX"], snapshot.Entries.Select(entry => entry.Direction));
        Assert.Equal("ABCD", snapshot.Entries[0].Hex);
        Assert.Equal(-4, snapshot.Entries[1].Result);
        // Three entries are held, so reading after 2 returns only the last.
        Assert.Single(log.Read(after: 2).Entries);

        // The 3 kept entries plus Capacity + 5 more make Capacity + 8. The log keeps Capacity of
        // them and counts 8 as dropped.
        for (var index = 0; index < UsbTrafficLog.Capacity + 5; index++) log.Record(0x03, [1], 1, 0);
        var full = log.Read();
        Assert.Equal(UsbTrafficLog.Capacity, full.Entries.Count);
        Assert.Equal(8, full.Dropped);

        // Built without arguments, the log is disabled and records nothing. Marked unavailable, it
        // reports Enabled false even when enabling is asked for.
        var disabled = new UsbTrafficLog();
        disabled.Record(0x03, [1], 1, 0);
        Assert.Empty(disabled.Read().Entries);
        Assert.False(new UsbTrafficLog(available: false, enabled: true).Read().Enabled);
    }

    [Fact]
    public async Task MonitorReconcilesOnChangesReportsAFailureOnceAndDisposesItsWatcher()
    {
        var watcher = new FakeWatcher();
        var snapshots = new List<UsbDeviceSnapshot>();
        var messages = new List<string>();
        var monitor = new UsbDeviceMonitor((snapshot, _) => { lock (snapshots) snapshots.Add(snapshot); return Task.CompletedTask; },
            message => { lock (messages) messages.Add(message); }, () => watcher, settle: TimeSpan.Zero);
        monitor.Start();
        // Start yields a first snapshot before any change is raised.
        await Until(() => snapshots.Count >= 1);

        watcher.Locations = ["1:2:0D28:0204"];
        watcher.Raise();
        await Until(() => snapshots.Any(snapshot => snapshot.Locations.Contains("1:2:0D28:0204")));

        watcher.Failing = true;
        watcher.Raise();
        // Captures counts failed and successful attempts alike, so reaching snapshots.Count + 3
        // means at least three failures after one Raise. The monitor keeps retrying, yet reports
        // the message once.
        await Until(() => watcher.Captures >= snapshots.Count + 3);
        Assert.Single(messages, message => message.Contains("capture failed"));
        watcher.Failing = false;
        var count = snapshots.Count;
        watcher.Raise();
        await Until(() => snapshots.Count > count);

        await monitor.DisposeAsync();
        // Disposing the monitor disposes the watcher its factory returned.
        Assert.True(watcher.Disposed);
    }

    [Fact]
    public async Task MonitorWithTheNativeWatcherSeesTheProgrammerLeaveAndComeBack()
    {
        var snapshots = new List<UsbDeviceSnapshot>();
        bool Latest(Func<UsbDeviceSnapshot, bool> check) { lock (snapshots) return snapshots.Count > 0 && check(snapshots[^1]); }
        var monitor = new UsbDeviceMonitor((snapshot, _) => { lock (snapshots) snapshots.Add(snapshot); return Task.CompletedTask; },
            unsupportedFallback: TimeSpan.FromMilliseconds(50));
        monitor.Start();
        // Latest checks only the newest snapshot, so each wait passes once the current device set
        // matches.
        await Until(() => Latest(snapshot => snapshot.Locations.SetEquals(["1:7:0D28:0204", "1:8:0D28:0204"])));
        using (StandIn.DetachProgrammer())
        {
            await Until(() => Latest(snapshot => snapshot.Locations.SetEquals(["1:7:0D28:0204"])));
        }
        await Until(() => Latest(snapshot => snapshot.Locations.Contains("1:8:0D28:0204")));
        await monitor.DisposeAsync();
    }

    [Fact]
    public async Task AlreroTransportCarriesAFrameToTheProgrammerAndBackAndSeesItUnplugged()
    {
        var log = new UsbTrafficLog(enabled: true);
        await using var transport = new LibUsbAlreroTransport(log);
        await transport.ConnectAsync();
        Assert.Equal("1:8:0D28:0204", transport.UsbLocation);

        var frame = new AlreroFrame((byte)'h', 0, 1, 2, [1, 2, 3, 4]);
        await transport.WriteAsync(frame.Encode(), 100);
        var buffer = new byte[64];
        var parser = new AlreroFrameStreamParser();
        parser.Append(buffer.AsSpan(0, await transport.ReadAsync(buffer, 100)));
        Assert.True(parser.TryReadResponse(out var echoed));
        Assert.Equal(frame.Payload, echoed!.Payload);
        // Nothing more is queued, so a 10 ms read returns 0 bytes and adds no log entry.
        Assert.Equal(0, await transport.ReadAsync(buffer, 10));
        Assert.Equal(["TX", "RX"], log.Read().Entries.Select(entry => entry.Direction));
        // The RX entry is exactly the encoded frame, so the echo matches byte for byte.
        Assert.Equal(Convert.ToHexString(frame.Encode()), log.Read().Entries[1].Hex);

        using (StandIn.DetachProgrammer())
        {
            // While the programmer is unplugged, writing fails as not connected and reconnecting
            // fails with IOException.
            Assert.False(await transport.CheckConnectionAsync());
            Assert.Null(transport.UsbLocation);
            await Assert.ThrowsAsync<InvalidOperationException>(() => transport.WriteAsync(frame.Encode(), 100));
            await Assert.ThrowsAsync<IOException>(() => transport.ConnectAsync());
        }

        await transport.ConnectAsync();
        Assert.True(await transport.CheckConnectionAsync());
        using (StandIn.DetachProgrammer())
        {
            // Unplugging during a pending read fails it with IOException and marks the transport
            // disconnected.
            var error = await Assert.ThrowsAsync<IOException>(() => transport.ReadAsync(buffer, 100));
            Assert.Contains("disconnected during bulk IN", error.Message);
            Assert.False(transport.IsConnected);
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times every 25 ms, about 5 s. The final assert makes a condition that is
        // still false fail the test.
        for (var attempt = 0; attempt < 200 && !condition(); attempt++) await Task.Delay(25);
        Assert.True(condition());
    }

    private sealed class FakeWatcher : IUsbDeviceWatcher
    {
        /// <summary>
        /// These are volatile because the test thread sets them while the monitor reads them.
        /// </summary>
        public volatile bool Failing;
        public volatile bool Disposed;
        public int Captures;
        public HashSet<string> Locations = [];
        public event Action? Changed;
        public bool SupportsNotifications => true;
        public void Raise() => Changed?.Invoke();

        public UsbDeviceSnapshot Capture()
        {
            Interlocked.Increment(ref Captures);
            if (Failing) throw new IOException("capture failed");
            // Copies Locations, so a snapshot does not change if the set changes later.
            return new UsbDeviceSnapshot(new HashSet<string>(Locations));
        }

        public void Dispose() => Disposed = true;
    }
}
