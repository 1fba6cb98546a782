using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;

var builder = WebApplication.CreateBuilder(args);
var dataDirectory = builder.Configuration["DataDirectory"]
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlreroOfflineHost");
// The library is built here rather than by the container, so its constructor, including the
// one-time legacy pack migration, runs at startup before the first request.
builder.Services.AddSingleton(new DeviceLibrary(
    Path.Combine(dataDirectory, "device-library"),
    Path.Combine(AppContext.BaseDirectory, "packs")));
builder.Services.AddSingleton<PackCatalog>();
builder.Services.AddSingleton<INetOcdService, NetOcdService>();
builder.Services.AddSingleton<FlashJobManager>();
var app = builder.Build();

// A service's own refusal (bad pack, unknown or ambiguous target, busy probe) answers 400 with its message.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or KeyNotFoundException or ArgumentException)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { error = exception.Message });
    }
});

app.MapGet("/api/version", () => HostVersion.Current);
app.MapGet("/api/probes", (INetOcdService netOcd) => netOcd.ListProbes());
app.MapGet("/api/packs", (PackCatalog packs) => packs.GetPacks());
app.MapPost("/api/packs", async (HttpRequest request, DeviceLibrary library) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Results.BadRequest(new { error = "请上传 .pack 文件（字段 file）。" });
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    return Results.Ok(library.ImportExternal(buffer.ToArray(), file.FileName));
});
// An ID that is not 20 hex digits throws InvalidDataException and answers 400. A well-formed ID
// with no files answers 404.
app.MapDelete("/api/packs/{id}", (string id, DeviceLibrary library) =>
    library.RemoveExternal(id) ? Results.NoContent() : Results.NotFound());
app.MapPost("/api/flash", (FlashRequest request, FlashJobManager jobs) =>
    request.Validate() is { } error ? Results.BadRequest(new { error }) : Results.Ok(jobs.Start(request).Snapshot()));
app.MapGet("/api/flash/active", (FlashJobManager jobs) =>
    jobs.GetActive() is { } job ? Results.Ok(job.Snapshot()) : Results.NoContent());
app.MapGet("/api/flash/{id}", (string id, long? after, FlashJobManager jobs) =>
    jobs.TryGet(id, out var job) ? Results.Ok(new { job = job.Snapshot(), events = job.EventsAfter(after ?? 0) }) : Results.NotFound());
// TryGet runs first so that an unknown ID answers 404 instead of cancelled=false.
app.MapPost("/api/flash/{id}/cancel", (string id, FlashJobManager jobs) =>
    jobs.TryGet(id, out _) ? Results.Ok(new { cancelled = jobs.Cancel(id) }) : Results.NotFound());

app.Run();
