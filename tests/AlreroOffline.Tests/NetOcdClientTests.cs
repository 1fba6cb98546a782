using NetOcd.Api;
using NetOcd.Probes.CmsisDap;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class NetOcdClientTests
{
    private readonly NetOcdClient _client = new();

    [Fact]
    public async Task FlashProgramsTheSampleHexAndASecondRunFindsEveryPageUnchanged()
    {
        var options = new NetOcdFlashOptions { FirmwarePath = StandIn.FirmwarePath, Target = StandIn.Target, PackPath = StandIn.PackPath, Verify = true };
        var stages = new List<FlashProgress>();
        var result = await _client.FlashAsync(options, new SyncProgress<FlashProgress>(stages.Add));
        Assert.Equal(4, result.PlannedProgramPages);
        Assert.Equal(0, result.UnchangedPages);
        Assert.Equal(4 * 1024, result.Programming.ProgrammedBytes);
        Assert.Equal(result.Programming.ProgrammedBytes, result.Programming.VerifiedBytes);
        Assert.Equal("Cortex-M4", result.Core);
        Assert.Contains(stages, item => item.Stage == FlashStage.Program);

        var again = await _client.FlashAsync(options);
        Assert.Equal(4, again.UnchangedPages);
        Assert.Equal(0, again.Programming.ProgrammedBytes);
        Assert.Equal(0, again.Programming.ErasedSectors);
    }
}

internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
