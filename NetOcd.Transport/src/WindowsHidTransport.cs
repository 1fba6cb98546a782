/*
 * Finds CMSIS-DAP probes among the Windows HID interfaces that are present, and exchanges
 * CMSIS-DAP packets with one of them. Discovery lists HID interfaces through SetupAPI and turns
 * each one into a device path. It opens that path to read the manufacturer, product and serial
 * strings and the report lengths, and parses the vendor and product ids from the path text. The
 * resulting record is passed to the transport, which reopens the same path through the shared
 * OpenHandle. The transport must be opened before ExchangeAsync, and each exchange writes one
 * output report and reads one input report.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NetOcd.Transport;

public sealed record WindowsHidDevice(
    string DevicePath,
    string Manufacturer,
    string Product,
    string SerialNumber,
    ushort VendorId,
    ushort ProductId,
    int InputReportLength,
    int OutputReportLength);

public static class WindowsHidDiscovery
{
    /// <summary>
    /// SetupDiGetClassDevs signals failure with a handle value of -1, so its result is compared
    /// against this value instead of against zero.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    public static IReadOnlyList<WindowsHidDevice> FindCmsisDapDevices()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows HID discovery requires Windows.");
        }

        WindowsHidNative.HidD_GetHidGuid(out Guid hidGuid);
        IntPtr interfaces = WindowsHidNative.SetupDiGetClassDevs(
            in hidGuid,
            null,
            0,
            WindowsHidNative.DiGetClassFlagPresent | WindowsHidNative.DiFlagDeviceInterface);
        if (interfaces == InvalidHandle)
        {
            throw new InvalidOperationException("Unable to enumerate Windows HID devices.");
        }

        List<WindowsHidDevice> devices = [];
        try
        {
            // The loop has no upper bound and ends only when enumeration reports ErrorNoMoreItems.
            for (uint memberIndex = 0; ; memberIndex++)
            {
                // A new structure is built on each pass, with Size set to its marshaled size
                // before the call fills it in.
                WindowsHidNative.SpDeviceInterfaceData interfaceData = new()
                {
                    Size = (uint)Marshal.SizeOf<WindowsHidNative.SpDeviceInterfaceData>()
                };

                if (!WindowsHidNative.SetupDiEnumDeviceInterfaces(interfaces, 0, in hidGuid, memberIndex, ref interfaceData))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == WindowsHidNative.ErrorNoMoreItems)
                    {
                        break;
                    }

                    // Any other enumeration error skips only this index, so one bad interface does
                    // not end discovery.
                    continue;
                }

                string? path = GetDevicePath(interfaces, ref interfaceData);
                if (path is null)
                {
                    continue;
                }

                WindowsHidDevice? device = Inspect(path);
                if (device is not null && IsCmsisDap(device))
                {
                    devices.Add(device);
                }
            }
        }
        finally
        {
            // The device info list is freed even when Inspect or the path lookup throws partway
            // through the loop.
            WindowsHidNative.SetupDiDestroyDeviceInfoList(interfaces);
        }

        return devices;
    }

    private static string? GetDevicePath(IntPtr set, ref WindowsHidNative.SpDeviceInterfaceData interfaceData)
    {
        // This first call passes no buffer and is made only to learn requiredSize; its return
        // value is ignored because it reports failure when the buffer is too small.
        WindowsHidNative.SetupDiGetDeviceInterfaceDetailSize(set, ref interfaceData, 0, 0, out uint requiredSize, 0);
        if (requiredSize == 0)
        {
            return null;
        }

        // The buffer holds the detail structure: a 4-byte size field followed by the
        // null-terminated UTF-16 device path.
        IntPtr buffer = Marshal.AllocHGlobal((int)requiredSize);
        try
        {
            // The size field takes the fixed header size SetupAPI expects for this structure on
            // the running bitness: 8 in a 64-bit process and 6 in a 32-bit one.
            Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);
            if (!WindowsHidNative.SetupDiGetDeviceInterfaceDetail(
                    set,
                    ref interfaceData,
                    buffer,
                    requiredSize,
                    out _,
                    0))
            {
                return null;
            }

            // The path string starts right after the 4-byte size field.
            return Marshal.PtrToStringUni(buffer + 4);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Returns null when the path cannot be opened, and discovery then skips that interface.
    /// </summary>
    private static WindowsHidDevice? Inspect(string path)
    {
        using SafeFileHandle handle = OpenHandle(path);
        if (handle.IsInvalid)
        {
            return null;
        }

        string manufacturer = GetString(handle, WindowsHidNative.HidD_GetManufacturerString);
        string product = GetString(handle, WindowsHidNative.HidD_GetProductString);
        string serial = GetString(handle, WindowsHidNative.HidD_GetSerialNumberString);
        (int inputLength, int outputLength) = GetReportLengths(handle);
        (ushort vendorId, ushort productId) = ParseVidPid(path);

        return new WindowsHidDevice(path, manufacturer, product, serial, vendorId, productId, inputLength, outputLength);
    }

    /// <summary>
    /// Opens the path for read and write with shared access and in overlapped mode, so that both
    /// discovery and the transport can hold the device.
    /// </summary>
    internal static SafeFileHandle OpenHandle(string path)
    {
        return WindowsHidNative.CreateFile(
            path,
            WindowsHidNative.GenericRead | WindowsHidNative.GenericWrite,
            WindowsHidNative.FileShareRead | WindowsHidNative.FileShareWrite,
            IntPtr.Zero,
            WindowsHidNative.OpenExisting,
            WindowsHidNative.FileFlagOverlapped,
            IntPtr.Zero);
    }

    /// <summary>
    /// Zeroing the 512-byte buffer, which is room for 256 UTF-16 characters, keeps the string
    /// terminated even if the getter writes nothing; a failed getter yields an empty string rather
    /// than null.
    /// </summary>
    private static unsafe string GetString(SafeFileHandle handle, Func<SafeFileHandle, IntPtr, uint, bool> getter)
    {
        IntPtr buffer = Marshal.AllocHGlobal(512);
        try
        {
            new Span<byte>((void*)buffer, 512).Clear();
            return getter(handle, buffer, 512)
                ? Marshal.PtrToStringUni(buffer) ?? string.Empty
                : string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static (int InputLength, int OutputLength) GetReportLengths(SafeFileHandle handle)
    {
        if (!WindowsHidNative.HidD_GetPreparsedData(handle, out IntPtr preparsed))
        {
            // 65 bytes is the fallback for both directions: a 64-byte report plus the report id
            // byte. It is used when preparsed data or capabilities are unavailable.
            return (65, 65);
        }

        try
        {
            // HidP_GetCaps returns an NTSTATUS, and any non-negative value counts as success here.
            return WindowsHidNative.HidP_GetCaps(preparsed, out WindowsHidNative.HidpCaps caps) >= 0
                ? (caps.InputReportByteLength, caps.OutputReportByteLength)
                : (65, 65);
        }
        finally
        {
            WindowsHidNative.HidD_FreePreparsedData(preparsed);
        }
    }

    private static bool IsCmsisDap(WindowsHidDevice device)
    {
        string identity = device.Manufacturer + " " + device.Product;
        // Only the joined manufacturer and product text decides a match, without regard to case;
        // the vendor and product ids are not consulted.
        return identity.Contains("CMSIS-DAP", StringComparison.OrdinalIgnoreCase) ||
               identity.Contains("DAPLink", StringComparison.OrdinalIgnoreCase);
    }

    private static (ushort VendorId, ushort ProductId) ParseVidPid(string path)
    {
        return (
            ParseHexPart(path, "vid_"),
            ParseHexPart(path, "pid_"));
    }

    /// <summary>
    /// Takes the first occurrence of the prefix and parses exactly the four characters after it as
    /// hex, so "vid_1234&amp;pid_abcd" gives 0x1234 and 0xABCD. A missing prefix, a path too short
    /// or non-hex text gives 0.
    /// </summary>
    private static ushort ParseHexPart(string value, string prefix)
    {
        int index = value.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        return index >= 0 &&
               index + prefix.Length + 4 <= value.Length &&
               ushort.TryParse(value.AsSpan(index + prefix.Length, 4), NumberStyles.HexNumber, null, out ushort parsed)
            ? parsed
            : (ushort)0;
    }
}

/// <summary>
/// CMSIS-DAP v1 over a Windows HID collection. Each request goes out as one output report (report
/// id 0, then the request padded to the report length) and one input report comes back.
/// </summary>
public sealed class WindowsHidTransport : NetOcd.Abstractions.IProbeTransport, IAsyncDisposable
{
    private readonly WindowsHidDevice _device;
    /// <summary>
    /// Null until OpenAsync succeeds, and null again after DisposeAsync.
    /// </summary>
    private FileStream? _stream;

    public WindowsHidTransport(WindowsHidDevice device) =>
        _device = device ?? throw new ArgumentNullException(nameof(device));

    /// <summary>The output report length less its report id byte.</summary>
    public int PacketSize => Math.Max(1, _device.OutputReportLength - 1);

    /// <summary>
    /// Repeated calls return without reopening while a stream exists, and cancellation is checked
    /// only before the handle is opened.
    /// </summary>
    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows HID transport requires Windows.");
        if (_stream is not null) return Task.CompletedTask;
        cancellationToken.ThrowIfCancellationRequested();
        var handle = WindowsHidDiscovery.OpenHandle(_device.DevicePath);
        if (handle.IsInvalid)
        {
            // The Win32 error is read before disposing the handle so that the cleanup cannot
            // overwrite it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException($"Unable to open CMSIS-DAP HID interface '{_device.DevicePath}' (Win32 error {error}).");
        }
        // The handle was opened overlapped, so the stream must be asynchronous; no buffer keeps
        // every write one whole report.
        _stream = new FileStream(handle, FileAccess.ReadWrite, 0, isAsync: true);
        return Task.CompletedTask;
    }

    public async Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response, CancellationToken cancellationToken = default)
    {
        var stream = _stream ?? throw new InvalidOperationException("Transport is not open.");
        if (request.Length > PacketSize) throw new ArgumentException("CMSIS-DAP packet exceeds the HID report size.", nameof(request));
        // With an output report length of 65, PacketSize is 64 and the report is 65 bytes: byte 0
        // stays zero as the report id, the request starts at offset 1, and the unused tail stays
        // zero as padding.
        var report = new byte[PacketSize + 1];
        request.CopyTo(report.AsMemory(1));
        await stream.WriteAsync(report, cancellationToken).ConfigureAwait(false);
        // Using at least 2 bytes leaves room for the report id plus one data byte, even if the
        // reported input length is zero.
        var input = new byte[Math.Max(2, _device.InputReportLength)];
        var count = await stream.ReadAsync(input, cancellationToken).ConfigureAwait(false);
        if (count == 0) throw new EndOfStreamException("The HID probe closed the response stream.");
        // Byte 0 is the report id, which is not part of the CMSIS-DAP response.
        var length = Math.Min(count - 1, response.Length);
        // Bytes beyond the caller's buffer are dropped. A 65-byte read into a 64-byte response
        // copies 64 bytes and returns 64.
        input.AsMemory(1, length).CopyTo(response);
        return length;
    }

    /// <summary>
    /// Safe to call more than once; because _stream is cleared, a later OpenAsync opens the device
    /// again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_stream is not null) await _stream.DisposeAsync().ConfigureAwait(false);
        _stream = null;
    }
}
