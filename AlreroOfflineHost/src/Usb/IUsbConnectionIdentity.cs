/*
 * Exposes a connection's USB location as a read-only string.
 */
namespace Alrero.Offline.Host.Usb;

public interface IUsbConnectionIdentity
{
    string UsbLocation { get; }
}
