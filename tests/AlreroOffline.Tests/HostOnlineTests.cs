/*
 * Drives the host's online side from end to end: DeviceLibrary and PackCatalog for importing,
 * listing, removing and resolving packs, FlashJobManager for single, chip-erase and automatic
 * jobs, and finally the built host process over HTTP. Each test instance works under its own
 * temporary root, which Dispose deletes. Jobs run in the background, so tests poll with
 * WaitForAsync and inspect the job's event list. The flash tests use probe STANDIN0001 and
 * StandIn.Target, and the automatic test removes the board with StandIn.Detach.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;
using Microsoft.Extensions.Logging.Abstractions;
using NetOcd.Api;
using Xunit;

namespace AlreroOffline.Tests;

public sealed class HostOnlineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and library
    /// state never leaks between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "alrero-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    private static byte[] PackBytes => File.ReadAllBytes(StandIn.PackPath);

    /// <summary>
    /// The pack is imported as an external source before the manager sees the library through a
    /// PackCatalog.
    /// </summary>
    private FlashJobManager Manager(out DeviceLibrary library)
    {
        library = new DeviceLibrary(Path.Combine(_root, "device-library"));
        library.ImportExternal(PackBytes, "standin.pack");
        return new FlashJobManager(new NetOcdService(), new PackCatalog(library), NullLogger<FlashJobManager>.Instance);
    }

    /// <summary>
    /// The default request passes Validate. Tests change single fields with `with` or the two
    /// parameters.
    /// </summary>
    private static FlashRequest Request(bool automatic = false, string eraseMode = "auto") => new()
    {
        ProbeUid = "STANDIN0001", Target = StandIn.Target, FirmwarePath = StandIn.FirmwarePath,
        FirmwareName = "firmware.hex", Automatic = automatic, EraseMode = eraseMode,
    };

    /// <summary>
    /// Jobs finish asynchronously, so this checks every 50 ms and throws TimeoutException after the
    /// given number of seconds (30 by default).
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition, int seconds = 30)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("The job did not get there in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Regex.Unescape turns escape sequences in the event JSON back into characters, so Chinese log
    /// text and quoted keys compare ordinally.
    /// </summary>
    private static bool Has(FlashJob job, string kind, string text) =>
        job.EventsAfter(0).Any(item => item.Kind == kind && Regex.Unescape(item.Json).Contains(text, StringComparison.Ordinal));

    [Fact]
    public void LibraryImportsListsAndRemovesPacksAndMigratesTheLegacyFolderOnce()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_root, "legacy")).FullName;
        File.Copy(StandIn.PackPath, Path.Combine(legacy, "standin.pack"));
        var root = Path.Combine(_root, "library");
        // On first construction, the pack in the legacy folder becomes the single builtin source.
        var library = new DeviceLibrary(root, legacy);
        var builtin = Assert.Single(library.ListSources());
        Assert.Equal("builtin", builtin.Kind);

        var added = library.ImportExternal(PackBytes, "standin.pack");
        Assert.Equal("added", added.Action);
        // Importing the same bytes again reports unchanged. The external source hides the builtin
        // one unless includeShadowed is set.
        Assert.Equal("unchanged", library.ImportExternal(PackBytes, "standin.pack").Action);
        Assert.Equal("external", Assert.Single(library.ListSources()).Kind);
        Assert.Equal(2, library.ListSources(includeShadowed: true).Count);
        var pack = Assert.Single(new PackCatalog(library).GetPacks());
        Assert.Equal([StandIn.Target], pack.Targets);
        Assert.Equal("StandIn.StandIn_DFP 1.0.0", pack.DisplayName);
        // A name without the .pack extension is refused.
        Assert.Throws<InvalidDataException>(() => library.ImportExternal(PackBytes, "standin.zip"));

        // A second removal finds nothing and returns false, and the builtin source becomes visible
        // again.
        Assert.True(library.RemoveExternal(added.Source.Id));
        Assert.False(library.RemoveExternal(added.Source.Id));
        Assert.Equal("builtin", Assert.Single(library.ListSources()).Kind);

        // The migration marker keeps a second start from importing the legacy folder again.
        File.Delete(Path.Combine(root, "builtin", builtin.Id + ".json"));
        Assert.Empty(new DeviceLibrary(root, legacy).ListSources());
    }

    [Fact]
    public void TargetsResolveToTheirPackUnlessMissingOrInTwoPacks()
    {
        var library = new DeviceLibrary(Path.Combine(_root, "library"));
        library.ImportExternal(PackBytes, "standin.pack");
        var catalog = new PackCatalog(library);
        // Resolution ignores case and returns an existing pack file path and a vendor, name and
        // version label.
        var (path, name) = catalog.ResolveTarget(StandIn.Target.ToLowerInvariant());
        Assert.True(File.Exists(path));
        Assert.Equal("StandIn.StandIn_DFP 1.0.0", name);
        Assert.Throws<KeyNotFoundException>(() => catalog.ResolveTarget("NOPE"));

        // A second pack of another name that declares the same chip makes the target ambiguous.
        using var copy = new MemoryStream();
        copy.Write(PackBytes);
        // The zip is updated in place in memory. leaveOpen keeps the stream usable for ToArray
        // after disposal has written the changes.
        using (var archive = new ZipArchive(copy, ZipArchiveMode.Update, true))
        {
            var entry = archive.GetEntry("StandIn.StandIn_DFP.pdsc")!;
            string text;
            using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("StandIn.Other_DFP.pdsc").Open());
            writer.Write(text.Replace("<name>StandIn_DFP</name>", "<name>Other_DFP</name>"));
        }
        library.ImportExternal(copy.ToArray(), "other.pack");
        // The error names the second pack that declares the chip.
        Assert.Contains("Other_DFP", Assert.Throws<InvalidOperationException>(() => catalog.ResolveTarget(StandIn.Target)).Message);
    }

    [Fact]
    public async Task ASingleJobFlashesToSuccessWithProgressAndLogEvents()
    {
        var manager = Manager(out _);
        // An erased board, so that every page is programmed.
        await new NetOcdClient().EraseAsync(new NetOcdEraseOptions { Target = StandIn.Target, PackPath = StandIn.PackPath });
        // Start returns at once, and the job's progress is then read only through its snapshot and
        // events.
        var job = manager.Start(Request());
        await WaitForAsync(() => job.Snapshot().FinishedAt is not null);
        Assert.Equal("success", job.Snapshot().State);
        Assert.Equal("single", job.Snapshot().Mode);
        Assert.True(Has(job, "progress", "\"stage\":\"program\""));
        Assert.True(Has(job, "log", "KiB/s"));
        Assert.Equal("done", job.EventsAfter(0)[^1].Kind);
        Assert.Single(job.EventsAfter(job.EventsAfter(0)[^1].Id));
    }

    [Fact]
    public async Task AChipEraseJobErasesTheChipBeforeFlashing()
    {
        var manager = Manager(out _);
        var job = manager.Start(Request(eraseMode: "chip"));
        await WaitForAsync(() => job.Snapshot().FinishedAt is not null);
        Assert.Equal("success", job.Snapshot().State);
        // Chip erase reports one erase step out of one. The log shows zero unchanged pages because
        // the whole chip was wiped first.
        Assert.True(Has(job, "progress", "\"stage\":\"erase\",\"completed\":0,\"total\":1"));
        Assert.True(Has(job, "log", "未变化页 0"));
    }

    [Fact]
    public async Task AnAutomaticJobFlashesBoardAfterBoardUntilCancelled()
    {
        var manager = Manager(out _);
        var job = manager.Start(Request(automatic: true));
        // After board 1, Detach removes it, and a second waiting status shows the job went back to
        // waiting. Disposing the handle lets board 2 be flashed.
        await WaitForAsync(() => Has(job, "log", "第 1 块"));
        using (StandIn.Detach())
        {
            // Back to waiting for the next board once this one is gone.
            await WaitForAsync(() => job.EventsAfter(0).Count(item => item.Kind == "status" && item.Json.Contains("waiting")) >= 2);
        }
        await WaitForAsync(() => Has(job, "log", "第 2 块"));
        Assert.True(manager.Cancel(job.Id));
        await WaitForAsync(() => job.Snapshot().FinishedAt is not null);
        Assert.Equal("cancelled", job.Snapshot().State);
        Assert.Equal("auto", job.Snapshot().Mode);
    }

    [Fact]
    public async Task JobsAreOnePerProbeCancellableAndValidated()
    {
        var manager = Manager(out _);
        Assert.Null(manager.GetActive());
        var job = manager.Start(Request(automatic: true));
        Assert.Same(job, manager.GetActive());
        // A second job on the same probe is refused even with the UID in lowercase, and an unknown
        // target fails inside Start.
        Assert.Throws<InvalidOperationException>(() => manager.Start(Request() with { ProbeUid = "standin0001" }));
        Assert.Throws<KeyNotFoundException>(() => manager.Start(Request() with { Target = "NOPE" }));
        Assert.True(manager.Cancel(job.Id));
        await WaitForAsync(() => job.Snapshot().FinishedAt is not null);
        Assert.Equal("cancelled", job.Snapshot().State);
        // Cancel returns false for a finished job and for an unknown id, and no job stays active.
        Assert.False(manager.Cancel(job.Id));
        Assert.False(manager.Cancel("unknown"));
        Assert.Null(manager.GetActive());

        Assert.Null(Request().Validate());
        // Each field check has its own message: blank probe, erase mode page, frequency 9999,
        // relative path, non-.hex file and missing file.
        Assert.Equal("请选择调试器。", (Request() with { ProbeUid = " " }).Validate());
        Assert.Equal("擦除方式无效。", Request(eraseMode: "page").Validate());
        Assert.Equal("SWD 频率无效。", (Request() with { Frequency = 9_999 }).Validate());
        Assert.Equal("固件路径必须是绝对路径。", (Request() with { FirmwarePath = "firmware.hex" }).Validate());
        Assert.Equal("目前仅支持 .hex 固件文件。", (Request() with { FirmwarePath = StandIn.PackPath }).Validate());
        Assert.StartsWith("固件文件不存在：", (Request() with { FirmwarePath = StandIn.FirmwarePath + ".missing.hex" }).Validate());
    }

    [Fact]
    public async Task TheProgramServesVersionPacksAndAFlashJob()
    {
        // Binding port 0 yields a free port, which is released so that the host process can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Runs the built host with its data directory under _root, so the uploaded pack lands in
        // this test's folder.
        using var host = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "AlreroOfflineHost.dll"),
            "--urls", $"http://127.0.0.1:{port}", "--DataDirectory", _root])
        { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is drained so the child never waits on a full pipe.
        host.OutputDataReceived += (_, _) => { };
        host.BeginOutputReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            JsonElement version = default;
            // GetFromJsonAsync(...).Result wraps connection failures in AggregateException, and
            // this is counted as the server not being up yet.
            await WaitForAsync(() =>
            {
                try { version = http.GetFromJsonAsync<JsonElement>("/api/version").Result; return true; }
                catch (AggregateException) { return false; }
            });
            // A full git commit hash is 40 hex characters.
            Assert.Equal(40, version.GetProperty("commit").GetString()!.Length);

            using var upload = new MultipartFormDataContent { { new ByteArrayContent(PackBytes), "file", "standin.pack" } };
            var imported = await (await http.PostAsync("/api/packs", upload)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("added", imported.GetProperty("action").GetString());
            var packs = await http.GetFromJsonAsync<JsonElement>("/api/packs");
            Assert.Equal(StandIn.Target, packs[0].GetProperty("targets")[0].GetString());
            Assert.Equal("STANDIN0001", (await http.GetFromJsonAsync<JsonElement>("/api/probes"))[0].GetProperty("uniqueId").GetString());

            // An empty target fails validation and gives 400 before any job starts.
            var refused = await http.PostAsJsonAsync("/api/flash", Request() with { Target = "" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            var started = await (await http.PostAsJsonAsync("/api/flash", Request())).Content.ReadFromJsonAsync<JsonElement>();
            var id = started.GetProperty("id").GetString();
            await WaitForAsync(() => http.GetFromJsonAsync<JsonElement>($"/api/flash/{id}?after=0").Result
                .GetProperty("job").GetProperty("state").GetString() == "success");
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/flash/unknown")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/packs/{imported.GetProperty("source").GetProperty("id").GetString()}")).StatusCode);
        }
        finally
        {
            // Kill(true) stops the whole process tree, even when an assertion above has failed.
            host.Kill(true);
            await host.WaitForExitAsync();
        }
    }
}
