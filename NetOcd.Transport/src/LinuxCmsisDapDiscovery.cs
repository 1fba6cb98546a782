/*
 * Finds CMSIS-DAP probes on Linux by walking sysfs, and returns one descriptor per physical probe.
 * FindInterfaces collects candidates from three sources in a fixed order: hidraw nodes whose USB
 * strings mention CMSIS-DAP or DAPLink, USB interfaces whose interface string also contains "v2",
 * and whatever LibUsbDiscovery reports. The three public finders then group candidates by vendor,
 * product and serial number, falling back to the device path when the serial is blank, and keep
 * one entry per group. The private helpers read sysfs text files and treat missing or unparsable
 * values as empty or zero.
 */
using System.Globalization;

namespace NetOcd.Transport;

/// <summary>Enumerates Linux CMSIS-DAP v1 hidraw and v2 USB interfaces.</summary>
public static class LinuxCmsisDapDiscovery
{
    private const string HidrawClass = "/sys/class/hidraw";
    private const string UsbDevices = "/sys/bus/usb/devices";

    /// <summary>Finds v1 and recognized v2 interfaces, preferring v2 for libusb open.</summary>
    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindDevices()
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Linux discovery requires Linux.");
        // Example: a probe with serial "ABC" seen both as hidraw and as a v2 interface gets the
        // key "1234:ABCD:ABC" for both, so the two entries collapse into one group. Within a group
        // a v2 transport wins, and among ties an entry with an empty DevicePath sorts before one
        // with a path.
        return FindInterfaces()
            .GroupBy(device => string.IsNullOrWhiteSpace(device.SerialNumber)
                ? $"{device.VendorId:X4}:{device.ProductId:X4}:{device.DevicePath}"
                : $"{device.VendorId:X4}:{device.ProductId:X4}:{device.SerialNumber}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(device => device.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase))
                .ThenBy(device => !string.IsNullOrEmpty(device.DevicePath) ? 1 : 0)
                .First())
            .ToList();
    }

    /// <summary>Finds hidraw-backed CMSIS-DAP v1 interfaces.</summary>
    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindV1Devices()
    {
        return FindInterfaces()
            .Where(device => device.Transport.Contains("v1", StringComparison.OrdinalIgnoreCase))
            .GroupBy(device => string.IsNullOrWhiteSpace(device.SerialNumber)
                ? $"{device.VendorId:X4}:{device.ProductId:X4}:{device.DevicePath}"
                : $"{device.VendorId:X4}:{device.ProductId:X4}:{device.SerialNumber}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(device => device.Transport.Contains("HID", StringComparison.OrdinalIgnoreCase))
                .First())
            .ToList();
    }

    /// <summary>Finds recognized CMSIS-DAP v2 interfaces by USB descriptor metadata.</summary>
    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindV2Devices()
    {
        return FindInterfaces()
            .Where(device => device.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase))
            .GroupBy(device => string.IsNullOrWhiteSpace(device.SerialNumber)
                ? $"{device.VendorId:X4}:{device.ProductId:X4}:{device.DevicePath}"
                : $"{device.VendorId:X4}:{device.ProductId:X4}:{device.SerialNumber}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    private static List<CmsisDapDeviceDescriptor> FindInterfaces()
    {
        var devices = new List<CmsisDapDeviceDescriptor>();
        FindHidrawDevices(devices);
        FindBulkDevices(devices);
        devices.AddRange(LibUsbDiscovery.FindDevices());
        return devices;
    }

    private static void FindHidrawDevices(List<CmsisDapDeviceDescriptor> devices)
    {
        // With no hidraw class directory, no v1 entries are added and the other sources still run.
        if (!Directory.Exists(HidrawClass)) return;
        // Sorting by name keeps the discovery order, and so the First() choices made later, the
        // same on every run.
        foreach (var hidrawPath in Directory.EnumerateDirectories(HidrawClass).Order())
        {
            // The "device" entry under hidrawN is a symlink, so it is resolved to its real sysfs
            // path before walking up to the USB interface and device directories.
            var resolved = ResolvePath(Path.Combine(hidrawPath, "device"));
            var usbDirectory = FindParentWithFile(resolved, "idVendor");
            if (usbDirectory is null) continue;
            var manufacturer = Read(usbDirectory, "manufacturer");
            var product = Read(usbDirectory, "product");
            var interfaceDirectory = FindParentWithFile(resolved, "interface");
            var interfaceText = interfaceDirectory is null ? string.Empty : Read(interfaceDirectory, "interface");
            // The interface string is optional and may be empty, so the match runs over
            // manufacturer, product and interface text together.
            if (!IsCmsisDap($"{manufacturer} {product} {interfaceText}")) continue;
            // In the positions where the bulk path passes the interface number and endpoint
            // addresses, this passes -1 and zeros, together with a fixed 64-byte packet size.
            devices.Add(new CmsisDapDeviceDescriptor(
                manufacturer, product, Read(usbDirectory, "serial"),
                ReadHex16(usbDirectory, "idVendor"), ReadHex16(usbDirectory, "idProduct"),
                "CMSIS-DAP v1 HID", $"/dev/{Path.GetFileName(hidrawPath)}", -1, 0, 0, 64, false));
        }
    }

    private static void FindBulkDevices(List<CmsisDapDeviceDescriptor> devices)
    {
        if (!Directory.Exists(UsbDevices)) return;
        foreach (var interfacePath in Directory.EnumerateDirectories(UsbDevices).Order())
        {
            // Only USB interface directories have bInterfaceNumber, so whole-device and hub
            // entries are skipped.
            if (!File.Exists(Path.Combine(interfacePath, "bInterfaceNumber"))) continue;
            var interfaceText = Read(interfacePath, "interface");
            if (!IsCmsisDap(interfaceText) ||
                !interfaceText.Contains("v2", StringComparison.OrdinalIgnoreCase)) continue;
            var usbDirectory = FindParentWithFile(interfacePath, "idVendor");
            if (usbDirectory is null) continue;
            var endpoints = Directory.EnumerateDirectories(interfacePath, "ep_*")
                .Select(path => new
                {
                    Address = ReadHex8(path, "bEndpointAddress"),
                    Size = ReadHexInt(path, "wMaxPacketSize", 64),
                })
                .ToList();
            // Bit 7 of bEndpointAddress marks an IN endpoint, and the lowest-numbered one is
            // chosen.
            var inEndpoint = endpoints.Where(endpoint => (endpoint.Address & 0x80) != 0)
                .OrderBy(endpoint => endpoint.Address).FirstOrDefault();
            // Example: endpoints 0x01, 0x81 and 0x82 give OUT 0x01 and IN 0x81. Address 0 is
            // excluded even though its bit 7 is clear.
            var outEndpoint = endpoints.Where(endpoint => endpoint.Address is not 0 and < 0x80)
                .OrderBy(endpoint => endpoint.Address).FirstOrDefault();
            // An interface without both directions cannot carry request/response packets, so it is
            // skipped.
            if (inEndpoint is null || outEndpoint is null) continue;
            // The device path here is the sysfs directory name of the USB device, and the packet
            // size is the larger of the two endpoint sizes.
            devices.Add(new CmsisDapDeviceDescriptor(
                Read(usbDirectory, "manufacturer"), Read(usbDirectory, "product"), Read(usbDirectory, "serial"),
                ReadHex16(usbDirectory, "idVendor"), ReadHex16(usbDirectory, "idProduct"),
                "CMSIS-DAP v2 libusb", Path.GetFileName(usbDirectory), ReadHex8(interfacePath, "bInterfaceNumber"),
                inEndpoint.Address, outEndpoint.Address, Math.Max(inEndpoint.Size, outEndpoint.Size),
                UsesInterruptTransfers: false));
        }
    }

    private static bool IsCmsisDap(string text) =>
        text.Contains("CMSIS-DAP", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("DAPLink", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ResolveLinkTarget(true) follows the whole link chain. A path that is not a link yields null,
    /// so the path's own full name is used.
    /// </summary>
    private static string ResolvePath(string path) => new DirectoryInfo(path).ResolveLinkTarget(true)?.FullName
        ?? new DirectoryInfo(path).FullName;

    private static string? FindParentWithFile(string start, string file)
    {
        DirectoryInfo? directory = new(start);
        // The walk stops once it leaves /sys/, so a search that finds nothing returns null instead
        // of probing the root filesystem.
        while (directory is not null && directory.FullName.StartsWith("/sys/", StringComparison.Ordinal))
        {
            if (File.Exists(Path.Combine(directory.FullName, file))) return directory.FullName;
            directory = directory.Parent;
        }
        return null;
    }

    private static string Read(string directory, string file)
    {
        // Missing or unreadable attributes become an empty string. Other exception types still
        // propagate.
        try { return File.ReadAllText(Path.Combine(directory, file)).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return string.Empty; }
    }

    /// <summary>
    /// An empty or non-hex value becomes 0. No "0x" prefix is accepted, which matches sysfs output
    /// such as "0d28".
    /// </summary>
    private static ushort ReadHex16(string directory, string file) =>
        ushort.TryParse(Read(directory, file), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? value : (ushort)0;

    private static byte ReadHex8(string directory, string file) =>
        byte.TryParse(Read(directory, file), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? value : (byte)0;

    // Sysfs writes wMaxPacketSize in hex, as it does the other descriptor fields ("0040" is 64).
    private static int ReadHexInt(string directory, string file, int fallback) =>
        int.TryParse(Read(directory, file), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? value : fallback;
}
