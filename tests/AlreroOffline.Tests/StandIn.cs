using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlreroOffline.Tests;

/// <summary>Paths of the stand-in probe's sample data, and the detach switches of its board and programmer, beside the tests.</summary>
internal static class StandIn
{
    public const string Target = "STANDIN-M4-64K";
    public static string PackPath => Path.Combine(AppContext.BaseDirectory, "StandIn.StandIn_DFP.1.0.0.pack");
    public static string FirmwarePath => Path.Combine(AppContext.BaseDirectory, "firmware.hex");
    public static string FlmPath => Path.Combine(AppContext.BaseDirectory, "StandIn_64K.FLM");

    /// <summary>Takes the board away until the returned scope ends; it comes back as a fresh board.</summary>
    public static IDisposable Detach() => Unplug("target-detached");

    /// <summary>Unplugs the stand-in Alrero programmer until the returned scope ends.</summary>
    public static IDisposable DetachProgrammer() => Unplug("programmer-detached");

    private static IDisposable Unplug(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        File.WriteAllText(path, "");
        return new Scope(path);
    }

    private sealed class Scope(string path) : IDisposable
    {
        public void Dispose() => File.Delete(path);
    }
}
