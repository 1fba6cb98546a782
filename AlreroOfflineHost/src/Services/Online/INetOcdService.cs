/*
 * Probe listing, time-limited target status queries and progress-reporting flashes; the status and
 * flash calls take the same request and pack path parameters.
 */
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Host.Services.Online;

public interface INetOcdService
{
    IReadOnlyList<ProbeView> ListProbes();
    Task<TargetStatusView> GetTargetStatusAsync(
        FlashRequest request,
        string packPath,
        TimeSpan timeout,
        CancellationToken cancellationToken);
    Task<FlashResultView> FlashAsync(
        FlashRequest request,
        string packPath,
        IProgress<FlashProgress> progress,
        CancellationToken cancellationToken);
}
