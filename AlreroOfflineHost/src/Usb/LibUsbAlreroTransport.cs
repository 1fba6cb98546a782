/*
 * Talks to an Alrero probe over libusb bulk endpoints through P/Invoke. ConnectAsync creates a
 * libusb context, scans the device list for an accepted vendor/product pair, then opens the device
 * and claims interface 0. After that, WriteAsync and ReadAsync run bulk transfers on the fixed OUT
 * and IN endpoints. Every public I/O, connect and disconnect operation first awaits the same
 * one-slot semaphore, so they never overlap, and the helpers named NoLock assume the caller
 * already holds it. A no-device result during a transfer, or a vanished device in
 * CheckConnectionAsync, closes the handle and context, after which ConnectAsync can run again.
 */
using System.Runtime.InteropServices;

namespace Alrero.Offline.Host.Usb;

public sealed class LibUsbAlreroTransport : IAlreroTransport, IAsyncDisposable, IUsbConnectionIdentity
{
    /// <summary>
    /// These are also the IDs quoted in the not-found error, whichever accepted pair was being
    /// looked for.
    /// </summary>
    public const ushort VendorId = 0x0D28;
    public const ushort ProductId = 0x0204;
    public const int InterfaceNumber = 0;
    public const byte EndpointOut = 0x03;
    public const byte EndpointIn = 0x83;
    /// <summary>
    /// Serialises every operation that touches _handle or _context; an initial and maximum count of
    /// 1 makes it an awaitable mutex.
    /// </summary>
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    private readonly UsbTrafficLog? _traffic;
    /// <summary>
    /// Both pointers are zero while disconnected. CloseConnectionNoLock zeroes them together, and
    /// IsConnected looks only at _handle.
    /// </summary>
    private nint _context;
    private nint _handle;

    public LibUsbAlreroTransport(UsbTrafficLog? trafficLog = null) => _traffic = trafficLog;

    public bool IsConnected => _handle != IntPtr.Zero;
    /// <summary>
    /// Location string of the opened device; it is cleared to null whenever the connection is
    /// closed.
    /// </summary>
    public string? UsbLocation { get; private set; }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            // Connecting again while connected returns early, so a second libusb_init never
            // overwrites a live context and handle.
            if (IsConnected)
            {
                return;
            }

            var result = Native.libusb_init(out _context);
            if (result != 0)
            {
                throw new IOException($"libusb_init failed: {result}");
            }

            // A negative count is a libusb error code; the context created just above is released
            // through CloseConnectionNoLock before throwing.
            var count = Native.libusb_get_device_list(_context, out var list);
            if (count < 0)
            {
                CloseConnectionNoLock(releaseInterface: false);
                throw new IOException($"libusb_get_device_list failed: {count}");
            }

            try
            {
                // Both buffers are reused across candidates. 18 bytes is the size of a standard
                // USB device descriptor, and 256 bytes bounds the ASCII product string.
                var descriptor = new byte[18];
                var stringBuffer = new byte[256];
                for (nint i = 0; i < count; i++)
                {
                    // The list is a native array of device pointers, so entry i sits at byte
                    // offset i times the pointer size. The checked conversion throws rather than
                    // wrapping an oversized offset.
                    var candidate = Marshal.ReadIntPtr(list, checked((int)(i * IntPtr.Size)));
                    if (Native.libusb_get_device_descriptor(candidate, descriptor) != 0)
                    {
                        continue;
                    }
                    // idVendor and idProduct sit at offsets 8 to 11 of the device descriptor in
                    // little-endian order; for example, bytes 0x28 and 0x0D at offsets 8 and 9
                    // give 0x0D28.
                    var vendor = descriptor[8] | (descriptor[9] << 8);
                    var product = descriptor[10] | (descriptor[11] << 8);
                    // The shared VID:PID is only accepted when the product string names Alrero;
                    // the second VID:PID pair is accepted without that check.
                    var isDapLink = vendor == VendorId && product == ProductId;
                    if (!isDapLink && (vendor != 0x2E3C || product != 0x5740))
                    {
                        continue;
                    }
                    // A candidate that fails to open is skipped. The first device that opens and
                    // passes the product-string check is kept, and the scan stops there.
                    if (Native.libusb_open(candidate, out var candidateHandle) == 0)
                    {
                        if (isDapLink)
                        {
                            // Offset 15 of the device descriptor is the product string index. A
                            // failed or empty read counts as a mismatch, and the opened handle is
                            // closed before moving on.
                            var read = Native.libusb_get_string_descriptor_ascii(candidateHandle, descriptor[15], stringBuffer, stringBuffer.Length);
                            if (read <= 0 || !System.Text.Encoding.ASCII.GetString(stringBuffer, 0, read).Contains("Alrero", StringComparison.OrdinalIgnoreCase))
                            {
                                Native.libusb_close(candidateHandle);
                                continue;
                            }
                        }
                        // Bus number and address are read while the device list still holds its
                        // reference, before the list is freed below.
                        _handle = candidateHandle;
                        UsbLocation = UsbDeviceSnapshot.Location(Native.libusb_get_bus_number(candidate), Native.libusb_get_device_address(candidate), (ushort)vendor, (ushort)product);
                        break;
                    }
                }
            }
            finally
            {
                // Freeing with unref drops the list's references, while the handle opened above
                // keeps its own reference to its device.
                Native.libusb_free_device_list(list, unrefDevices: 1);
            }

            // With no accepted device, only the context exists, so it is exited directly and
            // zeroed to leave the transport disconnected.
            if (_handle == IntPtr.Zero)
            {
                Native.libusb_exit(_context);
                _context = IntPtr.Zero;
                throw new IOException($"Alrero USB device {VendorId:X4}:{ProductId:X4} was not found or cannot be opened.");
            }
            // The result of enabling kernel-driver auto-detach is ignored; the claim below decides
            // whether connecting succeeds.
            Native.libusb_set_auto_detach_kernel_driver(_handle, enable: 1);
            result = Native.libusb_claim_interface(_handle, InterfaceNumber);
            if (result != 0)
            {
                // The interface is not released because the claim did not succeed. The handle and
                // context are still closed, so a later connect starts from scratch.
                CloseConnectionNoLock(releaseInterface: false);
                throw new IOException($"libusb_claim_interface({InterfaceNumber}) failed: {result}");
            }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Releases the claimed interface, then closes the handle and context. While disconnected it
    /// only takes the lock, since both pointers are already zero.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await _ioLock.WaitAsync();
        try
        {
            CloseConnectionNoLock(releaseInterface: true);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Detects unplugging without a transfer by looking up the opened device's pointer in a fresh
    /// device list from the same context. If the pointer is absent, the connection is closed
    /// without releasing the interface and the method returns false.
    /// </summary>
    public async Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            if (!IsConnected)
            {
                return false;
            }
            var current = Native.libusb_get_device(_handle);
            var count = Native.libusb_get_device_list(_context, out var list);
            if (count < 0)
            {
                throw new IOException($"libusb_get_device_list failed: {count}");
            }
            try
            {
                for (nint index = 0; index < count; index++)
                {
                    if (Marshal.ReadIntPtr(list, checked((int)(index * IntPtr.Size))) == current)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                Native.libusb_free_device_list(list, unrefDevices: 1);
            }
            CloseConnectionNoLock(releaseInterface: false);
            return false;
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Sends the whole payload in one bulk OUT transfer. A negative timeoutMs throws
    /// OverflowException at the checked cast to uint.
    /// </summary>
    public async Task WriteAsync(ReadOnlyMemory<byte> data, int timeoutMs, CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureConnected();
            // The native signature takes byte[], so the memory is copied into an array first.
            var copy = data.ToArray();
            var result = Native.libusb_bulk_transfer(_handle, EndpointOut, copy, copy.Length, out var transferred, checked((uint)timeoutMs));
            // The traffic log gets the bytes actually moved, with transferred clamped into
            // 0..length so the span stays in range. It also gets the requested length and the
            // libusb result, and it is written before any error is raised.
            _traffic?.Record(EndpointOut, copy.AsSpan(0, Math.Clamp(transferred, 0, copy.Length)), copy.Length, result);
            // No-device is checked first, so an unplug closes the connection and raises its own
            // message instead of the generic failure below.
            ThrowIfDisconnectedNoLock(result, "OUT");
            if (result != 0)
            {
                throw new IOException($"USB bulk OUT failed: {result}");
            }
            // A short transfer is an error even when the result is 0; for example, 40 of 64 bytes
            // throws with "40/64".
            if (transferred != copy.Length)
            {
                throw new IOException($"USB bulk OUT short transfer: {transferred}/{copy.Length}");
            }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Reads at most buffer.Length bytes in one bulk IN transfer and returns the count. A libusb
    /// timeout is not an error here: the method returns whatever arrived, possibly 0, so a 0 means
    /// no data within timeoutMs.
    /// </summary>
    public async Task<int> ReadAsync(Memory<byte> buffer, int timeoutMs, CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureConnected();
            var copy = new byte[buffer.Length];
            var result = Native.libusb_bulk_transfer(_handle, EndpointIn, copy, copy.Length, out var transferred, checked((uint)timeoutMs));
            _traffic?.Record(EndpointIn, copy.AsSpan(0, Math.Clamp(transferred, 0, copy.Length)), copy.Length, result);
            ThrowIfDisconnectedNoLock(result, "IN");
            if (result != 0 && result != Native.LibUsbErrorTimeout)
            {
                throw new IOException($"USB bulk IN failed: {result}");
            }
            // Only the received prefix is copied back; bytes of buffer past that count keep their
            // previous contents.
            copy.AsSpan(0, transferred).CopyTo(buffer.Span);
            return transferred;
        }
        finally
        {
            _ioLock.Release();
        }
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Alrero USB device is not connected.");
        }
    }

    /// <summary>
    /// Turns the no-device result into teardown plus an IOException; any other result returns so
    /// the caller can apply its own checks.
    /// </summary>
    private void ThrowIfDisconnectedNoLock(int result, string direction)
    {
        // LIBUSB_ERROR_NO_DEVICE means libusb already abandoned the interface.
        if (result != Native.LibUsbErrorNoDevice)
        {
            return;
        }
        CloseConnectionNoLock(releaseInterface: false);
        throw new IOException($"Alrero USB device disconnected during bulk {direction} transfer (libusb {result}).");
    }

    /// <summary>
    /// Both pointers are copied and zeroed before any native call, so the transport reads as
    /// disconnected and a repeated call finds nothing to close. The handle is closed before its
    /// context is exited.
    /// </summary>
    private void CloseConnectionNoLock(bool releaseInterface)
    {
        UsbLocation = null;
        var handle = _handle;
        var context = _context;
        _handle = IntPtr.Zero;
        _context = IntPtr.Zero;
        if (handle != IntPtr.Zero)
        {
            if (releaseInterface)
            {
                Native.libusb_release_interface(handle, InterfaceNumber);
            }
            Native.libusb_close(handle);
        }
        if (context != IntPtr.Zero)
        {
            Native.libusb_exit(context);
        }
    }

    /// <summary>
    /// Disconnects under the lock, then disposes the semaphore, so any later call fails when it
    /// tries to wait on the disposed lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _ioLock.Dispose();
    }

    /// <summary>
    /// Shared libusb P/Invoke surface, also used by NativeUsbDeviceWatcher for enumeration, hotplug
    /// and event pumping.
    /// </summary>
    internal static class Native
    {
        public const int LibUsbErrorTimeout = -7;
        public const int LibUsbErrorNoDevice = -4;
        private const string LibraryName = "libusb-1.0";

        /// <summary>
        /// The static constructor runs before any member of Native is first used, so the resolver
        /// is installed before a libusb entry point is bound.
        /// </summary>
        static Native()
        {
            NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
        }

        /// <summary>
        /// Handles only the libusb-1.0 import name. Returning IntPtr.Zero hands any other name, or
        /// a libusb name that no candidate could load, back to the runtime's default probing.
        /// </summary>
        private static IntPtr Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName != LibraryName)
            {
                return IntPtr.Zero;
            }
            // Per-OS file names are tried in order: the versioned .so.0 comes before the plain .so
            // on Linux, and the .0.dylib before the plain .dylib on macOS.
            string[] names = OperatingSystem.IsWindows()
                ? new[] { "libusb-1.0.dll" }
                : OperatingSystem.IsMacOS()
                    ? new[] { "libusb-1.0.0.dylib", "libusb-1.0.dylib" }
                    : new[] { "libusb-1.0.so.0", "libusb-1.0.so" };
            foreach (var name in names)
            {
                if (NativeLibrary.TryLoad(name, assembly, searchPath, out var handle))
                {
                    return handle;
                }
            }
            return IntPtr.Zero;
        }

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_init(out IntPtr context);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_exit(IntPtr context);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_device_descriptor(IntPtr device, [Out] byte[] descriptor);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_open(IntPtr device, out IntPtr handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, [Out] byte[] data, int length);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_set_auto_detach_kernel_driver(IntPtr handle, int enable);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libusb_get_device(IntPtr handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr libusb_get_device_list(IntPtr context, out IntPtr list);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_free_device_list(IntPtr list, int unrefDevices);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_bulk_transfer(
            IntPtr handle,
            byte endpoint,
            byte[] data,
            int length,
            out int transferred,
            uint timeout);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_close(IntPtr handle);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern byte libusb_get_bus_number(IntPtr device);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern byte libusb_get_device_address(IntPtr device);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_has_capability(uint capability);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int libusb_hotplug_register_callback(
            IntPtr context,
            int events,
            int flags,
            int vendorId,
            int productId,
            int deviceClass,
            HotplugCallback callback,
            IntPtr userData,
            out int handle);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void libusb_hotplug_deregister_callback(IntPtr context, int handle);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int libusb_handle_events_timeout_completed(IntPtr context, ref Timeval timeout, IntPtr completed);

        /// <summary>
        /// Signature libusb invokes for hotplug events; Cdecl matches the imports above.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int HotplugCallback(IntPtr context, IntPtr device, int kind, IntPtr userData);
        /// <summary>
        /// Seconds and microseconds, passed by reference to libusb_handle_events_timeout_completed.
        /// </summary>
        internal struct Timeval { public IntPtr Seconds; public IntPtr Microseconds; }
    }
}
