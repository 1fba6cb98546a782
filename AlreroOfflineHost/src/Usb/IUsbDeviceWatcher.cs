/*
 * Disposable watcher offering a Changed event, notification-support flag and snapshot capture.
 */
namespace Alrero.Offline.Host.Usb;

public interface IUsbDeviceWatcher : IDisposable
{
    event Action? Changed;
    bool SupportsNotifications { get; }
    UsbDeviceSnapshot Capture();
}
