/*
 * Positional records carrying Ota progress and results, imported device library sources and their
 * devices; they hold data only, with value equality and no logic or validation.
 */
namespace Alrero.Offline.Host.Services;

/// <summary>
/// Percent is a plain int; nothing here clamps it to a range.
/// </summary>
public sealed record AlreroOtaProgress(string Stage, int Percent);

public sealed record AlreroOtaResult(
    uint Address,
    int WrittenBytes,
    int SegmentCount,
    double ElapsedMs,
    double EraseMs,
    double WriteMs,
    double VerifyMs,
    int EraseRequests,
    int WriteRequests,
    string VerifyMode,
    bool Rebooted,
    string Target,
    string FinalMode);

/// <summary>
/// SourceId on DeviceLibraryDevice refers to Id here, but nothing in these records checks that
/// link.
/// </summary>
public sealed record DeviceLibrarySource(
    string Id,
    string PackageId,
    string Vendor,
    string Name,
    string Version,
    string DisplayName,
    string Kind,
    string OriginalFileName,
    string ContentSha256,
    long OriginalSize,
    long StoredSize,
    int DeviceCount,
    DateTimeOffset ImportedAt);

public sealed record DeviceLibraryDevice(
    string Name,
    string SourceId,
    string SourceName);
