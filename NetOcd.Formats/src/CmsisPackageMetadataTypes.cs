/*
 * Immutable records hold a device's pack metadata (memory regions, flash algorithms and
 * processors), and each memory region is classed as flash or RAM from its id or access string.
 */
namespace NetOcd.Formats;

public sealed record PackMemory(string Id, uint Start, uint Size, bool IsDefault, bool IsStartup, string? Access = null, string? ProcessorName = null, string? Alias = null)
{
    /// <summary>
    /// Access "rx" counts as flash but "rwx" does not, because the access rule needs an x with no
    /// w.
    /// </summary>
    public bool IsFlash => Id.StartsWith("IROM", StringComparison.OrdinalIgnoreCase) || Id.Contains("FLASH", StringComparison.OrdinalIgnoreCase) || (Access?.Contains('x', StringComparison.OrdinalIgnoreCase) == true && Access.Contains('w', StringComparison.OrdinalIgnoreCase) == false);
    /// <summary>
    /// Any w in the access string makes a region RAM, so an IROM region with access "rw" is both
    /// flash and RAM.
    /// </summary>
    public bool IsRam => Id.StartsWith("IRAM", StringComparison.OrdinalIgnoreCase) || Access?.Contains('w', StringComparison.OrdinalIgnoreCase) == true;
}

public sealed record PackAlgorithm(string Name, uint Start, uint Size, bool IsDefault, uint? RamStart = null, uint? RamSize = null, string? ProcessorName = null, string Style = "Keil");

public sealed record PackProcessor(string Name, string? Core);

public sealed record PackDevice(
    string Name,
    string? Family,
    string? SubFamily,
    string? Core,
    IReadOnlyList<PackMemory> Memories,
    IReadOnlyList<PackAlgorithm> Algorithms,
    IReadOnlyList<PackProcessor>? Processors = null);
