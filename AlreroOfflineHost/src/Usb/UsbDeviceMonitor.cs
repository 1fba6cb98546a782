/*
 * Runs one background loop that captures a snapshot of the connected USB devices, passes it to the
 * reconcile callback, then waits for a change signal or a timeout before repeating. Watcher events
 * and RequestScan both write to a one-slot channel, so a burst of signals collapses into a single
 * pending wake-up. After each pass the wait grows through 500, 1000 and 1500 ms, then switches to
 * the notification or polling interval, and any signal restores the short waits. Start launches
 * the loop, and DisposeAsync cancels it, awaits it and releases the watcher.
 */
using System.Threading.Channels;

namespace Alrero.Offline.Host.Usb;

public sealed record UsbDeviceSnapshot(
    IReadOnlySet<string> Locations
)
{
    public long CapturedAt { get; init; }

    /// <summary>
    /// Builds the set key from bus, address and four-digit hex IDs: bus 1, address 7, vendor 0xAB
    /// and product 0x1 give "1:7:00AB:0001".
    /// </summary>
    public static string Location(byte bus, byte address, ushort vendor, ushort product) =>
        $"{bus}:{address}:{vendor:X4}:{product:X4}";
}

/// <summary>
/// 单线程后台 USB 监视器。正常情况下由 OS 事件唤醒；事件 API 不可用时回退到
/// 每 2 秒做一次只读枚举。两种方式都先抓快照，再在后台与会话一起收敛。
/// </summary>
public sealed class UsbDeviceMonitor : IAsyncDisposable
{
    private readonly Func<IUsbDeviceWatcher> _factory;
    private readonly Func<UsbDeviceSnapshot, CancellationToken, Task> _reconcile;
    private readonly Action<string>? _diagnostic;
    private readonly TimeSpan _fallback;
    private readonly TimeSpan _unsupportedFallback;
    private readonly TimeSpan _settle;
    /// <summary>
    /// Capacity one with DropOldest means TryWrite never blocks, and extra signals replace the
    /// pending one instead of queuing.
    /// </summary>
    private readonly Channel<bool> _signals = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
    });
    private readonly CancellationTokenSource _stop = new();
    private Task? _worker;

    /// <param name="reconcile">只在后台线程收到新快照后调用 await。</param>
    public UsbDeviceMonitor(
        Func<UsbDeviceSnapshot, CancellationToken, Task> reconcile,
        Action<string>? diagnostic = null,
        Func<IUsbDeviceWatcher>? factory = null,
        TimeSpan? fallback = null,
        TimeSpan? unsupportedFallback = null,
        TimeSpan? settle = null)
    {
        _factory = factory ?? (() => new NativeUsbDeviceWatcher());
        _reconcile = reconcile;
        _diagnostic = diagnostic;
        _fallback = fallback ?? TimeSpan.FromSeconds(10);
        _unsupportedFallback = unsupportedFallback ?? TimeSpan.FromSeconds(2);
        _settle = settle ?? TimeSpan.FromMilliseconds(250);
    }

    /// <summary>
    /// ??= keeps a repeated Start from launching a second loop once the worker is set.
    /// </summary>
    public void Start() => _worker ??= Task.Run(RunAsync);
    public void RequestScan() => _signals.Writer.TryWrite(true);

    /// <summary>
    /// Returns true when a signal arrives before the timeout and false when only the timeout fires.
    /// </summary>
    private async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        try { return await _signals.Reader.ReadAsync(wait.Token); }
        // 超时是常规轮询路径；外部取消继续向上传播以便停止后台任务。
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    private async Task RunAsync()
    {
        var ct = _stop.Token;
        IUsbDeviceWatcher? watcher = null;
        string? lastError = null;
        // Counts the short waits left before the long interval applies; each signal resets it to
        // 3.
        var retries = 3;
        // 只读枚举在初始化/插入瞬间可能看到 Windows WinUSB 描述符尚未就绪；
        // 此类暂态优先快速复试，而不要等 2 秒轮询后才可用。
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (watcher is null)
                    {
                        // The watcher is created inside the try, so a factory failure is reported
                        // and retried on the next pass.
                        watcher = _factory();
                        watcher.Changed += RequestScan;
                        _diagnostic?.Invoke(watcher.SupportsNotifications
                            ? "USB 插拔事件监听已启用，10 秒核对一次设备状态。"
                            : "USB 事件通知不可用，已回退为每 2 秒检测。");
                    }
                    await _reconcile(watcher.Capture(), ct).ConfigureAwait(false);
                    // Clearing the last error lets the same error be reported again if it returns
                    // after a successful pass.
                    lastError = null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // Only a changed message is logged, so a failure that repeats every pass does
                    // not flood diagnostics.
                    if (ex.Message != lastError) _diagnostic?.Invoke($"USB 后台检测：{ex.Message}；将自动重试。");
                    lastError = ex.Message;
                }
                // With retries at 3 the wait is (4-3)*500 = 500 ms and retries drops to 2, then
                // 1000 ms, then 1500 ms. At 0 the fallback applies, and a watcher that was never
                // created counts as unsupported.
                var timeout = retries > 0
                    ? TimeSpan.FromMilliseconds((4 - retries--) * 500)
                    : watcher?.SupportsNotifications == true ? _fallback : _unsupportedFallback;
                if (await WaitAsync(timeout, ct).ConfigureAwait(false))
                {
                    // 用户拔插线时 Windows 常会连续上报相关设备；短暂合并能避免对 HID/WinUSB
                    // 描述符做两次破坏性打开，同时把独立事件保留到下一轮。
                    await Task.Delay(_settle, ct).ConfigureAwait(false);
                    // Discards signals raised during the settle delay, since the next capture
                    // already covers them.
                    while (_signals.Reader.TryRead(out _)) { }
                    retries = 3;
                }
            }
        }
        // 正常生命周期停止后台任务；不把取消路径当作错误。
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            if (watcher is not null)
            {
                // Unsubscribes before disposing so the monitor stops receiving the released
                // watcher's events.
                watcher.Changed -= RequestScan;
                watcher.Dispose();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first so the loop exits; the token source is disposed only after the worker has
        // finished using its token.
        _stop.Cancel();
        if (_worker is not null) await _worker.ConfigureAwait(false);
        _stop.Dispose();
    }
}
