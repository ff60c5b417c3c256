/*
 * Provides one simulated device and the pieces a host needs to find and talk to it. StartDiscovery
 * records the discoverer in a static slot and raises DeviceAttached with the discoverer's own
 * device. The static ReportDeviceGone later raises DeviceDetached for that same device instance.
 * The management interface builds an info string from the device's properties, and the data
 * interface copies slices of the device's byte block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;

namespace TestPlugin
{
    /// <summary>
    /// The one device this plug-in knows: a fixed identity and a small block of device data.
    /// </summary>
    public class TestPluginDevice : IActiveDevice
    {
        public const uint TestProductId = 0x7E57u;

        /// <summary>
        /// One lock per device instance, handed out through DeviceBusyLock.
        /// </summary>
        private readonly object _deviceBusyLock = new object();

        /// <summary>
        /// Every path of this plug-in is as good as another.
        /// </summary>
        private class EqualPriorityComparer : IComparer<IActiveDevice>
        {
            /// <summary>
            /// Every pair compares equal, so no path of this device is ordered ahead of another.
            /// </summary>
            public int Compare(IActiveDevice x, IActiveDevice y)
            {
                return 0;
            }
        }

        public TestPluginDevice()
        {
            // Eleven ASCII bytes; ReadDeviceData checks every request against this length.
            Data = Encoding.ASCII.GetBytes("PLUGIN-DATA");
        }

        /// <summary>
        /// The device's data, read through the plug-in's data interface.
        /// </summary>
        public byte[] Data { get; private set; }

        public IComparer<IActiveDevice> PriorityComparer { get; } = new EqualPriorityComparer();
        public object DeviceBusyLock { get { return _deviceBusyLock; } }
        public string Name { get { return "Test plug-in device"; } }
        public string Address { get { return "plugin://1"; } }
        public byte FirmwareId1 { get { return 0; } }
        public byte FirmwareId2 { get { return 0; } }
        public byte MajorRevision { get { return 1; } }
        public byte MinorRevision { get { return 2; } }
        public byte BuildRevision { get { return 3; } }
        public byte CustomRevision { get { return 0; } }
        public byte BootloaderMajorRevision { get { return 0; } }
        public byte BootloaderMinorRevision { get { return 0; } }
        public byte BootloaderBuildRevision { get { return 0; } }
        public string FirmwareName { get { return "Test plug-in firmware"; } }
        public string FirmwareRevision { get { return "V1.203"; } }
        public string BootloaderFirmwareRevision { get { return null; } }
        public uint ProductId { get { return TestProductId; } }
        public byte[] DeviceId { get; } = { 0x10, 0x20, 0x30, 0x40 };
        public uint CompatibleId { get { return 0u; } }
        public byte[] SerialNumber { get; } = { 0x01 };
        public byte[] HardwareId { get; } = { 0x02 };
        public string AuthenticationUserName { get; set; }
        public string AuthenticationPassword { get; set; }
        public bool IsDeviceReachable { get { return true; } }
        public SytarexDeviceEndianness DeviceEndianness { get { return SytarexDeviceEndianness.ENDIAN_LITTLE; } }
        public bool IsRemoteDevice { get { return false; } }
        public RemoteDeviceDetails RemoteDetails { get { return null; } }

        /// <summary>
        /// The accessors drop every handler, so subscribers are never called.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
        public event EventHandler PriorityChanged { add { } remove { } }

        public bool IsSameDevice(IActiveDevice activeDevice)
        {
            // Identity is by reference only: two instances with equal DeviceId bytes still count
            // as different devices.
            return ReferenceEquals(this, activeDevice);
        }
    }

    /// <summary>
    /// Reports its device as soon as discovery starts. The host of a test reports the device
    /// gone by calling <see cref="ReportDeviceGone" />.
    /// </summary>
    public class TestPluginDiscoverer : ICustomDeviceDiscoverer
    {
        /// <summary>
        /// Shared by all instances, so ReportDeviceGone targets only the most recently started
        /// discoverer.
        /// </summary>
        private static TestPluginDiscoverer _running;

        /// <summary>
        /// The same instance is sent on attach and detach, so a host comparing with IsSameDevice
        /// matches them.
        /// </summary>
        private readonly TestPluginDevice _device = new TestPluginDevice();

        public event CustomDeviceDiscoveryEventHandler DeviceAttached;
        public event CustomDeviceDiscoveryEventHandler DeviceDetached;

        public void StartDiscovery()
        {
            // Set before raising the event, so a handler that calls ReportDeviceGone already finds
            // this discoverer.
            _running = this;
            // If nothing has subscribed yet, the attach is not raised and is not repeated later.
            DeviceAttached?.Invoke(this, new CustomDeviceDiscoveryEventArgs(_device));
        }

        public void StopDiscovery()
        {
            // Clears the slot only if this discoverer holds it, so stopping an older one leaves a
            // newer one in place; no detach event is raised here.
            if (_running == this)
            {
                _running = null;
            }
        }

        public void ClearRemoteDevices() { }

        public void RegisterRemoteDevice(RemoteDeviceDetails details) { }

        /// <summary>
        /// Reports the running discoverer's device as gone, as if it had been unplugged.
        /// </summary>
        public static void ReportDeviceGone()
        {
            // Read once into a local, so the null check and the invoke use the same value even if
            // StopDiscovery clears the field in between; the slot is not cleared, so calling this
            // twice reports the device gone twice.
            TestPluginDiscoverer running = _running;
            if (running != null)
            {
                running.DeviceDetached?.Invoke(running, new CustomDeviceDiscoveryEventArgs(running._device));
            }
        }
    }

    /// <summary>
    /// Management of the plug-in's device, answering from the device's state.
    /// </summary>
    public class TestPluginManagementInterface : BaseManagementInterface
    {
        private readonly IActiveDevice _device;

        public TestPluginManagementInterface(IActiveDevice activeDevice) : base(activeDevice)
        {
            _device = activeDevice;
        }

        public override bool CanDoInterfaceOperations { get { return true; } }

        public override bool GetDeviceInfo(out string devInfo)
        {
            // With this device's values this gives "Test plug-in device V1.203".
            devInfo = _device.Name + " " + _device.FirmwareRevision;
            return true;
        }
    }

    /// <summary>
    /// Reads the plug-in device's data block.
    /// </summary>
    public class TestPluginDataInterface : BaseDataInterface
    {
        private readonly TestPluginDevice _device;

        public TestPluginDataInterface(IActiveDevice activeDevice) : base(activeDevice)
        {
            // For any other device type the cast yields null, which makes CanDoInterfaceOperations
            // false and every read fail.
            _device = activeDevice as TestPluginDevice;
        }

        public override bool CanDoInterfaceOperations { get { return _device != null; } }

        public override bool ReadDeviceData(uint offset, uint length, out byte[] data)
        {
            data = null;
            // With the 11-byte block, offset 6 and length 5 passes (6 + 5 = 11) and returns
            // "-DATA", while offset 7 and length 5 fails (12 > 11). A zero length at a valid
            // offset returns an empty array and true.
            if (_device == null || offset + length > _device.Data.Length)
            {
                return false;
            }
            // The caller gets a new array, separate from the device's Data.
            data = new byte[length];
            Array.Copy(_device.Data, offset, data, 0, length);
            return true;
        }
    }
}
