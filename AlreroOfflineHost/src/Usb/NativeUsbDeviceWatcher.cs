/*
 * Raises Changed when the operating system or libusb reports USB device activity, and takes
 * on-demand snapshots of every attached device's location. On Windows a cfgmgr32 notification
 * registration feeds Signal; elsewhere a libusb hotplug callback does, with a long-running task
 * pumping libusb events so the callback can fire. SupportsNotifications reports whether a
 * registration took effect and is switched off if pumping fails. Dispose stops the pump, removes
 * the registrations and exits the shared libusb context, in that order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Alrero.Offline.Host.Usb;

internal sealed class NativeUsbDeviceWatcher : IUsbDeviceWatcher, IDisposable
{
    private nint _context;
    private nint _windowsRegistration;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Delegates handed to native code are held in fields so the garbage collector cannot reclaim
    /// them while a registration can still call them.
    /// </summary>
    private readonly LibUsbAlreroTransport.Native.HotplugCallback _hotplug;
    private readonly WindowsCallback _windowsCallback;
    private Task? _events;
    private int _hotplugHandle;
    private bool _registered;

    [StructLayout(LayoutKind.Explicit, Size = 416)]
    private struct NotificationFilter
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Flags;
        [FieldOffset(8)] public uint FilterType;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint WindowsCallback(nint notification, nint context, int action, nint data, uint size);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    private static extern uint CM_Register_Notification(ref NotificationFilter filter, nint context, WindowsCallback callback, out nint notification);

    [DllImport("cfgmgr32.dll", ExactSpelling = true)]
    private static extern uint CM_Unregister_Notification(nint notification);

    public bool SupportsNotifications { get; private set; }
    public event Action? Changed;

    public NativeUsbDeviceWatcher()
    {
        // Both callbacks ignore their arguments, so any event simply raises Changed. Returning 0
        // from the libusb hotplug callback keeps that registration active.
        _hotplug = (_, _, _, _) => { Signal(); return 0; };
        _windowsCallback = (_, _, _, _, _) => { Signal(); return 0; };
        var initResult = LibUsbAlreroTransport.Native.libusb_init(out _context);
        if (initResult != 0)
        {
            throw new IOException($"libusb_init failed: {initResult}");
        }
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var filter = new NotificationFilter { Size = 416, Flags = 1 };
                // A nonzero return leaves SupportsNotifications false on Windows; the libusb
                // context is still used by Capture.
                SupportsNotifications = CM_Register_Notification(ref filter, IntPtr.Zero, _windowsCallback, out _windowsRegistration) == 0;
            }
            else if (LibUsbAlreroTransport.Native.libusb_has_capability(1) != 0)
            {
                var result = LibUsbAlreroTransport.Native.libusb_hotplug_register_callback(
                    _context, 3, 0, -1, -1, -1, _hotplug, IntPtr.Zero, out _hotplugHandle);
                if (result == 0)
                {
                    _registered = true;
                    SupportsNotifications = true;
                    // Pumping gets its own long-running thread because each libusb call below
                    // blocks for up to its timeout.
                    _events = Task.Factory.StartNew(
                        PumpEvents,
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default);
                }
            }
        }
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException)
        {
            SupportsNotifications = false;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Signal()
    {
        // Subscriber exceptions are swallowed so they never propagate back into the native code
        // that invoked the callback.
        try { Changed?.Invoke(); }
        catch
        {
        }
    }

    private void PumpEvents()
    {
        while (!_stop.IsCancellationRequested)
        {
            // The 250 ms timeout per call bounds how long Dispose waits for this loop to notice
            // the stop request.
            var timeout = new LibUsbAlreroTransport.Native.Timeval { Microseconds = 250_000 };
            var result = LibUsbAlreroTransport.Native.libusb_handle_events_timeout_completed(_context, ref timeout, IntPtr.Zero);
            // Error -10 keeps the loop running. Any other negative result ends pumping, turns
            // SupportsNotifications off and raises Changed once so subscribers see the change.
            if (result < 0 && result != -10)
            {
                SupportsNotifications = false;
                Signal();
                return;
            }
        }
    }

    /// <summary>
    /// The timestamp is taken before enumeration, so CapturedAt is no later than the state it
    /// describes. Each device is keyed by bus, address, vendor and product; one unreadable
    /// descriptor throws for the whole capture, and the list is freed either way.
    /// </summary>
    public UsbDeviceSnapshot Capture()
    {
        var timestamp = Stopwatch.GetTimestamp();
        var count = LibUsbAlreroTransport.Native.libusb_get_device_list(_context, out var list);
        if (count < 0)
        {
            throw new IOException($"USB 枚举失败：{count}");
        }

        var locations = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var descriptor = new byte[18];
            for (nint index = 0; index < count; index++)
            {
                var device = Marshal.ReadIntPtr(list, checked((int)(index * IntPtr.Size)));
                if (LibUsbAlreroTransport.Native.libusb_get_device_descriptor(device, descriptor) != 0)
                {
                    throw new IOException("读取 USB 描述符失败，将重试本次检测。");
                }
                locations.Add(UsbDeviceSnapshot.Location(
                    LibUsbAlreroTransport.Native.libusb_get_bus_number(device),
                    LibUsbAlreroTransport.Native.libusb_get_device_address(device),
                    (ushort)(descriptor[8] | (descriptor[9] << 8)),
                    (ushort)(descriptor[10] | (descriptor[11] << 8))));
            }
        }
        finally
        {
            LibUsbAlreroTransport.Native.libusb_free_device_list(list, unrefDevices: 1);
        }

        return new UsbDeviceSnapshot(locations) { CapturedAt = timestamp };
    }

    public void Dispose()
    {
        // A zero context means the watcher is already disposed, so repeated calls return
        // immediately.
        if (_context == IntPtr.Zero)
        {
            return;
        }
        _stop.Cancel();
        // The pump must finish before libusb_exit, since it keeps using _context until it sees the
        // stop request.
        _events?.GetAwaiter().GetResult();
        if (_windowsRegistration != IntPtr.Zero)
        {
            CM_Unregister_Notification(_windowsRegistration);
            _windowsRegistration = IntPtr.Zero;
        }
        if (_registered)
        {
            LibUsbAlreroTransport.Native.libusb_hotplug_deregister_callback(_context, _hotplugHandle);
        }
        LibUsbAlreroTransport.Native.libusb_exit(_context);
        _context = IntPtr.Zero;
        _stop.Dispose();
        // Keeps both delegates reachable until after the registrations above have been removed.
        GC.KeepAlive(_hotplug);
        GC.KeepAlive(_windowsCallback);
    }
}
