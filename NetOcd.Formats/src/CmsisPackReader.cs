/*
 * Reads device data from a CMSIS-Pack, which is a zip archive that must contain exactly one .pdsc
 * XML file. FindDevice finds the single device or variant element whose name matches, ignoring
 * case. It then walks the family, subFamily, device and variant elements above that match, from
 * outermost to innermost, and gathers their memory, algorithm and processor children. A child
 * declared lower in that chain replaces an outer one that has the same key. ReadAlgorithm
 * separately returns the raw bytes of one named entry from the same archive.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace NetOcd.Formats;

public static class CmsisPackReader
{
    public static PackDevice FindDevice(string packPath, string deviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);
        using ZipArchive archive = ZipFile.OpenRead(packPath);
        // The extension is matched ignoring case, and entries in subfolders count too, so a pack
        // with one .pdsc at its root and another in a subfolder is rejected.
        List<ZipArchiveEntry> pdscs = [.. archive.Entries.Where(
            entry => entry.FullName.EndsWith(".pdsc", StringComparison.OrdinalIgnoreCase))];
        if (pdscs.Count != 1)
            throw new FormatException($"Expected exactly one PDSC file in the pack, found {pdscs.Count}.");
        using Stream pdscStream = pdscs[0].Open();
        XDocument document = XDocument.Load(pdscStream, LoadOptions.SetLineInfo);
        // Device names and variant names are searched together, so a variant that shares its name
        // with a device gives two matches and is reported as ambiguous.
        List<XElement> matches = [.. document.Descendants()
            .Where(element => (IsElement(element, "device")
                && AttributeEquals(element, "Dname", deviceName))
                || (IsElement(element, "variant")
                    && AttributeEquals(element, "Dvariant", deviceName)))];
        switch (matches.Count)
        {
            case 0:
                throw new KeyNotFoundException($"Device '{deviceName}' was not found in the CMSIS-Pack.");
            case > 1:
                throw new FormatException($"Device name '{deviceName}' is ambiguous in the CMSIS-Pack ({matches.Count} matches).");
        }
        XElement match = matches[0];
        // For a variant, the owning device is its nearest device ancestor, and First throws if the
        // variant has no device above it.
        XElement targetDevice = IsElement(match, "device")
            ? match
            : match.Ancestors().First(element => IsElement(element, "device"));
        // AncestorsAndSelf runs from inner to outer, and Reverse turns it outer to inner. This is
        // why group.Last() below picks the innermost definition; for example, a device's IROM1
        // overrides its family's IROM1.
        List<XElement> hierarchy = [.. match
            .AncestorsAndSelf()
            .Reverse()
            .Where(IsDeviceHierarchyElement)];
        // The processor name and id are joined with a NUL separator, and a null Pname adds nothing
        // to the key. GroupBy keeps groups in the order each key first appears, while the value
        // comes from its last occurrence.
        List<PackMemory> memories = [.. hierarchy
            .SelectMany(element => Elements(element, "memory"))
            .Select(ParseMemory)
            .GroupBy(
                memory => memory.ProcessorName + "\0" + memory.Id,
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())];
        // Two algorithms with the same name but different start, size or style are both kept.
        List<PackAlgorithm> algorithms = [.. hierarchy
            .SelectMany(element => Elements(element, "algorithm"))
            .Select(ParseAlgorithm)
            .GroupBy(
                algorithm => $"{algorithm.ProcessorName}\0{algorithm.Start:X8}\0{algorithm.Size:X8}\0{algorithm.Style}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())];
        IReadOnlyList<PackProcessor> processors = ResolveProcessors(hierarchy);
        // Both branches give the first resolved processor's core, or null when no processor has a
        // Dcore.
        string? core = processors.Count == 1
            ? processors[0].Core
            : processors.FirstOrDefault()?.Core;
        // The family comes from the outermost match and the subFamily from the innermost one.
        XElement? family = hierarchy.FirstOrDefault(element => IsElement(element, "family"));
        XElement? subFamily = hierarchy.LastOrDefault(element => IsElement(element, "subFamily"));
        return new PackDevice(
            (string?)match.Attribute("Dvariant")
                ?? (string?)targetDevice.Attribute("Dname")
                ?? throw new FormatException("Pack device is missing its Dname or Dvariant."),
            (string?)family?.Attribute("Dfamily"),
            (string?)subFamily?.Attribute("DsubFamily"),
            core,
            memories,
            algorithms,
            processors);
    }

    /// <summary>
    /// No argument checks are made here. A missing archive or a missing entry throws from the zip
    /// calls or as KeyNotFoundException.
    /// </summary>
    public static byte[] ReadAlgorithm(string packPath, string algorithmName)
    {
        using ZipArchive archive = ZipFile.OpenRead(packPath);
        // Pack files may write paths with backslashes, while zip entry names use forward slashes.
        // SingleOrDefault throws if two entries differ only in case.
        string normalized = algorithmName.Replace('\\', '/');
        ZipArchiveEntry? entry = archive.Entries.SingleOrDefault(
            candidate => string.Equals(candidate.FullName, normalized, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            throw new KeyNotFoundException($"Flash algorithm '{algorithmName}' was not found in the CMSIS-Pack.");
        using Stream stream = entry.Open();
        using MemoryStream output = new();
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The id attribute wins over name, and the memory fails to parse when it has neither.
    /// </summary>
    private static PackMemory ParseMemory(XElement element) =>
        new(
            (string?)element.Attribute("id")
                ?? (string?)element.Attribute("name")
                ?? throw new FormatException("Pack memory is missing its id or name."),
            ParseUInt32(element, "start"),
            ParseUInt32(element, "size"),
            ParseBoolean(element.Attribute("default")),
            ParseBoolean(element.Attribute("startup")),
            (string?)element.Attribute("access"),
            (string?)element.Attribute("Pname"),
            (string?)element.Attribute("alias"));

    private static PackAlgorithm ParseAlgorithm(XElement element) =>
        new(
            (string?)element.Attribute("name")
                ?? throw new FormatException("Pack algorithm is missing its name."),
            ParseUInt32(element, "start"),
            ParseUInt32(element, "size"),
            ParseBoolean(element.Attribute("default")),
            ParseOptionalUInt32(element, "RAMstart"),
            ParseOptionalUInt32(element, "RAMsize"),
            (string?)element.Attribute("Pname"),
            (string?)element.Attribute("style") ?? "Keil");

    /// <summary>
    /// Processors are keyed by Pname, ignoring case, and an unnamed one becomes "core0". A
    /// processor declared lower in the chain replaces one with the same name, and processor
    /// elements without a Dcore are skipped.
    /// </summary>
    private static IReadOnlyList<PackProcessor> ResolveProcessors(IEnumerable<XElement> hierarchy)
    {
        Dictionary<string, PackProcessor> processors = new(StringComparer.OrdinalIgnoreCase);
        foreach (XElement element in hierarchy.SelectMany(parent => Elements(parent, "processor")))
        {
            string name = (string?)element.Attribute("Pname") ?? "core0";
            string? core = (string?)element.Attribute("Dcore");
            if (!string.IsNullOrWhiteSpace(core))
                processors[name] = new(name, core);
        }
        return [.. processors.Values];
    }

    private static uint? ParseOptionalUInt32(XElement element, string attributeName) =>
        element.Attribute(attributeName) is null ? null : ParseUInt32(element, attributeName);

    private static bool IsDeviceHierarchyElement(XElement element) =>
        IsElement(element, "family")
        || IsElement(element, "subFamily")
        || IsElement(element, "device")
        || IsElement(element, "variant");

    private static IEnumerable<XElement> Elements(XElement parent, string localName) =>
        parent.Elements().Where(element => IsElement(element, localName));

    private static bool IsElement(XElement element, string localName) =>
        string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal);

    private static bool AttributeEquals(XElement element, string name, string value) =>
        string.Equals((string?)element.Attribute(name), value, StringComparison.OrdinalIgnoreCase);

    private static uint ParseUInt32(XElement element, string attributeName)
    {
        string text = (string?)element.Attribute(attributeName)
            ?? throw new FormatException($"Pack element '{element.Name}' is missing '{attributeName}'.");
        // A "0x" or "0X" prefix selects hex for the rest, so "0x08000000" gives 134217728;
        // anything else is read as a decimal integer. A bare "0x", or any value above
        // uint.MaxValue, fails and throws FormatException.
        NumberStyles style = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? NumberStyles.HexNumber
            : NumberStyles.Integer;
        string value = style == NumberStyles.HexNumber ? text[2..] : text;
        if (!uint.TryParse(value, style, CultureInfo.InvariantCulture, out uint parsed))
            throw new FormatException($"Pack attribute '{attributeName}' has invalid value '{text}'.");
        return parsed;
    }

    private static bool ParseBoolean(XAttribute? attribute) =>
        attribute is not null && attribute.Value is "1" or "true" or "True";
}
