/*
 * Runs firmware flash jobs in the background and records each job's progress as a numbered event
 * log that callers can poll. FlashJobManager.Start resolves the target pack, reserves the probe
 * and queues RunAsync on the thread pool. RunAsync drives the job through its status, log, hint
 * and progress calls and always ends with Finish or an exception path. FlashJob guards its state
 * and event list with one lock, so snapshots and event reads can run while the flash is in
 * progress. A probe reservation lasts from Start until RunAsync's finally block releases it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using NetOcd.Api;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Host.Services.Online;

/// <summary>
/// Id is the job-local sequence number. Json is the payload serialized with web defaults.
/// </summary>
public sealed record JobEvent(long Id, string Kind, string Json);

/// <summary>
/// Mode is "auto" when the request is automatic and "single" otherwise. FinishedAt stays null until
/// Finish is called.
/// </summary>
public sealed record JobSnapshot(
    string Id,
    string Mode,
    string State,
    string? Error,
    string ProbeUid,
    string Target,
    string FirmwareName,
    DateTimeOffset CreatedAt,
    DateTimeOffset? FinishedAt);

public sealed class FlashJob
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for every payload
    /// that Emit serializes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly List<JobEvent> _events = [];
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Event ids keep rising even after old events are trimmed, so an id seen earlier still refers
    /// to the same event.
    /// </summary>
    private long _nextEventId;
    private string _state = "pending";
    private string? _error;
    private DateTimeOffset? _finishedAt;

    public FlashJob(FlashRequest request)
    {
        Request = request;
        // The "N" format gives 32 hex digits with no hyphens.
        Id = Guid.NewGuid().ToString("N");
        CreatedAt = DateTimeOffset.Now;
    }

    public string Id { get; }

    public FlashRequest Request { get; }

    public DateTimeOffset CreatedAt { get; }

    public CancellationToken CancellationToken => _cancellation.Token;

    /// <summary>
    /// Takes all mutable fields under one lock, so state, error and finish time always come from
    /// the same moment.
    /// </summary>
    public JobSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new JobSnapshot(
                Id,
                Request.Automatic ? "auto" : "single",
                _state,
                _error,
                Request.ProbeUid,
                Request.Target,
                Request.FirmwareName,
                CreatedAt,
                _finishedAt);
        }
    }

    /// <summary>
    /// The cursor is inclusive. A cursor of 7 returns event 7 and every later event still held.
    /// Results are copied into a new list, so callers can enumerate them outside the lock.
    /// </summary>
    public IReadOnlyList<JobEvent> EventsAfter(long cursor)
    {
        lock (_gate)
        {
            return _events.Where(item => item.Id >= cursor).ToList();
        }
    }

    public void Cancel() => _cancellation.Cancel();

    /// <summary>
    /// The state is stored before the status event is added, so a reader who sees the event also
    /// sees the new state in Snapshot.
    /// </summary>
    public void Status(string state)
    {
        lock (_gate)
        {
            _state = state;
        }
        Emit("status", new { state });
    }

    public void Log(string level, string message) => Emit("log", new { level, message });

    public void Hint(string? message, bool warning = false) => Emit("hint", new { message, warning });

    /// <summary>
    /// Percent is rounded to one decimal place. For example, 512 of 2048 gives 25.0, and a total of
    /// zero gives 0 rather than a division by zero. The address is padded to eight hex digits, so
    /// 0x8000 becomes "0x00008000".
    /// </summary>
    public void Progress(FlashProgress progress) =>
        Emit("progress", new
        {
            stage = progress.Stage.ToString().ToLowerInvariant(),
            completed = progress.Completed,
            total = progress.Total,
            address = $"0x{progress.Address:X8}",
            percent = progress.Total == 0 ? 0d : Math.Round(progress.Completed * 100d / progress.Total, 1)
        });

    /// <summary>
    /// Emits a status event followed by a done event. Pollers can stop once they read done.
    /// </summary>
    public void Finish(string state, string? error = null)
    {
        lock (_gate)
        {
            _state = state;
            _error = error;
            _finishedAt = DateTimeOffset.Now;
        }
        Emit("status", new { state });
        Emit("done", new { state, error });
    }

    /// <summary>
    /// Serialization runs outside the lock, so only the append and trim hold it. After 5003 events,
    /// ids 0 to 2 are dropped and 5000 remain.
    /// </summary>
    private void Emit(string kind, object payload)
    {
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        lock (_gate)
        {
            _events.Add(new JobEvent(_nextEventId++, kind, json));
            if (_events.Count > 5000)
            {
                _events.RemoveRange(0, _events.Count - 5000);
            }
        }
    }
}

public sealed partial class FlashJobManager(
    INetOcdService netOcd,
    PackCatalog packs,
    ILogger<FlashJobManager> logger)
{
    private readonly ConcurrentDictionary<string, FlashJob> _jobs = new();
    /// <summary>
    /// Probe UIDs are compared ignoring case, so two spellings of one UID cannot run at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _activeProbes =
        new(StringComparer.OrdinalIgnoreCase);

    public FlashJob Start(FlashRequest request)
    {
        // The target is resolved before the probe is reserved, so a resolve failure leaves nothing
        // to release.
        var (packPath, packName) = packs.ResolveTarget(request.Target);
        var job = new FlashJob(request);
        if (!_activeProbes.TryAdd(request.ProbeUid, job.Id))
        {
            throw new InvalidOperationException("所选调试器正在执行其他任务。请先停止当前任务。");
        }
        if (!_jobs.TryAdd(job.Id, job))
        {
            // Releases the reservation just taken, so a failed registration does not lock the
            // probe.
            _activeProbes.TryRemove(request.ProbeUid, out _);
            throw new InvalidOperationException("无法创建烧录任务。");
        }

        // Fire-and-forget. RunAsync catches every exception itself and frees the probe in finally.
        _ = Task.Run(() => RunAsync(job, packPath, packName));
        return job;
    }

    public bool TryGet(string id, out FlashJob job) => _jobs.TryGetValue(id, out job!);

    /// <summary>
    /// Returns the newest job that has not finished, or null if there is none.
    /// </summary>
    public FlashJob? GetActive() => _jobs.Values
        .Where(job => job.Snapshot().FinishedAt is null)
        .OrderByDescending(job => job.CreatedAt)
        .FirstOrDefault();

    /// <summary>
    /// Returns false for an unknown id or a finished job. Otherwise it only signals the token, and
    /// RunAsync records the cancellation.
    /// </summary>
    public bool Cancel(string id)
    {
        if (!_jobs.TryGetValue(id, out var job) || job.Snapshot().FinishedAt is not null)
        {
            return false;
        }
        job.Cancel();
        return true;
    }

    private async Task RunAsync(FlashJob job, string packPath, string packName)
    {
        try
        {
            if (job.Request.Automatic)
            {
                await RunAutomaticAsync(job, packPath, packName);
            }
            else
            {
                await RunSingleAsync(job, packPath, packName);
            }
        }
        catch (OperationCanceledException) when (job.CancellationToken.IsCancellationRequested)
        {
            // A null hint is emitted before the final log entry and Finish, in both the cancelled
            // and the error paths.
            job.Hint(null);
            job.Log("warning", "烧录任务已取消。");
            job.Finish("cancelled");
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Flash job {JobId} failed", job.Id);
            job.Hint(null);
            var message = DescribeException(exception);
            job.Log("error", message);
            job.Finish("error", message);
        }
        finally
        {
            _activeProbes.TryRemove(job.Request.ProbeUid, out _);
        }
    }

    private async Task RunSingleAsync(FlashJob job, string packPath, string packName)
    {
        job.Status("running");
        LogConfiguration(job, packName);
        await FlashOnceAsync(job, packPath);
        job.Log("info", "=== 烧录成功 ===");
        job.Finish("success");
    }

    private async Task FlashOnceAsync(FlashJob job, string packPath)
    {
        job.Status("flashing");
        job.Log("info", "开始执行一次烧录（失败不会自动重试）。");
        // Reports each progress value straight into the job's event log.
        var progress = new InlineProgress(value => job.Progress(value));
        var result = await netOcd.FlashAsync(
            job.Request,
            packPath,
            progress,
            job.CancellationToken);
        job.Log("info", $"固件 {result.ImageBytes} 字节，擦除 {result.ErasedSectors} 个扇区，" +
                        $"写入 {result.ProgrammedBytes} 字节，校验 {result.VerifiedBytes} 字节，" +
                        $"未变化页 {result.UnchangedPages}，耗时 {result.ElapsedSeconds:F2} 秒，" +
                        $"速度 {result.SpeedKiBPerSecond:F2} KiB/s。");
    }

    /// <summary>
    /// Polls the target with an 800 ms status timeout and waits 250 ms between tries, until
    /// reachability matches connected. Any failure other than job cancellation counts as
    /// disconnected.
    /// </summary>
    private async Task WaitForConnectionStateAsync(FlashJob job, string packPath, bool connected)
    {
        while (true)
        {
            job.CancellationToken.ThrowIfCancellationRequested();
            bool currentlyConnected;
            try
            {
                await netOcd.GetTargetStatusAsync(
                    job.Request,
                    packPath,
                    TimeSpan.FromMilliseconds(800),
                    job.CancellationToken);
                currentlyConnected = true;
            }
            catch (OperationCanceledException) when (job.CancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                currentlyConnected = false;
            }

            if (currentlyConnected == connected)
            {
                return;
            }
            await Task.Delay(250, job.CancellationToken);
        }
    }

    private static void LogConfiguration(FlashJob job, string packName)
    {
        job.Log("info", "任务 ID : " + job.Id);
        job.Log("info", "Probe   : " + job.Request.ProbeUid);
        job.Log("info", "Target  : " + job.Request.Target);
        job.Log("info", "Pack    : " + packName + "（自动匹配）");
        job.Log("info", "File    : " + job.Request.FirmwareName);
        job.Log("info", "Erase   : " + job.Request.EraseMode);
        job.Log("info", $"SWD     : {job.Request.Frequency} Hz");
        job.Log("info", "Verify  : " + (job.Request.Verify ? "是" : "否"));
        job.Log("info", "Reset   : " + (job.Request.ResetAfterFlash ? "是" : "否"));
        if (job.Request.CompatibilityMode)
        {
            job.Log("info", "兼容模式已启用（关闭 DAP_TransferBlock，使用保守传输）。");
        }
    }

    /// <summary>
    /// Arms are tried in order, so the authentication-stage case must stay above the general
    /// connection case.
    /// </summary>
    private static string DescribeException(Exception exception) => exception switch
    {
        NetOcdConnectionException connection when connection.Stage == NetOcdConnectionStage.ProbeAuthentication =>
            "调试器身份认证失败：" + connection.Message,
        NetOcdConnectionException connection =>
            $"MCU 连接失败（{connection.Stage}）：{connection.Message}",
        NetOcdProbeNotFoundException =>
            "未找到指定调试器：" + exception.Message,
        _ => exception.Message
    };

    /// <summary>
    /// Calls the delegate synchronously on the reporting thread. Unlike Progress&lt;T&gt;, it does
    /// not post to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<FlashProgress> report) : IProgress<FlashProgress>
    {
        public void Report(FlashProgress value) => report(value);
    }
}
