/*
 * Tests NetOcdClient end to end against the probe and board configured in StandIn: listing, target
 * status, flashing, chip and sector erase, and the errors for an unknown probe, a detached board
 * and firmware outside flash. A test can find flash as an earlier test left it, so every test that
 * counts pages erases or flashes first. The Flash and EraseChipAsync helpers build their options
 * from StandIn's paths and target.
 */
using NetOcd.Api;
using NetOcd.Probes.CmsisDap;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class NetOcdClientTests
{
    private readonly NetOcdClient _client = new();

    /// <summary>
    /// Verify is on, so every result carries VerifiedBytes. The options type is a record, so tests
    /// make variants with "with".
    /// </summary>
    private static NetOcdFlashOptions Flash(string? firmware = null) => new()
    {
        FirmwarePath = firmware ?? StandIn.FirmwarePath, Target = StandIn.Target, PackPath = StandIn.PackPath, Verify = true,
    };

    private Task<NetOcdEraseOperationResult> EraseChipAsync() =>
        _client.EraseAsync(new NetOcdEraseOptions { Target = StandIn.Target, PackPath = StandIn.PackPath });

    [Fact]
    public async Task ListsTheStandInProbeAndReadsItsTargetStatus()
    {
        var probe = Assert.Single(_client.ListProbes());
        Assert.Equal("STANDIN0001", probe.UniqueId);

        // The lower-case UID still finds the probe listed as STANDIN0001, so the lookup must
        // ignore case.
        var status = await _client.GetTargetStatusAsync(new NetOcdConnectionOptions { ProbeUid = "standin0001" });
        Assert.Equal("Cortex-M4", status.Core);
        Assert.Equal(0x2477_0011u, status.AccessPortId);
        // DHCSR bit 17 is S_HALT in the Armv7-M debug architecture, so the state must be Halted
        // exactly when that bit is set.
        Assert.Equal(status.State == CortexMExecutionState.Halted, (status.Dhcsr & (1u << 17)) != 0);
    }

    [Fact]
    public async Task FlashProgramsTheSampleHexAndASecondRunFindsEveryPageUnchanged()
    {
        // Erasing first fixes the counts: 4 pages of 1 KiB are programmed across 2 erased sectors,
        // and no page is unchanged.
        await EraseChipAsync();
        var stages = new List<FlashProgress>();
        // SyncProgress stores each report before FlashAsync returns. Progress<T> would post
        // reports to a SynchronizationContext or the thread pool, and they could still be pending
        // at the assertions.
        var result = await _client.FlashAsync(Flash(), new SyncProgress<FlashProgress>(stages.Add));
        Assert.Equal(4, result.PlannedProgramPages);
        Assert.Equal(0, result.UnchangedPages);
        Assert.Equal(2, result.Programming.ErasedSectors);
        Assert.Equal(4 * 1024, result.Programming.ProgrammedBytes);
        Assert.Equal(result.Programming.ProgrammedBytes, result.Programming.VerifiedBytes);
        Assert.Equal("Cortex-M4", result.Core);
        // Distinct collapses repeated reports, so the stages must first appear as Erase, then
        // Program, then Verify.
        Assert.Equal([FlashStage.Erase, FlashStage.Program, FlashStage.Verify], stages.Select(item => item.Stage).Distinct());

        // The same image again matches all 4 pages, so nothing is erased or written.
        var again = await _client.FlashAsync(Flash());
        Assert.Equal(4, again.UnchangedPages);
        Assert.Equal(0, again.Programming.ProgrammedBytes);
        Assert.Equal(0, again.Programming.ErasedSectors);
    }

    [Fact]
    public async Task ChipEraseLeavesFlashErasedAndWordTransfersAlsoFlash()
    {
        await _client.FlashAsync(Flash());
        var erase = await EraseChipAsync();
        Assert.True(erase.Erase.ChipErase);
        // The expected timeout is 3000 ms times 16, which is 48,000 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(3000 * 16), erase.Timeout);

        // After a chip erase no page can match, so this pass with UseTransferBlock off must
        // program and verify all 4 KiB.
        var result = await _client.FlashAsync(Flash() with { UseTransferBlock = false });
        Assert.Equal(0, result.UnchangedPages);
        Assert.Equal(4 * 1024, result.Programming.VerifiedBytes);
    }

    [Fact]
    public async Task SectorEraseClearsOnlyTheSectorHoldingTheAddress()
    {
        await _client.FlashAsync(Flash());
        var erase = await _client.EraseAsync(new NetOcdEraseOptions { Target = StandIn.Target, PackPath = StandIn.PackPath, SectorAddress = 0x0800_1804 });
        // 0x0800_1804 rounded down to a 0x1000 boundary is 0x0800_1000, so only that 4 KiB sector
        // is cleared and ChipErase is false.
        Assert.Equal(new FlashEraseResult(false, 0x0800_1000, 0x1000), erase.Erase);

        var result = await _client.FlashAsync(Flash());
        // Only one of the four pages lies in the cleared sector, so it is the only page rewritten.
        Assert.Equal(3, result.UnchangedPages);
        Assert.Equal(1, result.Programming.ErasedSectors);
    }

    [Fact]
    public async Task AnUnknownProbeIsNotFound()
    {
        await Assert.ThrowsAsync<NetOcdProbeNotFoundException>(() => _client.GetTargetStatusAsync(new NetOcdConnectionOptions { ProbeUid = "NOPE" }));
    }

    [Fact]
    public async Task ADetachedTargetFailsAtSwdInitializationAndComesBackFresh()
    {
        await _client.FlashAsync(Flash());
        using (StandIn.Detach())
        {
            var failure = await Assert.ThrowsAsync<NetOcdConnectionException>(() => _client.FlashAsync(Flash()));
            Assert.Equal(NetOcdConnectionStage.SwdInitialization, failure.Stage);
        }
        // After the scope the board comes back fresh, so the image flashed at the start is gone.
        var fresh = await _client.FlashAsync(Flash());
        Assert.Equal(0, fresh.UnchangedPages);
    }

    [Fact]
    public async Task FirmwarePartlyOutsideFlashIsWarnedAboutAndTheRestFlashed()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hex");
        // Four bytes at 0x08000000 and four at 0x30000000, where the device has no flash.
        File.WriteAllText(path, ":020000040800F2\n:040000001122334452\n:020000043000CA\n:040000005566778842\n:00000001FF\n");
        try
        {
            var result = await _client.FlashAsync(Flash(path));
            // Only the 4 bytes at 0x3000_0000 are warned about. The 4 bytes in flash still take a
            // whole 1024-byte page, so 1024 bytes are verified.
            var warning = Assert.Single(result.Warnings);
            Assert.Equal(0x3000_0000u, warning.Address);
            Assert.Equal(4ul, warning.ByteCount);
            Assert.Equal(1, result.PlannedProgramPages);
            Assert.Equal(1024, result.Programming.VerifiedBytes);
        }
        finally
        {
            File.Delete(path);
        }
    }
}

internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
