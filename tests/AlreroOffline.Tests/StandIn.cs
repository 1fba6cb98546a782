using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlreroOffline.Tests;

/// <summary>Paths of the stand-in probe's sample data, and its board's detach switch, beside the tests.</summary>
internal static class StandIn
{
    public const string Target = "STANDIN-M4-64K";
    public static string PackPath => Path.Combine(AppContext.BaseDirectory, "StandIn.StandIn_DFP.1.0.0.pack");
    public static string FirmwarePath => Path.Combine(AppContext.BaseDirectory, "firmware.hex");
    public static string FlmPath => Path.Combine(AppContext.BaseDirectory, "StandIn_64K.FLM");
    private static string DetachedPath => Path.Combine(AppContext.BaseDirectory, "target-detached");

    /// <summary>Takes the board away until the returned scope ends; it comes back as a fresh board.</summary>
    public static IDisposable Detach()
    {
        File.WriteAllText(DetachedPath, "");
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose() => File.Delete(DetachedPath);
    }
}
