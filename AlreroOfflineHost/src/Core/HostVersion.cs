/*
 * Builds the host's version identity once, when Current is first used, from the AssemblyMetadata
 * attributes on its own assembly.
 */
using System.Reflection;

namespace Alrero.Offline.Host.Core;

/// <summary>Host identity read from the assembly's version metadata.</summary>
public sealed record HostVersion(
    string Version,
    string? Tag,
    long? CommitCount,
    string Commit,
    bool? Dirty)
{
    /// <summary>The host build identity.</summary>
    public static HostVersion Current { get; } = Read();

    private static HostVersion Read()
    {
        // ToDictionary throws if two attributes share a key.
        var metadata = typeof(HostVersion).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(item => item.Key, item => item.Value);
        string? Metadata(string key) => metadata.GetValueOrDefault(key);
        // A missing version or commit becomes "unknown" and an empty tag becomes null. A count or
        // dirty flag that is missing or fails to parse also becomes null.
        return new HostVersion(
            Metadata("HostVersion") ?? "unknown",
            string.IsNullOrEmpty(Metadata("HostVersionTag")) ? null : Metadata("HostVersionTag"),
            long.TryParse(Metadata("HostVersionCommitCount"), out var count) ? count : null,
            Metadata("HostVersionCommit") ?? "unknown",
            bool.TryParse(Metadata("HostVersionDirty"), out var dirty) ? dirty : null);
    }
}
