/*
 * Declares the native calls behind Windows device discovery and the HID link. Discovery enumerates
 * device nodes or interfaces with the SetupDi functions, reads their text properties, and walks
 * parents through cfgmgr32; CreateFileW then opens a chosen device path. The HidD and HidP
 * functions read strings and report capabilities from that handle. Each SetupDi device-info list
 * must be released with SetupDiDestroyDeviceInfoList, and each preparsed-data pointer with
 * HidD_FreePreparsedData.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NetOcd.Transport;

/// <summary>
/// SetupAPI, HID, cfgmgr32 and kernel32 declarations used by the Windows discovery and HID
/// transport. The W entry points are bound explicitly, so every string is UTF-16.
/// </summary>
internal static class WindowsHidNative
{
    /// <summary>
    /// Filters for SetupDiGetClassDevs; the WinUSB scan ORs PRESENT and ALLCLASSES so it lists only
    /// connected devices of any class.
    /// </summary>
    public const uint DiGetClassFlagPresent = 0x00000002;
    public const uint DiGetClassFlagAllClasses = 0x00000004;
    public const uint DiFlagDeviceInterface = 0x00000010;
    public const uint SpdrpDeviceDescription = 0x00000000;
    public const uint SpdrpService = 0x00000004;
    public const uint SpdrpManufacturer = 0x0000000B;
    public const uint SpdrpFriendlyName = 0x0000000C;
    /// <summary>
    /// ERROR_NO_MORE_ITEMS from GetLastWin32Error is the normal end of a SetupDi enumeration loop;
    /// any other error only skips one index.
    /// </summary>
    public const int ErrorNoMoreItems = 259;
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    public const uint FileShareRead = 0x00000001;
    public const uint FileShareWrite = 0x00000002;
    public const uint OpenExisting = 3;
    /// <summary>
    /// Opens the handle for overlapped (asynchronous) I/O, so reads and writes on it need an
    /// OVERLAPPED or an async wrapper.
    /// </summary>
    public const uint FileFlagOverlapped = 0x40000000;

    /// <summary>
    /// SP_DEVINFO_DATA. Size must be set to Marshal.SizeOf of this struct before each call, and the
    /// IntPtr field makes that size depend on pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpDevinfoData
    {
        public uint Size;
        public Guid ClassGuid;
        /// <summary>
        /// DEVINST handle of the node, the value that the cfgmgr32 calls such as CM_Get_Parent
        /// accept.
        /// </summary>
        public uint DeviceInstance;
        public IntPtr Reserved;
    }

    /// <summary>
    /// SP_DEVICE_INTERFACE_DATA, with the same rule that Size is set before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SpDeviceInterfaceData
    {
        public uint Size;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public IntPtr Reserved;
    }

    /// <summary>HIDP_CAPS: the report lengths include the leading report ID byte.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HidpCaps
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        /// <summary>
        /// ByValArray keeps the 17 reserved words inline, so the counts after them line up with the
        /// native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;
        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    /// <summary>DEVPKEY_Device_BusReportedDeviceDesc: the interface string the device reports.</summary>
    public static readonly DevPropKey BusReportedDeviceDescription =
        new() { FormatId = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), PropertyId = 4 };

    /// <summary>
    /// Returns the HID interface class GUID used to enumerate HID device interfaces.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern void HidD_GetHidGuid(out Guid hidGuid);

    /// <summary>
    /// hid.dll returns a one-byte BOOLEAN, hence U1 here rather than the four-byte Bool used for
    /// SetupAPI. The length is in bytes and the string comes back as UTF-16.
    /// </summary>
    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_GetManufacturerString(SafeFileHandle device, IntPtr buffer, uint length);

    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_GetProductString(SafeFileHandle device, IntPtr buffer, uint length);

    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_GetSerialNumberString(SafeFileHandle device, IntPtr buffer, uint length);

    /// <summary>
    /// The pointer this returns must be passed to HidD_FreePreparsedData once HidP_GetCaps has read
    /// it.
    /// </summary>
    [DllImport("hid.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr preparsedData);

    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

    /// <summary>
    /// Returns an NTSTATUS code instead of a bool, so success is checked against the status value.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetCaps(IntPtr preparsedData, out HidpCaps capabilities);

    /// <summary>
    /// Returns INVALID_HANDLE_VALUE (-1) on failure instead of null.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevs(in Guid classGuid, string? enumerator, IntPtr parent, uint flags);

    /// <summary>The same entry point with no class GUID, for DIGCF_ALLCLASSES.</summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevsAll(IntPtr classGuid, string? enumerator, IntPtr parent, uint flags);

    /// <summary>
    /// Called with rising memberIndex until it fails with ERROR_NO_MORE_ITEMS.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, in Guid interfaceClassGuid, uint memberIndex, ref SpDeviceInterfaceData deviceInterfaceData);

    /// <summary>Called with no buffer, only to learn the required detail size.</summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiGetDeviceInterfaceDetailSize(IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData, IntPtr detail, uint detailSize, out uint requiredSize, IntPtr deviceInfoData);

    /// <summary>
    /// Second call with a buffer of the size learned before, whose first field must hold the native
    /// struct's size; the device path follows it as UTF-16.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInterfaceData, IntPtr detail, uint detailSize, out uint requiredSize, IntPtr deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SpDevinfoData deviceInfoData);

    /// <summary>
    /// Writes raw property bytes into the buffer; through the W entry point, string properties are
    /// UTF-16 and null-terminated.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData, uint property, out uint propertyRegDataType, IntPtr buffer, uint bufferSize, out uint requiredSize);

    /// <summary>
    /// Flags must be zero. Reads unified device properties such as the bus-reported description
    /// that the registry call cannot reach.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDevicePropertyW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiGetDeviceProperty(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData, in DevPropKey propertyKey, out uint propertyType, IntPtr buffer, uint bufferSize, out uint requiredSize, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData, IntPtr buffer, uint bufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// Returns a CONFIGRET code, where zero is CR_SUCCESS, and gives the parent node's DEVINST.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Get_Parent(out uint parent, uint deviceInstance, uint flags);

    /// <summary>
    /// bufferLength counts chars, not bytes; [Out] copies the filled UTF-16 array back to the
    /// caller.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    public static extern uint CM_Get_Device_ID(uint deviceInstance, [Out] char[] buffer, uint bufferLength, uint flags);

    /// <summary>
    /// A failed open returns a SafeFileHandle whose IsInvalid is true, with the reason in
    /// GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
}
