using System;
using System.Timers;
using System.Management;

using SolbeVo.Device_Discovery;

using SolbeVo.Ethernet.IDP;

namespace SolbeVo
{
    /// <summary>
    /// Arguments to give to the discovery event handler when discoverying devices
    /// </summary>
    public class SytarexDeviceDiscoveryEventArgs : EventArgs
    {
        /// <summary>
        /// The device being discovered or freed
        /// </summary>
        public SytarexOnlineDevice Device { get; private set; }

        /// <summary>
        /// Initializes a new SytarexDeviceDiscoveryEventArgs
        /// </summary>
        /// <param name="dev">The device handle to use in the event args</param>
        public SytarexDeviceDiscoveryEventArgs(SytarexOnlineDevice dev)
        {
            // Stores the device given by the caller as it is. A null value is not checked here.
            Device = dev;
        }
    }
}
