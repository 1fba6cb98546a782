/*
 * Opens a CMSIS-DAP probe through libusb and carries request and response packets to it. OpenAsync
 * creates a libusb context, searches the device list for the descriptor's vendor id, product id
 * and optional serial, then claims the configured interface. The context and the device handle are
 * the state every later call depends on, and both are zeroed whenever they are released.
 * ExchangeAsync must follow a successful open: it writes one packet to the OUT endpoint, then
 * reads up to PacketSize bytes from the IN endpoint, each on a thread-pool thread with a 3,000 ms
 * libusb timeout. DisposeAsync releases the interface, the handle and the context in the reverse
 * order of opening.
 */
using System.Runtime.InteropServices;
using NetOcd.Abstractions;
using System.Text;

namespace NetOcd.Transport;

/// <summary>
/// Direct USB transport for CMSIS-DAP probes.
/// This layer communicates with the probe firmware using USB bulk or interrupt transfers (libusb).
/// </summary>
public sealed partial class LibUsbTransport : IProbeTransport, IAsyncDisposable
{
    /// <summary>
    /// Supplies the vendor and product ids, optional serial, interface number, endpoints, packet
    /// size and transfer kind that every open and transfer uses.
    /// </summary>
    private readonly CmsisDapDeviceDescriptor _device;
    /// <summary>
    /// Zero means not held. The checks at the start of OpenAsync, ExchangeAsync and DisposeAsync
    /// rely on every release path resetting this field and the handle to zero.
    /// </summary>
    private nint _context;
    private nint _handle;
    /// <summary>
    /// Incremented atomically, so concurrent callers each get a distinct number, and the OUT and IN
    /// trace lines of one exchange carry the same number.
    /// </summary>
    private long _exchangeNumber;

    public LibUsbTransport(CmsisDapDeviceDescriptor device) => _device = device ?? throw new ArgumentNullException(nameof(device));

    public int PacketSize => _device.PacketSize;

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("libusb transport is not supported on this platform.");
        }

        // Opening a transport that is already open returns at once without touching libusb.
        if (_handle != 0) return Task.CompletedTask;
        cancellationToken.ThrowIfCancellationRequested();
        
        LibUsbNativeResolver.EnsureInitialized();
        Check(LibUsb.Init(out _context), "initialize libusb");
        
        _handle = OpenMatchingDevice();
        // When no device matches, the context created just above is released, so a failed open
        // leaves no libusb state behind.
        if (_handle == 0)
        {
            LibUsb.Exit(_context);
            _context = 0;
            throw new IOException($"Unable to open USB probe {_device.VendorId:X4}:{_device.ProductId:X4}.");
        }

        // Asks libusb to detach any kernel driver bound to the interface while it is claimed. The
        // result is not checked, and the call is skipped on Windows.
        if (!OperatingSystem.IsWindows())
        {
            LibUsb.SetAutoDetachKernelDriver(_handle, 1);
        }

        var claimResult = LibUsb.ClaimInterface(_handle, _device.InterfaceNumber);
        // A failed claim closes the handle and releases the context before Check throws, so the
        // transport is back in the closed state and OpenAsync can be called again.
        if (claimResult < 0)
        {
            LibUsb.Close(_handle);
            LibUsb.Exit(_context);
            _handle = 0;
            _context = 0;
            Check(claimResult, $"claim USB interface {_device.InterfaceNumber}");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns an open handle to the first listed device whose ids match and, when a serial is
    /// configured, whose serial matches ignoring case. Returns zero when no device matches. A
    /// device whose descriptor cannot be read or that cannot be opened is skipped rather than
    /// ending the search.
    /// </summary>
    private nint OpenMatchingDevice()
    {
        var count = LibUsb.GetDeviceList(_context, out var list);
        // A failed enumeration releases the context from Init before throwing, as a failed
        // claim does, so a later open starts afresh.
        if (count < 0)
        {
            LibUsb.Exit(_context);
            _context = 0;
            Check((int)count, "enumerate USB devices");
        }
        // The finally block frees the list on every path, including the early return of a matching
        // handle. The 1 passed to FreeDeviceList also drops the list's references to the devices.
        try
        {
            for (nint i = 0; i < count; i++)
            {
                // The list is a native array of device pointers, so entry i sits at byte offset i
                // times the pointer size, for example 24 for i = 3 in a 64-bit process.
                var device = Marshal.ReadIntPtr(list, checked((int)i * nint.Size));
                if (LibUsb.GetDeviceDescriptor(device, out var descriptor) < 0) continue;
                if (descriptor.VendorId != _device.VendorId || descriptor.ProductId != _device.ProductId) continue;
                if (LibUsb.Open(device, out var handle) < 0) continue;
                var serial = GetString(handle, descriptor.SerialNumberIndex);
                // An empty or whitespace configured serial accepts the first device with matching
                // ids.
                if (string.IsNullOrWhiteSpace(_device.SerialNumber) || string.Equals(serial, _device.SerialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    return handle;
                }
                // A handle to a device that does not match is closed before moving on, so only the
                // returned handle stays open.
                LibUsb.Close(handle);
            }
            return 0;
        }
        finally { LibUsb.FreeDeviceList(list, 1); }
    }

    /// <summary>
    /// Reads a string descriptor into a 256-byte buffer. Index 0 and any read error both give an
    /// empty string, so a device without a readable serial is chosen only when no serial is
    /// configured.
    /// </summary>
    private static string GetString(nint handle, byte index)
    {
        if (index == 0) return string.Empty;
        var buffer = new byte[256];
        var length = LibUsb.GetStringDescriptorAscii(handle, index, buffer, buffer.Length);
        return length <= 0 ? string.Empty : Encoding.UTF8.GetString(buffer, 0, length);
    }

    /// <summary>
    /// Sends one CMSIS-DAP request and returns how many response bytes were copied. The read always
    /// asks for a full PacketSize buffer, and the copy is then cut to the caller's span. For
    /// example, with PacketSize 64, a 64-byte reply and a 16-byte response span, 16 bytes are
    /// copied and 16 is returned.
    /// </summary>
    public async Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response, CancellationToken cancellationToken = default)
    {
        if (_handle == 0) throw new InvalidOperationException("Transport is not open.");
        // A request longer than one packet is rejected before any transfer, for example 65 bytes
        // when PacketSize is 64.
        if (request.Length > PacketSize) throw new ArgumentException("CMSIS-DAP packet exceeds the USB packet size.", nameof(request));
        // The native transfer takes a byte array, so the request is copied once, and that same
        // copy is used for tracing.
        var output = request.ToArray();
        var exchange = Interlocked.Increment(ref _exchangeNumber);
        TracePacket(exchange, "OUT", output);
        try
        {
            await BulkTransferAsync(_device.OutEndpoint, output, output.Length, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            TraceFailure(exchange, "OUT", output, exception);
            throw;
        }

        var input = new byte[PacketSize];
        int bytesTransferred;
        try { bytesTransferred = await BulkTransferAsync(_device.InEndpoint, input, input.Length, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception)
        {
            // A failed read is traced together with the request that came before it, because the
            // IN buffer holds nothing useful yet.
            TraceFailure(exchange, "IN", output, exception);
            throw;
        }
        TracePacket(exchange, "IN", input.AsSpan(0, bytesTransferred));
        var count = Math.Min(bytesTransferred, response.Length);
        input.AsMemory(0, count).CopyTo(response);
        return count;
    }

    /// <summary>
    /// Read from the environment on every trace call, so the setting takes effect without reopening
    /// the transport. Only the exact value "1" turns tracing on.
    /// </summary>
    private static bool TraceEnabled => Environment.GetEnvironmentVariable("NETOCD_USB_TRACE") == "1";

    private static void TracePacket(long exchange, string direction, ReadOnlySpan<byte> packet)
    {
        if (!TraceEnabled) return;
        // Only empty packets and packets whose first byte is 0x06 are written. Each line shows the
        // five-digit exchange number, the direction, the length and the bytes as hex.
        if (packet.Length > 0 && packet[0] != 0x06) return;
        Console.Error.WriteLine($"USB {exchange:D5} {direction} {packet.Length,3} bytes: {Convert.ToHexString(packet)}");
    }

    private static void TraceFailure(long exchange, string direction, ReadOnlySpan<byte> request, Exception exception)
    {
        if (!TraceEnabled) return;
        Console.Error.WriteLine($"USB {exchange:D5} {direction} FAILED after request {Convert.ToHexString(request)}: {exception.Message}");
    }

    /// <summary>
    /// Runs the blocking libusb call on the thread pool. The token is checked only before the call
    /// starts; once running, a transfer ends by completion, by error or by the 3,000 ms timeout. A
    /// negative status becomes an IOException through Check. For an IN endpoint, the same buffer
    /// receives the data.
    /// </summary>
    private Task<int> BulkTransferAsync(byte endpoint, byte[] buffer, int length, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var status = _device.UsesInterruptTransfers
                ? LibUsb.InterruptTransfer(_handle, endpoint, buffer, length, out var transferred, 3_000)
                : LibUsb.BulkTransfer(_handle, endpoint, buffer, length, out transferred, 3_000);
            Check(status, $"transfer USB endpoint 0x{endpoint:X2}");
            return transferred;
        }, cancellationToken);

    /// <summary>
    /// Releases the interface before closing the handle, and closes the handle before ending the
    /// context. Zeroing each field makes a second disposal a no-op, and a later OpenAsync would
    /// start a new context.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_handle != 0)
        {
            LibUsb.ReleaseInterface(_handle, _device.InterfaceNumber);
            LibUsb.Close(_handle);
            _handle = 0;
        }
        if (_context != 0)
        {
            LibUsb.Exit(_context);
            _context = 0;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Matches the 18-byte standard USB device descriptor that libusb fills in. Pack = 1 rules out
    /// padding, so each field sits at its USB offset (VendorId at byte 8, ProductId at byte 10).
    /// Field order and types must not change.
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

    private static partial class LibUsb
    {
        /// <summary>
        /// Each entry point is bound by its exported libusb-1.0 name. A negative int result is a
        /// libusb error code, and most callers pass it to Check.
        /// </summary>
        private const string Library = "libusb-1.0";
        [LibraryImport(Library, EntryPoint = "libusb_init")] internal static partial int Init(out nint context);
        [LibraryImport(Library, EntryPoint = "libusb_get_device_list")] internal static partial nint GetDeviceList(nint context, out nint list);
        [LibraryImport(Library, EntryPoint = "libusb_get_device_descriptor")] internal static partial int GetDeviceDescriptor(nint device, out DeviceDescriptor descriptor);
        [LibraryImport(Library, EntryPoint = "libusb_open")] internal static partial int Open(nint device, out nint handle);
        [LibraryImport(Library, EntryPoint = "libusb_get_string_descriptor_ascii")] internal static partial int GetStringDescriptorAscii(nint handle, byte index, byte[] data, int length);
        [LibraryImport(Library, EntryPoint = "libusb_bulk_transfer")] internal static partial int BulkTransfer(nint handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
        [LibraryImport(Library, EntryPoint = "libusb_interrupt_transfer")] internal static partial int InterruptTransfer(nint handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
        [DllImport(Library, EntryPoint = "libusb_set_auto_detach_kernel_driver", ExactSpelling = true)] internal static extern int SetAutoDetachKernelDriver(nint handle, int enable);
        [DllImport(Library, EntryPoint = "libusb_claim_interface", ExactSpelling = true)] internal static extern int ClaimInterface(nint handle, int interfaceNumber);
        [DllImport(Library, EntryPoint = "libusb_release_interface", ExactSpelling = true)] internal static extern int ReleaseInterface(nint handle, int interfaceNumber);
        [DllImport(Library, EntryPoint = "libusb_close", ExactSpelling = true)] internal static extern void Close(nint handle);
        [DllImport(Library, EntryPoint = "libusb_free_device_list", ExactSpelling = true)] internal static extern void FreeDeviceList(nint list, int unrefDevices);
        [DllImport(Library, EntryPoint = "libusb_error_name", ExactSpelling = true)] internal static extern nint ErrorName(int errorCode);
        [DllImport(Library, EntryPoint = "libusb_exit", ExactSpelling = true)] internal static extern void Exit(nint context);
    }

    /// <summary>
    /// Turns a negative libusb result into an IOException that names the operation and the libusb
    /// error name, or the number itself if no name comes back. Zero and positive results pass
    /// through unchanged. Code -3 adds a hint about udev permissions.
    /// </summary>
    private static void Check(int result, string operation)
    {
        if (result >= 0) return;
        var name = Marshal.PtrToStringAnsi(LibUsb.ErrorName(result)) ?? result.ToString();
        var permissions = result == -3 ? " Check the device's udev permissions." : string.Empty;
        throw new IOException($"Unable to {operation}: {name}.{permissions}");
    }
}
