/*
 * Lists the connected USB device nodes, including each interface of a composite device, and keeps
 * those whose driver service is WinUSB and whose name marks them as CMSIS-DAP v2. The name comes
 * from the bus-reported interface string, with the device description as a fallback. Vendor and
 * product ids, serial and interface number are then parsed from the instance id.
 */
using System.Runtime.InteropServices;

namespace NetOcd.Transport;

/// <summary>Finds CMSIS-DAP v2 interfaces that Windows has bound to the WinUSB driver.</summary>
public static class WindowsWinUsbDiscovery
{
    /// <summary>
    /// INVALID_HANDLE_VALUE, which SetupDiGetClassDevs returns on failure.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindDevices()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows WinUSB discovery requires Windows.");
        }

        List<CmsisDapDeviceDescriptor> devices = [];
        // DIGCF_PRESENT | DIGCF_ALLCLASSES under the USB enumerator: each composite-device interface
        // is a device node of its own, so the v2 interface appears here with its own service.
        var infoSet = WindowsHidNative.SetupDiGetClassDevsAll(0, "USB", 0, WindowsHidNative.DiGetClassFlagPresent | WindowsHidNative.DiGetClassFlagAllClasses);
        // A failed enumeration yields an empty list instead of an exception.
        if (infoSet == InvalidHandle)
        {
            return devices;
        }

        try
        {
            for (uint memberIndex = 0; ; memberIndex++)
            {
                // A fresh struct with Size set is needed for each call, or SetupAPI rejects it.
                var data = new WindowsHidNative.SpDevinfoData { Size = (uint)Marshal.SizeOf<WindowsHidNative.SpDevinfoData>() };
                if (!WindowsHidNative.SetupDiEnumDeviceInfo(infoSet, memberIndex, ref data))
                {
                    // Only ERROR_NO_MORE_ITEMS ends the loop; any other failure skips this index
                    // and moves on.
                    if (Marshal.GetLastWin32Error() == WindowsHidNative.ErrorNoMoreItems) break;
                    continue;
                }

                // Only nodes that the WinUSB service drives can be opened by the WinUSB transport,
                // so nodes with other drivers are dropped.
                if (!string.Equals(WindowsCmsisDapDiscovery.GetProperty(infoSet, ref data, WindowsHidNative.SpdrpService), "WinUSB", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The interface string is what names a v2 interface; Windows keeps it as the
                // bus-reported description, and the device description is the fallback.
                var name = GetBusReportedDescription(infoSet, ref data);
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = WindowsCmsisDapDiscovery.GetProperty(infoSet, ref data, WindowsHidNative.SpdrpDeviceDescription);
                }

                // The name must match both tests. "CMSIS-DAP v2" passes, while "CMSIS-DAP" without
                // "v2", or "v2" alone, is skipped.
                if (!(name.Contains("CMSIS-DAP", StringComparison.OrdinalIgnoreCase) || name.Contains("DAPLink", StringComparison.OrdinalIgnoreCase)) ||
                    !name.Contains("v2", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var instanceId = WindowsCmsisDapDiscovery.GetInstanceId(infoSet, ref data);
                devices.Add(new CmsisDapDeviceDescriptor(
                    WindowsCmsisDapDiscovery.GetProperty(infoSet, ref data, WindowsHidNative.SpdrpManufacturer),
                    name,
                    WindowsCmsisDapDiscovery.FindUsbSerial(data.DeviceInstance, instanceId),
                    WindowsCmsisDapDiscovery.ParseHexPart(instanceId, "vid_"),
                    WindowsCmsisDapDiscovery.ParseHexPart(instanceId, "pid_"),
                    "CMSIS-DAP v2 WinUSB",
                    instanceId,
                    ParseInterfaceNumber(instanceId)));
            }
        }
        finally
        {
            // Runs even if a property read throws, so the device-info list is always released.
            WindowsHidNative.SetupDiDestroyDeviceInfoList(infoSet);
        }

        return devices;
    }

    private static string GetBusReportedDescription(IntPtr infoSet, ref WindowsHidNative.SpDevinfoData data)
    {
        // 1024 bytes hold 512 UTF-16 chars. A larger property makes the call fail, and an empty
        // string is returned, which sends the caller to the fallback.
        var buffer = Marshal.AllocHGlobal(1024);
        try
        {
            return WindowsHidNative.SetupDiGetDeviceProperty(infoSet, ref data, in WindowsHidNative.BusReportedDeviceDescription, out _, buffer, 1024, out _, 0)
                ? Marshal.PtrToStringUni(buffer) ?? string.Empty
                : string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// "USB\VID_0D28&amp;PID_0204&amp;MI_03\..." gives interface 3; an id without MI_ gives -1.
    /// </summary>
    private static int ParseInterfaceNumber(string instanceId)
    {
        // Parses the two characters after "MI_" as hex, so "MI_0A" gives 10. The index + 5 bound
        // ensures both characters exist, so a truncated id gives -1 instead of throwing.
        var index = instanceId.IndexOf("mi_", StringComparison.OrdinalIgnoreCase);
        return index >= 0 && index + 5 <= instanceId.Length &&
               int.TryParse(instanceId.AsSpan(index + 3, 2), System.Globalization.NumberStyles.HexNumber, null, out var number)
            ? number
            : -1;
    }
}
