/*
 * Declares the handler signatures for device connected and device removed events.
 */
namespace CMLWindowsService
{
    public delegate void ConnectedDeviceEventHandler(object sender, ConnectedDeviceEventArgs args);
    public delegate void DeviceRemovedEventHandler(DeviceRemoverEventArgs e);
}
