/*
 * Keeps a library of CMSIS pack programming data on disk, split into a builtin and an external
 * directory, where each source is a JSON manifest beside a `.hplib` zip that holds only the pack's
 * PDSC and its `.flm` entries. Import reads vendor, name and version from the PDSC, derives the
 * source ID from vendor and name, and builds the thin archive. It then writes both files through
 * temp files. Every listing or read reloads manifests from disk and picks one active source per
 * package, preferring external imports. Directory reads and writes share one lock, and the
 * constructor migrates legacy packs once.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Alrero.Offline.Host.Core;

namespace Alrero.Offline.Host.Services;

/// <summary>
/// Action is "unchanged", "added" or "updated"; SavedBytes is the pack size minus the thin archive
/// size, taken from the existing manifest when nothing was written.
/// </summary>
public sealed record DeviceLibraryImportResult(
    DeviceLibrarySource Source,
    string Action,
    long SavedBytes);

public sealed class DeviceLibrary
{
    /// <summary>
    /// These limits are checked against the sizes declared in zip entry headers before anything is
    /// copied, which bounds the memory a single pack can take.
    /// </summary>
    private const int MaxEntries = 20_000;
    private const long MaxPdscSize = 8L * 1024 * 1024;
    private const long MaxFlmSize = 32L * 1024 * 1024;
    private const long MaxExtractedSize = 256L * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write and
    /// read manifests, so changing them changes how existing manifests load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _root;
    private readonly string _builtinDirectory;
    private readonly string _externalDirectory;
    /// <summary>
    /// Guards every directory read and write, so an import's temp-and-move sequence is never seen
    /// half done by a listing in this process.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Creates both directories before migration, because migration imports into the builtin
    /// directory and LoadSources enumerates both.
    /// </summary>
    public DeviceLibrary(string root, string? legacyPackDirectory = null)
    {
        _root = root;
        _builtinDirectory = Path.Combine(root, "builtin");
        _externalDirectory = Path.Combine(root, "external");
        Directory.CreateDirectory(_builtinDirectory);
        Directory.CreateDirectory(_externalDirectory);
        MigrateLegacyPacksOnce(legacyPackDirectory);
    }

    /// <summary>
    /// With includeShadowed every loaded manifest is returned, including several per package;
    /// otherwise only the source SelectActiveSources picks for each package.
    /// </summary>
    public IReadOnlyList<DeviceLibrarySource> ListSources(bool includeShadowed = false)
    {
        lock (_gate)
        {
            var all = LoadSources(_builtinDirectory).Concat(LoadSources(_externalDirectory)).ToArray();
            return includeShadowed
                ? all.OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray()
                : SelectActiveSources(all);
        }
    }

    /// <summary>
    /// Reads each active archive in full and asks CmsisPackAlgorithmBuilder for its devices, so a
    /// device name defined by two packages appears twice, once per source.
    /// </summary>
    public IReadOnlyList<DeviceLibraryDevice> ListDevices()
    {
        lock (_gate)
        {
            var result = new List<DeviceLibraryDevice>();
            foreach (var source in SelectActiveSources(LoadSources(_builtinDirectory).Concat(LoadSources(_externalDirectory))))
            {
                foreach (var device in CmsisPackAlgorithmBuilder.ListDevices(File.ReadAllBytes(ArchivePath(source))))
                    result.Add(new DeviceLibraryDevice(device.Name, source.Id, source.DisplayName));
            }
            return result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.SourceName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <summary>
    /// Only active sources are served; an ID that exists but loses to another source of the same
    /// package throws FileNotFoundException, like an unknown ID.
    /// </summary>
    public byte[] ReadSource(string sourceId)
    {
        if (!IsValidId(sourceId)) throw new InvalidDataException("Invalid device-library source ID.");
        lock (_gate)
        {
            var source = SelectActiveSources(LoadSources(_builtinDirectory).Concat(LoadSources(_externalDirectory)))
                .FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"Device-library source '{sourceId}' was not found or is shadowed.");
            return File.ReadAllBytes(ArchivePath(source));
        }
    }

    /// <summary>
    /// Uses the same active-source lookup as ReadSource but returns the archive path instead of its
    /// bytes.
    /// </summary>
    public string ResolveSourcePath(string sourceId)
    {
        if (!IsValidId(sourceId)) throw new InvalidDataException("Invalid device-library source ID.");
        lock (_gate)
        {
            var source = SelectActiveSources(LoadSources(_builtinDirectory).Concat(LoadSources(_externalDirectory)))
                .FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"Device-library source '{sourceId}' was not found or is shadowed.");
            return ArchivePath(source);
        }
    }

    public DeviceLibraryImportResult ImportBuiltin(byte[] packBytes, string originalFileName) =>
        Import(packBytes, originalFileName, "builtin");

    public DeviceLibraryImportResult ImportExternal(byte[] packBytes, string originalFileName) =>
        Import(packBytes, originalFileName, "external");

    /// <summary>
    /// The ID goes straight into file names, so it is first limited to 20 hex characters. Only the
    /// external directory is touched; once removed, a builtin source of the same package becomes
    /// active again on the next listing.
    /// </summary>
    public bool RemoveExternal(string sourceId)
    {
        if (!IsValidId(sourceId)) throw new InvalidDataException("Invalid device-library source ID.");
        lock (_gate)
        {
            var manifest = Path.Combine(_externalDirectory, sourceId + ".json");
            var archive = Path.Combine(_externalDirectory, sourceId + ".hplib");
            if (!File.Exists(manifest) && !File.Exists(archive)) return false;
            if (File.Exists(manifest)) File.Delete(manifest);
            if (File.Exists(archive)) File.Delete(archive);
            return true;
        }
    }

    /// <summary>
    /// Hashing and PDSC parsing run outside the lock; only the comparison with existing manifests
    /// and the file writes hold it.
    /// </summary>
    private DeviceLibraryImportResult Import(byte[] packBytes, string originalFileName, string kind)
    {
        if (packBytes.Length == 0) throw new InvalidDataException("Pack file is empty.");
        if (!string.Equals(Path.GetExtension(originalFileName), ".pack", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Only .pack files are supported.");
        string contentHash = Convert.ToHexString(SHA256.HashData(packBytes)).ToLowerInvariant();
        var identity = ReadPackageIdentity(packBytes);
        string packageId = identity.Vendor + "." + identity.Name;
        // The ID depends only on the lowercased "vendor.name". For example, every version of one
        // pack gets the same 20-hex-character ID, so a newer version overwrites the older one in
        // the same directory. A builtin and an external copy share the ID but live in separate
        // directories.
        string sourceId = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(packageId.ToLowerInvariant()))).Substring(0, 20).ToLowerInvariant();
        string directory = kind == "builtin" ? _builtinDirectory : _externalDirectory;
        lock (_gate)
        {
            // Only the target directory is searched, so importing into external never replaces or
            // inspects the builtin copy.
            var existing = LoadSources(directory).FirstOrDefault(x => x.Id == sourceId);
            // Identical pack bytes return early without rewriting, so ImportedAt and the stored
            // files stay as they were.
            if (existing?.ContentSha256 == contentHash)
                return new DeviceLibraryImportResult(existing, "unchanged", existing.OriginalSize - existing.StoredSize);
            // Listing devices from the thin archive checks that the PDSC still resolves after
            // thinning.
            byte[] thinArchive = CreateThinArchive(packBytes, identity.PdscPath);
            var devices = CmsisPackAlgorithmBuilder.ListDevices(thinArchive);
            if (devices.Count == 0) throw new InvalidDataException("Pack does not define any devices.");
            var source = new DeviceLibrarySource(
                sourceId,
                packageId,
                identity.Vendor,
                identity.Name,
                identity.Version,
                string.IsNullOrWhiteSpace(identity.Version) ? packageId : $"{packageId} {identity.Version}",
                kind,
                Path.GetFileName(originalFileName),
                contentHash,
                packBytes.Length,
                thinArchive.Length,
                devices.Count,
                DateTimeOffset.UtcNow);
            string archivePath = Path.Combine(directory, sourceId + ".hplib");
            string manifestPath = Path.Combine(directory, sourceId + ".json");
            // GUID suffixes keep temp names distinct. The archive is moved in before the manifest,
            // so a new manifest never appears without its archive. The finally block removes any
            // temp file left behind by a failed write or move.
            string archiveTemp = archivePath + ".tmp-" + Guid.NewGuid().ToString("N");
            string manifestTemp = manifestPath + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(archiveTemp, thinArchive);
                File.WriteAllText(manifestTemp, JsonSerializer.Serialize(source, JsonOptions));
                File.Move(archiveTemp, archivePath, true);
                File.Move(manifestTemp, manifestPath, true);
            }
            finally
            {
                if (File.Exists(archiveTemp)) File.Delete(archiveTemp);
                if (File.Exists(manifestTemp)) File.Delete(manifestTemp);
            }
            return new DeviceLibraryImportResult(source, existing is null ? "added" : "updated", packBytes.Length - thinArchive.Length);
        }
    }

    /// <summary>
    /// Skips when no legacy directory is given or a marker file exists. Packs are imported as
    /// builtin in name order, and a failure is logged rather than thrown. Any failure leaves the
    /// marker unwritten, so the next construction retries every pack; those already imported come
    /// back "unchanged".
    /// </summary>
    private void MigrateLegacyPacksOnce(string? legacyPackDirectory)
    {
        if (string.IsNullOrWhiteSpace(legacyPackDirectory) || !Directory.Exists(legacyPackDirectory)) return;
        string marker = Path.Combine(_root, ".legacy-pack-migrated");
        if (File.Exists(marker)) return;
        bool complete = true;
        foreach (var path in Directory.EnumerateFiles(legacyPackDirectory, "*.pack").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            try { Import(File.ReadAllBytes(path), Path.GetFileName(path), "builtin"); }
            catch (Exception ex) { complete = false; Console.Error.WriteLine($"Legacy Pack migration failed for '{path}': {ex.Message}"); }
        }
        if (complete) File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Keeps the entry whose normalized path matches the PDSC and every `.flm` entry, and rejects
    /// packs with no `.flm`. Entry names are stored normalized.
    /// </summary>
    private static byte[] CreateThinArchive(byte[] packBytes, string pdscName)
    {
        using var input = new MemoryStream(packBytes, false);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("Pack contains too many entries.");
        var entries = archive.Entries
            .Where(entry => string.Equals(NormalizePath(entry.FullName), NormalizePath(pdscName), StringComparison.OrdinalIgnoreCase)
                || entry.FullName.EndsWith(".flm", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (!entries.Any(x => x.FullName.EndsWith(".flm", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Pack does not contain any FLM programming algorithms.");
        long total = 0;
        using var output = new MemoryStream();
        // leaveOpen keeps the output stream usable after the zip writer is disposed. Disposal
        // writes the central directory, so ToArray must come after this block.
        using (var archiveOut = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            foreach (var entry in entries)
            {
                // The PDSC entry was chosen by its `.pdsc` ending, so it gets the 8 MiB limit;
                // every `.flm` entry gets 32 MiB.
                long limit = entry.FullName.EndsWith(".pdsc", StringComparison.OrdinalIgnoreCase) ? MaxPdscSize : MaxFlmSize;
                if (entry.Length < 0 || entry.Length > limit) throw new InvalidDataException($"Pack entry '{entry.FullName}' is too large.");
                // checked makes an overflowing sum throw instead of wrapping below
                // MaxExtractedSize.
                total = checked(total + entry.Length);
                if (total > MaxExtractedSize) throw new InvalidDataException("Pack programming files are too large.");
                var copy = archiveOut.CreateEntry(NormalizePath(entry.FullName), CompressionLevel.SmallestSize);
                using var source = entry.Open();
                using var destination = copy.Open();
                source.CopyTo(destination);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// The first entry ending in `.pdsc`, in archive order, is used. Vendor and name are direct
    /// children of the root matched by local name, so XML namespaces are ignored. Version comes
    /// from the first release under releases, or is empty if there is none. The PDSC path is
    /// returned unnormalized.
    /// </summary>
    private static (string Vendor, string Name, string Version, string PdscPath) ReadPackageIdentity(byte[] packBytes)
    {
        using var input = new MemoryStream(packBytes, false);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        if (archive.Entries.Count > MaxEntries) throw new InvalidDataException("Pack contains too many entries.");
        var pdsc = archive.Entries.FirstOrDefault(x => x.FullName.EndsWith(".pdsc", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Pack does not contain a .pdsc file.");
        if (pdsc.Length < 0 || pdsc.Length > MaxPdscSize) throw new InvalidDataException("Pack PDSC file is too large.");
        using var stream = pdsc.Open();
        var document = XDocument.Load(stream, LoadOptions.None);
        var root = document.Root ?? throw new InvalidDataException("Pack PDSC has no root element.");
        string Child(string name) => root.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? "";
        string vendor = Child("vendor");
        string name = Child("name");
        string version = root.Elements().FirstOrDefault(x => x.Name.LocalName == "releases")
            ?.Elements().FirstOrDefault(x => x.Name.LocalName == "release")?.Attribute("version")?.Value.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("Pack PDSC must define vendor and name.");
        return (vendor, name, version, pdsc.FullName);
    }

    /// <summary>
    /// Lazily yields manifests. Unreadable JSON is logged and skipped, and a manifest whose archive
    /// is missing is skipped silently; callers enumerate it inside the lock.
    /// </summary>
    private IEnumerable<DeviceLibrarySource> LoadSources(string directory)
    {
        foreach (var manifest in Directory.EnumerateFiles(directory, "*.json"))
        {
            DeviceLibrarySource? source = null;
            try
            {
                source = JsonSerializer.Deserialize<DeviceLibrarySource>(File.ReadAllText(manifest), JsonOptions);
                if (source is null || !File.Exists(ArchivePath(source))) source = null;
            }
            catch (Exception ex) { Console.Error.WriteLine($"Ignoring invalid device-library manifest '{manifest}': {ex.Message}"); }
            if (source is not null) yield return source;
        }
    }

    /// <summary>
    /// Any Kind other than exactly "external" maps to the builtin directory.
    /// </summary>
    private string ArchivePath(DeviceLibrarySource source) =>
        Path.Combine(source.Kind == "external" ? _externalDirectory : _builtinDirectory, source.Id + ".hplib");

    /// <summary>
    /// Groups by package ID ignoring case. The most recently imported external source wins; only
    /// without one does the newest builtin win. For example, a builtin imported after an external
    /// copy still loses.
    /// </summary>
    private static IReadOnlyList<DeviceLibrarySource> SelectActiveSources(IEnumerable<DeviceLibrarySource> sources) =>
        sources.GroupBy(x => x.PackageId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var external = group.Where(x => string.Equals(x.Kind, "external", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.ImportedAt).FirstOrDefault();
                return external ?? group.OrderByDescending(x => x.ImportedAt).First();
            })
            .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Matches the ID format Import derives: exactly 20 ASCII hex characters.
    /// </summary>
    private static bool IsValidId(string value) => value.Length == 20 && value.All(char.IsAsciiHexDigit);
    /// <summary>
    /// Converts backslashes to slashes and drops leading slashes, so the PDSC match and stored
    /// entry names compare equal across zip tools.
    /// </summary>
    private static string NormalizePath(string value) => value.Replace('\\', '/').TrimStart('/');
}
