/*
 * Pairs a device with the raw bytes received from it; both fields are readonly after construction.
 */
using System;

namespace CMLWindowsService
{
    public struct CMLProcessRequest
    {
        public readonly ConnectedDevice Device;
        public readonly Byte[] InputBytes;

        public CMLProcessRequest(ConnectedDevice device, Byte[] input)
        {
            Device = device;
            InputBytes = input;
        }
    }
}
