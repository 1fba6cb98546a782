namespace Alrero.Offline.Host.Services.Online;

public sealed partial class FlashJobManager
{
    /// <summary>
    /// Flashes one board after another: waits for a target, flashes it, waits for it to be
    /// removed, and again. A failed board is logged and the next one is awaited; only cancellation
    /// ends the job, which RunAsync reports as "cancelled".
    /// </summary>
    private async Task RunAutomaticAsync(FlashJob job, string packPath, string packName)
    {
        job.Status("running");
        LogConfiguration(job, packName);
        job.Log("info", "自动烧录模式：连接目标板后自动烧录，取下后等待下一块。");
        var boards = 0;
        while (true)
        {
            job.CancellationToken.ThrowIfCancellationRequested();
            job.Status("waiting");
            job.Hint("请连接目标板。");
            await WaitForConnectionStateAsync(job, packPath, connected: true);
            job.Hint(null);
            try
            {
                await FlashOnceAsync(job, packPath);
                boards++;
                job.Log("info", $"=== 第 {boards} 块目标板烧录成功 ===");
            }
            catch (OperationCanceledException) when (job.CancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Automatic flash job {JobId} failed on one board", job.Id);
                job.Log("error", DescribeException(exception));
            }
            job.Hint("请取下目标板，然后连接下一块。");
            await WaitForConnectionStateAsync(job, packPath, connected: false);
        }
    }
}
