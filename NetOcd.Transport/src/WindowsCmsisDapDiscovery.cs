/*
 * Lists the CMSIS-DAP probes attached to a Windows machine by merging three sources: WinUSB
 * devices, HID devices turned into descriptors, and a SetupAPI scan of USB-enumerated devices
 * whose names mention CMSIS-DAP or DAPLink. For each scanned device, the code reads the name and
 * instance id, then walks up the device tree through the configuration manager to find a serial
 * number. A scanned device without one is not yielded. FindDevices adds scan results only for
 * serials not already listed, then collapses duplicates so each probe appears once, preferring a
 * v2 entry.
 */
using System.Runtime.InteropServices;
namespace NetOcd.Transport;

public static class WindowsCmsisDapDiscovery
{
    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindDevices()
    {
        var devices = WindowsWinUsbDiscovery.FindDevices().ToList();
        // CMSIS-DAP v1 is exposed by Windows as a HID collection.
        devices.AddRange(WindowsHidDiscovery.FindCmsisDapDevices().Select(device => new CmsisDapDeviceDescriptor(device.Manufacturer, device.Product, device.SerialNumber, device.VendorId, device.ProductId, "CMSIS-DAP v1 HID", device.DevicePath, -1, 0, 0, Math.Max(1, device.OutputReportLength - 1))));
        foreach (var device in FindPnpDevices())
        {
            // A scanned device is added only when no earlier entry has the same serial, ignoring
            // case. Earlier entries with blank serials never match, because scanned entries always
            // have a serial.
            if (!devices.Any(existing => string.Equals(existing.SerialNumber, device.SerialNumber, StringComparison.OrdinalIgnoreCase)))
            {
                devices.Add(device);
            }
        }
        // Entries are grouped by serial, or by vendor id, product id and device path when the
        // serial is blank. Ordering descending on a bool puts entries whose transport text
        // contains v2 first and keeps the original order among equals. So a v2 entry beats other
        // entries with the same serial, and otherwise the earliest added entry wins.
        return devices
            .GroupBy(device => string.IsNullOrWhiteSpace(device.SerialNumber) ? $"{device.VendorId:X4}:{device.ProductId:X4}:{device.DevicePath}" : device.SerialNumber, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(device => device.Transport.Contains("v2", StringComparison.OrdinalIgnoreCase)).First())
            .ToList();
    }

    private static IEnumerable<CmsisDapDeviceDescriptor> FindPnpDevices()
    {
        // Only attached devices, across all setup classes, with USB enumerator.
        var infoSet = WindowsHidNative.SetupDiGetClassDevsAll(0, "USB", 0, WindowsHidNative.DiGetClassFlagPresent | WindowsHidNative.DiGetClassFlagAllClasses);
        if (infoSet == InvalidHandle)
        {
            yield break;
        }

        try
        {
            for (uint memberIndex = 0; ; memberIndex++)
            {
                // Size must hold the structure's size before each SetupDiEnumDeviceInfo call, so
                // the structure is rebuilt for every index.
                var data = new WindowsHidNative.SpDevinfoData { Size = (uint)Marshal.SizeOf<WindowsHidNative.SpDevinfoData>() };
                if (!WindowsHidNative.SetupDiEnumDeviceInfo(infoSet, memberIndex, ref data))
                {
                    // ERROR_NO_MORE_ITEMS is the normal end of enumeration; other failures skip just
                    // that index.
                    if (Marshal.GetLastWin32Error() == WindowsHidNative.ErrorNoMoreItems) break;
                    continue;
                }

                // The friendly name is preferred and the device description is the fallback. If
                // both come back empty, the device simply fails the name test below.
                var product = GetProperty(infoSet, ref data, WindowsHidNative.SpdrpFriendlyName);
                if (string.IsNullOrWhiteSpace(product))
                {
                    product = GetProperty(infoSet, ref data, WindowsHidNative.SpdrpDeviceDescription);
                }

                if (product.Contains("CMSIS-DAP", StringComparison.OrdinalIgnoreCase) ||
                    product.Contains("DAPLink", StringComparison.OrdinalIgnoreCase))
                {
                    var instanceId = GetInstanceId(infoSet, ref data);
                    var serial = FindUsbSerial(data.DeviceInstance, instanceId);
                    if (!string.IsNullOrWhiteSpace(serial))
                    {
                        // Scanned entries have no device path or interface and a fixed packet size
                        // of 64. The transport text says v2 WinUSB only when the name contains v2.
                        yield return new CmsisDapDeviceDescriptor(
                            GetProperty(infoSet, ref data, WindowsHidNative.SpdrpManufacturer),
                            product,
                            serial,
                            ParseHexPart(instanceId, "vid_"),
                            ParseHexPart(instanceId, "pid_"),
                            product.Contains("v2", StringComparison.OrdinalIgnoreCase) ? "CMSIS-DAP v2 WinUSB" : "USB/PnP",
                            string.Empty,
                            -1,
                            0,
                            0,
                            64);
                    }
                }
            }
        }
        finally
        {
            WindowsHidNative.SetupDiDestroyDeviceInfoList(infoSet);
        }
    }

    /// <summary>
    /// Reads a registry property into a 1024-byte native buffer as a null-terminated UTF-16 string.
    /// Any failure, including a value that does not fit, gives an empty string.
    /// </summary>
    internal static string GetProperty(IntPtr infoSet, ref WindowsHidNative.SpDevinfoData data, uint property)
    {
        var buffer = Marshal.AllocHGlobal(1024);
        try
        {
            if (!WindowsHidNative.SetupDiGetDeviceRegistryProperty(infoSet, ref data, property, out _, buffer, 1024, out _))
                return string.Empty;
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal static string GetInstanceId(IntPtr infoSet, ref WindowsHidNative.SpDevinfoData data)
    {
        var buffer = Marshal.AllocHGlobal(1024);
        try
        {
            // The 512 passed here is a character count, which fills the 1024-byte buffer at two
            // bytes per character.
            if (!WindowsHidNative.SetupDiGetDeviceInstanceId(infoSet, ref data, buffer, 512, out _))
                return string.Empty;
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Takes the segment after the last backslash and cuts it at the first ampersand, so
    /// "USB\VID_1234&amp;PID_5678\ABC123" gives "ABC123". An id with no backslash, or one ending in
    /// a backslash, gives an empty string.
    /// </summary>
    private static string ParseSerial(string instanceId)
    {
        var lastBackslash = instanceId.LastIndexOf('\\');
        if (lastBackslash < 0 || lastBackslash == instanceId.Length - 1) return string.Empty;
        var serial = instanceId[(lastBackslash + 1)..];
        var ampersand = serial.IndexOf('&');
        return ampersand < 0 ? serial : serial[..ampersand];
    }

    /// <summary>
    /// Checks the starting id and up to seven parents, eight ids at most, for an id beginning
    /// USB\VID_ whose last segment is a usable serial. Segments made only of digits are passed
    /// over. The walk stops early when the configuration manager reports no parent or cannot return
    /// the parent's id.
    /// </summary>
    internal static string FindUsbSerial(uint deviceInstance, string initialInstanceId)
    {
        var current = deviceInstance;
        var currentId = initialInstanceId;

        // Walk up the device tree to find the physical USB device that carries the serial number.
        for (var depth = 0; depth < 8; depth++)
        {
            if (currentId.StartsWith("USB\\VID_", StringComparison.OrdinalIgnoreCase))
            {
                var serial = ParseSerial(currentId);
                if (!string.IsNullOrWhiteSpace(serial) && !serial.All(char.IsDigit) && !serial.Contains('&'))
                {
                    return serial;
                }
            }

            if (WindowsHidNative.CM_Get_Parent(out var parent, current, 0) != 0)
                break;

            var buffer = new char[512];
            if (WindowsHidNative.CM_Get_Device_ID(parent, buffer, (uint)buffer.Length, 0) != 0)
                break;

            current = parent;
            // The id is read up to the first null character, or the whole buffer if there is none.
            currentId = new string(buffer, 0, Array.IndexOf(buffer, '\0') is var idx && idx >= 0 ? idx : buffer.Length);
        }

        // No parent carries a real serial. The instance id's own segment is one Windows made up
        // and other probes may share it, so none is given: callers keep such a probe apart by
        // its device path, or leave it out.
        return string.Empty;
    }

    /// <summary>
    /// Reads the four hex digits right after the prefix, ignoring case, so
    /// "USB\VID_1234&amp;PID_5678" with "vid_" gives 0x1234. A missing prefix, fewer than four
    /// characters after it, or a non-hex digit gives 0.
    /// </summary>
    internal static ushort ParseHexPart(string value, string prefix)
    {
        var index = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (index < 0 || index + prefix.Length + 4 > value.Length) return 0;
        return ushort.TryParse(value.AsSpan(index + prefix.Length, 4), System.Globalization.NumberStyles.HexNumber, null, out var parsed) ? parsed : (ushort)0;
    }

    /// <summary>
    /// The Win32 invalid-handle value, compared with the result of SetupDiGetClassDevsAll to detect
    /// a failed call.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);
}
