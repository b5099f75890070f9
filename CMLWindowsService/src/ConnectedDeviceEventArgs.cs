/*
 * Event data naming the device that AndromedaEventSource reports as closed.
 */
using System;

namespace CMLWindowsService
{
    public class ConnectedDeviceEventArgs: EventArgs
    {
        public ConnectedDevice Device { get; set; }

        public ConnectedDeviceEventArgs() : base() { }
    }
}
