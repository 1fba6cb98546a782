/*
 * Finds CMSIS-DAP probes and opens a transport for a chosen probe, picking the discovery source
 * and the transport class by operating system. On Windows, discovery merges libusb results with
 * HID-found v1 probes and keeps one entry per probe, while Linux and macOS each use a single
 * source. CreateTransport routes on the descriptor's Transport text, so descriptors should come
 * from this class's finders. Unsupported platforms throw PlatformNotSupportedException, except in
 * FindV2Devices, which returns an empty list.
 */
using NetOcd.Abstractions;

namespace NetOcd.Transport;

public static class CmsisDapDiscovery
{
    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindDevices()
    {
        if (OperatingSystem.IsWindows())
        {
            var devices = LibUsbDiscovery.FindDevices().ToList();

            // HID discovery retains CMSIS-DAP v1 probes while native libusb
            // discovery gives us CMSIS-DAP v2 / WinUSB endpoints.
            devices.AddRange(WindowsCmsisDapDiscovery.FindDevices()
                .Where(device => device.Transport.Contains("v1", StringComparison.OrdinalIgnoreCase)));

            // Probes are grouped by serial number, ignoring case, or by VID:PID:interface such as
            // "1234:ABCD:0" when the serial is blank. In each group, a descriptor whose Transport
            // mentions v2 sorts first, so it wins over a HID v1 entry for the same probe.
            return devices
                .GroupBy(device => string.IsNullOrWhiteSpace(device.SerialNumber)
                    ? $"{device.VendorId:X4}:{device.ProductId:X4}:{device.InterfaceNumber}"
                    : device.SerialNumber, StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(device => device.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase))
                    .First())
                .ToList();
        }

        if (OperatingSystem.IsLinux())
        {
            return LinuxCmsisDapDiscovery.FindDevices();
        }

        if (OperatingSystem.IsMacOS())
        {
            return LibUsbDiscovery.FindDevices();
        }

        throw new PlatformNotSupportedException("CMSIS-DAP discovery is not supported on this operating system.");
    }

    public static IProbeTransport CreateTransport(CmsisDapDeviceDescriptor device)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (OperatingSystem.IsMacOS())
        {
            return new LibUsbTransport(device);
        }

        if (OperatingSystem.IsLinux())
        {
            return device.Transport.Contains("libusb", StringComparison.OrdinalIgnoreCase)
                ? new LibUsbTransport(device)
                : new LinuxHidrawTransport(device);
        }

        if (OperatingSystem.IsWindows())
        {
            if (device.Transport.Contains("libusb", StringComparison.OrdinalIgnoreCase))
            {
                return new LibUsbTransport(device);
            }

            // Any descriptor not from libusb must be a v1 HID descriptor with a device path,
            // because that path is the only key used below to find the live HID interface.
            if (!device.Transport.Contains("v1", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(device.DevicePath))
            {
                throw new NotSupportedException("Only CMSIS-DAP v1 HID transport is currently available on Windows.");
            }

            // Re-enumerates HID devices instead of reusing the descriptor, so a probe unplugged
            // since discovery fails here with IOException.
            var hidDevice = WindowsHidDiscovery.FindCmsisDapDevices()
                               .FirstOrDefault(candidate => string.Equals(candidate.DevicePath, device.DevicePath, StringComparison.OrdinalIgnoreCase))
                           ?? throw new IOException($"CMSIS-DAP HID interface '{device.DevicePath}' is no longer connected.");

            return new WindowsHidTransport(hidDevice);
        }

        throw new PlatformNotSupportedException("Creating a CMSIS-DAP transport is not supported on this platform.");
    }

    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindV1Devices()
    {
        if (OperatingSystem.IsLinux())
        {
            return LinuxCmsisDapDiscovery.FindV1Devices();
        }

        // On Windows the merged list has already preferred v2, so a probe found both ways does not
        // appear in this v1 list.
        return FindDevices()
            .Where(device => device.Transport.Contains("v1", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindV2Devices()
    {
        // Reads libusb directly and skips the merge, so HID-only probes never appear here.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            return LibUsbDiscovery.FindDevices()
                .Where(device => device.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (OperatingSystem.IsLinux())
        {
            return LinuxCmsisDapDiscovery.FindV2Devices();
        }

        return [];
    }
}
