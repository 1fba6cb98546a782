/*
 * Lists the library's source packs together with the names of the devices each one supplies. It
 * also maps a chip target name to the file path and display name of a single pack.
 */
namespace Alrero.Offline.Host.Services.Online;

public sealed class PackCatalog
{
    private readonly DeviceLibrary _library;
    public PackCatalog(DeviceLibrary library) => _library = library;

    public IReadOnlyList<PackView> GetPacks()
    {
        var devices = _library.ListDevices();
        // Devices are fetched once and grouped by SourceId, so a source with no devices gets an
        // empty target array.
        return _library.ListSources(false).Select(source => new PackView(
            source.Id,
            source.OriginalFileName,
            source.DisplayName,
            devices.Where(device => device.SourceId == source.Id).Select(device => device.Name).ToArray())).ToArray();
    }

    public string ResolvePath(string id) => _library.ResolveSourcePath(id);

    public (string Path, string Pack) ResolveTarget(string target)
    {
        var matches = GetPacks().Where(pack => pack.Targets.Contains(target, StringComparer.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            throw new KeyNotFoundException($"所有已解析的 CMSIS-Pack 中都找不到目标芯片：{target}");
        }
        // Matches are deduplicated by display name, ignoring case. Two sources that share one name
        // count as one pack, and the first match's path is returned.
        if (matches.Select(pack => pack.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToList().Count > 1)
        {
            throw new InvalidOperationException($"目标芯片 {target} 同时存在于多个 Pack：{string.Join(", ", matches.Select(pack => pack.DisplayName))}");
        }
        return (ResolvePath(matches[0].Id), matches[0].DisplayName);
    }
}
