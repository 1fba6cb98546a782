using Alrero.Offline.Host.Usb;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class UsbTests
{
    [Fact]
    public void TrafficLogRecordsDirectionsDropsIdleReadsAndKeepsItsCapacity()
    {
        var log = new UsbTrafficLog(enabled: true);
        log.Record(0x03, [0xAB, 0xCD], 2, 0);
        log.Record(0x83, [], 64, 0);
        log.Record(0x83, [], 64, -7);
        log.Record(0x83, [], 64, -4);
        log.Record(0x83, [0x01], 64, 0);
        var snapshot = log.Read();
        Assert.Equal(["TX", "RX", "RX"], snapshot.Entries.Select(entry => entry.Direction));
        Assert.Equal("ABCD", snapshot.Entries[0].Hex);
        Assert.Equal(-4, snapshot.Entries[1].Result);
        Assert.Single(log.Read(after: 2).Entries);

        for (var index = 0; index < UsbTrafficLog.Capacity + 5; index++) log.Record(0x03, [1], 1, 0);
        var full = log.Read();
        Assert.Equal(UsbTrafficLog.Capacity, full.Entries.Count);
        Assert.Equal(8, full.Dropped);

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
        await Until(() => snapshots.Count >= 1);

        watcher.Locations = ["1:2:0D28:0204"];
        watcher.Raise();
        await Until(() => snapshots.Any(snapshot => snapshot.Locations.Contains("1:2:0D28:0204")));

        watcher.Failing = true;
        watcher.Raise();
        await Until(() => watcher.Captures >= snapshots.Count + 3);
        Assert.Single(messages, message => message.Contains("capture failed"));
        watcher.Failing = false;
        var count = snapshots.Count;
        watcher.Raise();
        await Until(() => snapshots.Count > count);

        await monitor.DisposeAsync();
        Assert.True(watcher.Disposed);
    }

    [Fact]
    public async Task MonitorWithTheNativeWatcherSeesTheStandInProbe()
    {
        var seen = new TaskCompletionSource<UsbDeviceSnapshot>();
        var monitor = new UsbDeviceMonitor((snapshot, _) => { seen.TrySetResult(snapshot); return Task.CompletedTask; });
        monitor.Start();
        var snapshot = await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await monitor.DisposeAsync();
        Assert.Contains("1:7:0D28:0204", snapshot.Locations);
    }

    [Fact]
    public async Task AlreroTransportFindsNoAlreroDeviceAndRefusesIoWhileDisconnected()
    {
        await using var transport = new LibUsbAlreroTransport(new UsbTrafficLog(enabled: true));
        await Assert.ThrowsAsync<IOException>(() => transport.ConnectAsync());
        Assert.False(transport.IsConnected);
        Assert.False(await transport.CheckConnectionAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.WriteAsync(new byte[] { 1 }, 100));
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.ReadAsync(new byte[64], 100));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 200 && !condition(); attempt++) await Task.Delay(25);
        Assert.True(condition());
    }

    private sealed class FakeWatcher : IUsbDeviceWatcher
    {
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
            return new UsbDeviceSnapshot(new HashSet<string>(Locations));
        }

        public void Dispose() => Disposed = true;
    }
}
