/*
 * Wraps a NetOcd client to list debug probes, read target status and program HEX firmware, turning
 * library results into plain view records for the host. A FlashRequest carries the user's choices,
 * and its Validate method gives the first problem found. The service does not call Validate
 * itself. Each operation maps the request onto library option objects, with CompatibilityMode
 * inverted into UseTransferBlock. Flashing can run a full chip erase first, then the programming
 * call, and times both together.
 */
using NetOcd.Api;
using NetOcd.Probes.CmsisDap;
using System.Diagnostics;

namespace Alrero.Offline.Host.Services.Online;

public sealed record FlashRequest
{
    public string ProbeUid { get; init; } = "";
    public string Target { get; init; } = "";
    public string EraseMode { get; init; } = "auto";
    /// <summary>
    /// The default of 2 MHz lies inside the 10 kHz to 50 MHz range that Validate accepts.
    /// </summary>
    public uint Frequency { get; init; } = 2000000;
    public bool CompatibilityMode { get; init; } = true;
    public bool ResetAfterFlash { get; init; } = true;
    public bool Verify { get; init; } = true;
    public bool Automatic { get; init; } = true;
    public string FirmwarePath { get; init; } = "";
    public string FirmwareName { get; init; } = "";

    /// <summary>
    /// Checks run in a fixed order and the first failure's message is returned, or null when every
    /// check passes. For example, a Frequency of 5_000 fails the range check even when the firmware
    /// path is also empty further down.
    /// </summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(ProbeUid)) return "请选择调试器。";
        if (string.IsNullOrWhiteSpace(Target)) return "请选择目标芯片。";
        // The match is exact and case-sensitive, so "Chip" is rejected.
        if (EraseMode is not ("auto" or "sector" or "chip")) return "擦除方式无效。";
        if (Frequency is < 10_000 or > 50_000_000) return "SWD 频率无效。";
        if (string.IsNullOrWhiteSpace(FirmwarePath)) return "请选择 HEX 固件文件。";
        if (!Path.IsPathFullyQualified(FirmwarePath)) return "固件路径必须是绝对路径。";
        if (!string.Equals(Path.GetExtension(FirmwarePath), ".hex", StringComparison.OrdinalIgnoreCase))
        {
            return "目前仅支持 .hex 固件文件。";
        }

        // The disk is touched only after the path is known to be absolute and to end in .hex.
        return File.Exists(FirmwarePath) ? null : "固件文件不存在：" + FirmwarePath;
    }
}

public sealed record ProbeView(string UniqueId, string Vendor, string Product,
    string Transport, string? UsbLocation = null);

public sealed record TargetStatusView(string State, uint Dhcsr);

public sealed record FlashResultView(long ImageBytes, int ErasedSectors, long ProgrammedBytes,
    long VerifiedBytes, int UnchangedPages, double SpeedKiBPerSecond, double ElapsedSeconds);

public sealed class NetOcdService : INetOcdService
{
    /// <summary>
    /// One client instance serves every call on this service.
    /// </summary>
    private readonly NetOcdClient _client = new();

    public IReadOnlyList<ProbeView> ListProbes()
    {
        // Keeps only probes whose transport text contains "v2" or "bulk" in any case. Other probes
        // never reach the caller.
        return _client.ListProbes()
            .Where(probe => probe.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase) ||
                            probe.Transport.Contains("bulk", StringComparison.OrdinalIgnoreCase))
            .Select(probe => new ProbeView(probe.UniqueId, probe.Vendor, probe.Product, probe.Transport,
                probe.UsbLocation))
            .ToList();
    }

    public async Task<TargetStatusView> GetTargetStatusAsync(FlashRequest request, string? packPath,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var status = await _client.GetTargetStatusAsync(ConnectionOptions(request, timeout),
            cancellationToken: cancellationToken);
        return new TargetStatusView(status.State.ToString(), status.Dhcsr);
    }

    public async Task<FlashResultView> FlashAsync(FlashRequest request, string? packPath,
        IProgress<FlashProgress>? progress, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // Only "chip" triggers a separate erase. "auto" and "sector" go straight to programming.
        if (request.EraseMode == "chip")
        {
            await _client.EraseAsync(new NetOcdEraseOptions
            {
                ProbeUid = request.ProbeUid,
                Frequency = request.Frequency,
                UseTransferBlock = !request.CompatibilityMode,
                OperationTimeout = TimeSpan.FromMinutes(5),
                Target = request.Target,
                PackPath = packPath,
                ResetAfterErase = false
            }, progress, cancellationToken);
        }

        var result = await _client.FlashAsync(new NetOcdFlashOptions
        {
            ProbeUid = request.ProbeUid,
            Frequency = request.Frequency,
            UseTransferBlock = !request.CompatibilityMode,
            OperationTimeout = TimeSpan.FromMinutes(5),
            FirmwarePath = request.FirmwarePath,
            Target = request.Target,
            PackPath = packPath,
            Verify = request.Verify,
            ResetAfterProgramming = request.ResetAfterFlash
        }, progress, cancellationToken);
        // ElapsedSeconds is timed from before the optional erase, so it includes that erase. The
        // speed figure comes from the library's programming result instead.
        return new FlashResultView(result.ImageBytes, result.Programming.ErasedSectors,
            result.Programming.ProgrammedBytes, result.Programming.VerifiedBytes,
            result.UnchangedPages, result.ProgrammingSpeedKiBPerSecond, stopwatch.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Used by the status query, which takes its timeout from the caller rather than the fixed five
    /// minutes used for erase and flash.
    /// </summary>
    private static NetOcdConnectionOptions ConnectionOptions(FlashRequest request, TimeSpan timeout)
    {
        return new NetOcdConnectionOptions
        {
            ProbeUid = request.ProbeUid,
            Frequency = request.Frequency,
            UseTransferBlock = !request.CompatibilityMode,
            OperationTimeout = timeout
        };
    }
}

public sealed record PackView(string Id, string FileName, string DisplayName,
    IReadOnlyList<string> Targets);
