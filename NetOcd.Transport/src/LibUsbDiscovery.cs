/*
 * Lists USB devices through libusb and builds a description of each CMSIS-DAP probe interface
 * found. FindDevices creates a libusb context and walks the device list, passing each device to
 * InspectDevice. InspectDevice opens the device, reads its manufacturer, product and serial
 * strings, and goes through each configuration. InspectConfig checks each interface alternate
 * setting and, for those that look like DAP interfaces, adds an entry to the shared result list.
 * Native resources are released in finally blocks in reverse order: config descriptor, device
 * handle, device list, then context.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NetOcd.Transport;

internal static partial class LibUsbDiscovery
{
    /// <summary>
    /// Failures return what has been collected so far instead of throwing: a failed Init or device
    /// list gives an empty list, and a DllNotFoundException from the native calls is swallowed.
    /// </summary>
    public static IReadOnlyList<CmsisDapDeviceDescriptor> FindDevices()
    {
        var result = new List<CmsisDapDeviceDescriptor>();
        LibUsbNativeResolver.EnsureInitialized();
        // Starts at zero so the finally block can tell whether Init produced a context to release.
        nint context = 0;

        try
        {
            if (Native.Init(out context) < 0)
            {
                return result;
            }

            // A non-negative count is the number of device pointers in the returned array; a
            // negative value is a libusb error code.
            var count = Native.GetDeviceList(context, out var listPointer);
            if (count < 0)
            {
                return result;
            }

            try
            {
                for (nint i = 0; i < count; i++)
                {
                    // listPointer is a native array of device pointers, so entry i is read at byte
                    // offset i times the pointer size; checked makes an overflowing offset throw
                    // instead of wrapping.
                    InspectDevice(Marshal.ReadIntPtr(listPointer, checked((int)i * IntPtr.Size)), result);
                }
            }
            finally
            {
                // Passing 1 unreferences the devices as the list is freed; this runs only after
                // every device pointer has been used by InspectDevice.
                Native.FreeDeviceList(listPointer, 1);
            }
        }
        catch (DllNotFoundException)
        {
        }
        finally
        {
            // A missing library or a failed Init leaves no context, and Exit is only for one Init
            // created.
            if (context != 0)
            {
                Native.Exit(context);
            }
        }

        return result;
    }

    private static void InspectDevice(nint device, List<CmsisDapDeviceDescriptor> result)
    {
        if (Native.GetDeviceDescriptor(device, out var descriptor) < 0)
        {
            return;
        }

        // A device that cannot be opened, for example because access is denied, is skipped, since
        // reading its strings needs an open handle.
        if (Native.Open(device, out var handle) < 0)
        {
            return;
        }

        try
        {
            var manufacturer = GetString(handle, descriptor.ManufacturerIndex);
            var product = GetString(handle, descriptor.ProductIndex);
            var serial = GetString(handle, descriptor.SerialNumberIndex);

            for (byte configIndex = 0; configIndex < descriptor.ConfigurationCount; configIndex++)
            {
                if (Native.GetConfigDescriptor(device, configIndex, out var configPointer) < 0)
                {
                    continue;
                }

                try
                {
                    // The location joins the bus and address in decimal with the IDs in hex: bus
                    // 1, address 5, vendor 0x1234, product 0xABCD gives "1:5:1234:ABCD".
                    InspectConfig(
                        handle,
                        configPointer,
                        descriptor,
                        manufacturer,
                        product,
                        serial,
                        $"{Native.GetBusNumber(device)}:{Native.GetDeviceAddress(device)}:{descriptor.VendorId:X4}:{descriptor.ProductId:X4}",
                        result);
                }
                finally
                {
                    // Freed only after InspectConfig returns, because the interface and endpoint
                    // pointers it follows point into this allocation.
                    Native.FreeConfigDescriptor(configPointer);
                }
            }
        }
        finally
        {
            Native.Close(handle);
        }
    }

    private static void InspectConfig(
        nint handle,
        nint configPointer,
        DeviceDescriptor device,
        string manufacturer,
        string product,
        string serial,
        string location,
        List<CmsisDapDeviceDescriptor> result)
    {
        // Interfaces points to a native array of InterfaceCount elements, which are reached by
        // offsetting from this pointer.
        var config = Marshal.PtrToStructure<ConfigDescriptor>(configPointer);
        for (var interfaceIndex = 0; interfaceIndex < config.InterfaceCount; interfaceIndex++)
        {
            // Offsets use the marshalled struct size, so each struct's field order and layout must
            // match libusb's native struct exactly.
            var iface = Marshal.PtrToStructure<UsbInterface>(config.Interfaces + (interfaceIndex * Marshal.SizeOf<UsbInterface>()));

            for (var alt = 0; alt < iface.AlternateSettingCount; alt++)
            {
                var setting = Marshal.PtrToStructure<InterfaceDescriptor>(iface.AlternateSettings + (alt * Marshal.SizeOf<InterfaceDescriptor>()));
                var alternateName = GetString(handle, setting.InterfaceStringIndex);

                var looksLikeDap = alternateName.Contains("CMSIS-DAP", StringComparison.OrdinalIgnoreCase)
                    || alternateName.Contains("DAPLink", StringComparison.OrdinalIgnoreCase);
                var productLooksLikeDap = product.Contains("CMSIS-DAP", StringComparison.OrdinalIgnoreCase)
                    || product.Contains("DAPLink", StringComparison.OrdinalIgnoreCase);

                // Class 3 is HID, and it is accepted when either the interface name or the product
                // name mentions DAP. Vendor-specific class 0xFF needs the interface name itself to
                // mention DAP and to contain "v2".
                var hidDap = setting.InterfaceClass == 3 && (looksLikeDap || productLooksLikeDap);
                var v2 = setting.InterfaceClass == 0xFF && looksLikeDap
                         && alternateName.Contains("v2", StringComparison.OrdinalIgnoreCase);

                if (!hidDap && !v2)
                {
                    continue;
                }

                var inEndpoints = new List<EndpointDescriptor>();
                var outEndpoints = new List<EndpointDescriptor>();

                for (var endpointIndex = 0; endpointIndex < setting.EndpointCount; endpointIndex++)
                {
                    var endpoint = Marshal.PtrToStructure<EndpointDescriptor>(
                        setting.Endpoints + (endpointIndex * Marshal.SizeOf<EndpointDescriptor>()));

                    // Bit 7 of the address gives the direction: 0x81 is IN endpoint 1 and 0x02 is
                    // OUT endpoint 2. Address 0 is excluded from the OUT list.
                    if ((endpoint.Address & 0x80) != 0)
                    {
                        inEndpoints.Add(endpoint);
                    }
                    else if (endpoint.Address != 0)
                    {
                        outEndpoints.Add(endpoint);
                    }
                }

                // A usable interface needs both directions, so a setting with only IN or only OUT
                // endpoints is dropped.
                if (inEndpoints.Count == 0 || outEndpoints.Count == 0)
                {
                    continue;
                }

                // When a direction has several endpoints, the lowest address wins: IN endpoints
                // 0x83 and 0x81 yield 0x81.
                var input = inEndpoints.MinBy(endpoint => endpoint.Address);
                var output = outEndpoints.MinBy(endpoint => endpoint.Address);
                // The low two attribute bits hold the transfer type, and 3 means interrupt. An
                // interrupt IN endpoint is labelled v1, and any other type is labelled v2.
                var hasInterrupt = (input.Attributes & 0x03) == 0x03;
                var version = hasInterrupt ? "v1" : "v2";

                // The packet size recorded is the larger of the two chosen endpoints' maximum
                // packet sizes, for example 64 and 512 give 512.
                result.Add(new CmsisDapDeviceDescriptor(
                    manufacturer,
                    product,
                    serial,
                    device.VendorId,
                    device.ProductId,
                    $"CMSIS-DAP {version} libusb",
                    string.Empty,
                    setting.InterfaceNumber,
                    input.Address,
                    output.Address,
                    Math.Max(input.MaxPacketSize, output.MaxPacketSize),
                    hasInterrupt,
                    location));
            }
        }
    }

    /// <summary>
    /// Index 0 means the device has no string descriptor for this field, so no request is sent.
    /// </summary>
    private static string GetString(nint handle, byte index)
    {
        if (index == 0)
        {
            return string.Empty;
        }

        var data = new byte[256];
        // The return value is the number of bytes written or a negative error code, and errors
        // fall back to an empty string.
        var length = Native.GetStringDescriptorAscii(handle, index, data, data.Length);
        return length > 0 ? Encoding.UTF8.GetString(data, 0, length) : string.Empty;
    }

    private static partial class Native
    {
        private const string Library = "libusb-1.0";

        [LibraryImport(Library, EntryPoint = "libusb_init")]
        internal static partial int Init(out nint context);

        [LibraryImport(Library, EntryPoint = "libusb_get_device_list")]
        internal static partial nint GetDeviceList(nint context, out nint list);

        [LibraryImport(Library, EntryPoint = "libusb_get_bus_number")]
        internal static partial byte GetBusNumber(nint device);

        [LibraryImport(Library, EntryPoint = "libusb_get_device_address")]
        internal static partial byte GetDeviceAddress(nint device);

        [LibraryImport(Library, EntryPoint = "libusb_exit")]
        internal static partial void Exit(nint context);

        [LibraryImport(Library, EntryPoint = "libusb_free_device_list")]
        internal static partial void FreeDeviceList(nint list, int unrefDevices);

        [LibraryImport(Library, EntryPoint = "libusb_get_device_descriptor")]
        internal static partial int GetDeviceDescriptor(nint device, out DeviceDescriptor descriptor);

        [LibraryImport(Library, EntryPoint = "libusb_open")]
        internal static partial int Open(nint device, out nint handle);

        [LibraryImport(Library, EntryPoint = "libusb_close")]
        internal static partial void Close(nint handle);

        [LibraryImport(Library, EntryPoint = "libusb_get_string_descriptor_ascii")]
        internal static partial int GetStringDescriptorAscii(nint handle, byte index, byte[] data, int length);

        [LibraryImport(Library, EntryPoint = "libusb_get_config_descriptor")]
        internal static partial int GetConfigDescriptor(nint device, byte index, out nint config);

        [LibraryImport(Library, EntryPoint = "libusb_free_config_descriptor")]
        internal static partial void FreeConfigDescriptor(nint config);
    }

    /// <summary>
    /// Pack = 1 gives the packed 18-byte USB device descriptor layout that libusb fills in through
    /// the out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct DeviceDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public ushort UsbVersion;
        public byte DeviceClass;
        public byte DeviceSubClass;
        public byte DeviceProtocol;
        public byte MaxPacketSize0;
        public ushort VendorId;
        public ushort ProductId;
        public ushort DeviceVersion;
        public byte ManufacturerIndex;
        public byte ProductIndex;
        public byte SerialNumberIndex;
        public byte ConfigurationCount;
    }

    /// <summary>
    /// This uses default sequential layout, unlike DeviceDescriptor, so the pointer fields get the
    /// same alignment padding as libusb's config descriptor struct.
    /// </summary>
    private struct ConfigDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public ushort TotalLength;
        public byte InterfaceCount;
        public byte ConfigurationValue;
        public byte ConfigurationIndex;
        public byte Attributes;
        public byte MaxPower;
        public nint Interfaces;
        public nint Extra;
        public int ExtraLength;
    }

    /// <summary>
    /// This mirrors libusb's interface entry, which holds a pointer to an array of
    /// alternate-setting descriptors and a count.
    /// </summary>
    private struct UsbInterface
    {
        public nint AlternateSettings;
        public int AlternateSettingCount;
    }

    private struct InterfaceDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public byte InterfaceNumber;
        public byte AlternateSetting;
        public byte EndpointCount;
        public byte InterfaceClass;
        public byte InterfaceSubClass;
        public byte InterfaceProtocol;
        public byte InterfaceStringIndex;
        public nint Endpoints;
        public nint Extra;
        public int ExtraLength;
    }

    /// <summary>
    /// Address and Attributes are the only fields used to classify endpoints, and MaxPacketSize is
    /// used for the packet size.
    /// </summary>
    private struct EndpointDescriptor
    {
        public byte Length;
        public byte DescriptorType;
        public byte Address;
        public byte Attributes;
        public ushort MaxPacketSize;
        public byte Interval;
        public byte Refresh;
        public byte SyncAddress;
        public nint Extra;
        public int ExtraLength;
    }
}
