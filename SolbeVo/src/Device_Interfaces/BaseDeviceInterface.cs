using System;
using System.ComponentModel;
using SolbeVo.Device_Discovery;

namespace SolbeVo.Device_Interfaces
{
    /// <summary>
    /// Connection state of an interface. The connected state goes by several names in the
    /// interfaces; they are all ONLINE, the only state SytarexOnlineDevice keeps an interface on.
    /// </summary>
    public enum InterfaceConnectionStatus
    {
        NotConnected = 0,
        ONLINE = 1,
        Connected = ONLINE,
        DEVICE_CONNECTED = ONLINE,
        ConnectionActive = ONLINE,
        Ready = ONLINE,
        Busy = 2
    }

    /// <summary>
    /// Kind of firmware image given to a firmware interface.
    /// </summary>
    public enum SytarexFirmwareTypes
    {
        APPLICATION = 0,
        BOOTLOADER
    }

    /// <summary>
    /// Common part of the management, data, configuration and firmware interfaces: the device
    /// path an interface works on, its connection state, progress reports and cancellation.
    /// </summary>
    public class BaseDeviceInterface
    {
        private readonly IActiveDevice _interfaceDevice;

        /// <summary>
        /// Raised by long operations with the percentage done and a status text as UserState.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Raised when the interface's state changed, so its owner selects its interfaces again.
        /// </summary>
        public event EventHandler InterfaceUpdated;

        /// <summary>
        /// A null device makes the placeholder interface, which is never ONLINE.
        /// </summary>
        public BaseDeviceInterface(IActiveDevice activeDevice)
        {
            _interfaceDevice = activeDevice;
        }

        /// <summary>
        /// Indicates whether this interface performs actual operations.
        /// </summary>
        public virtual bool CanDoInterfaceOperations
        {
            get { return false; }
        }

        /// <summary>
        /// Indicates whether the device path is reachable.
        /// </summary>
        public bool IsDeviceReachable
        {
            get { return _interfaceDevice != null && _interfaceDevice.IsDeviceReachable; }
        }

        /// <summary>
        /// Set by a caller to stop the running operation at its next check; the caller clears it
        /// before the next operation.
        /// </summary>
        public bool IsOperationCancelled { get; set; }

        /// <summary>
        /// ONLINE when a reachable device path is held and the interface can do operations.
        /// </summary>
        public virtual InterfaceConnectionStatus GetConnectionStatus()
        {
            if (IsDeviceReachable && CanDoInterfaceOperations)
            {
                return InterfaceConnectionStatus.ONLINE;
            }
            return InterfaceConnectionStatus.NotConnected;
        }

        protected void RaiseInterfaceUpdated()
        {
            InterfaceUpdated?.Invoke(this, EventArgs.Empty);
        }

        protected void ReportProgressChanged(int progress, string message)
        {
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(progress, message));
        }

        protected bool CheckIsOperationCancelled()
        {
            return IsOperationCancelled;
        }
    }

    /// <summary>
    /// Management operations. The placeholder answers false to each.
    /// </summary>
    public class BaseManagementInterface : BaseDeviceInterface
    {
        public BaseManagementInterface(IActiveDevice activeDevice) : base(activeDevice) { }

        public virtual bool SupportsNetworkSettings { get { return false; } }

        public virtual bool ResetDevice() { return false; }

        public virtual bool ToggleDeviceMode() { return false; }

        public virtual bool GetDeviceStatus(out SytarexDeviceStatus status)
        {
            status = SytarexDeviceStatus.UNKNOWN;
            return false;
        }

        public virtual bool GetDeviceInfo(out string devInfo)
        {
            devInfo = null;
            return false;
        }

        public virtual bool PingCoprocessor(UInt16 pingTimeout) { return false; }

        public virtual bool GetCoprocessorComStatus(out bool comStatus)
        {
            comStatus = false;
            return false;
        }

        public virtual bool GetNumInterfaces(out byte numInterfaces)
        {
            numInterfaces = 0;
            return false;
        }

        public virtual bool GetInterfaceName(byte ifc, out string name)
        {
            name = null;
            return false;
        }

        public virtual bool GetNetworkSettings(out bool dhcpEnabled, out System.Net.IPAddress ipAddress, out System.Net.IPAddress subnetMask, out System.Net.IPAddress defaultGateway)
        {
            return GetNetworkSettings(0, out dhcpEnabled, out ipAddress, out subnetMask, out defaultGateway);
        }

        public virtual bool GetNetworkSettings(byte ifc, out bool dhcpEnabled, out System.Net.IPAddress ipAddress, out System.Net.IPAddress subnetMask, out System.Net.IPAddress defaultGateway)
        {
            dhcpEnabled = false;
            ipAddress = null;
            subnetMask = null;
            defaultGateway = null;
            return false;
        }

        public virtual bool SetNetworkSettings(bool dhcpEnabled, System.Net.IPAddress ipAddress, System.Net.IPAddress subnetMask, System.Net.IPAddress defaultGateway)
        {
            bool resetRequired;
            return SetNetworkSettings(0, dhcpEnabled, ipAddress, subnetMask, defaultGateway, out resetRequired);
        }

        public virtual bool SetNetworkSettings(byte ifc, bool dhcpEnabled, System.Net.IPAddress ipAddress, System.Net.IPAddress subnetMask, System.Net.IPAddress defaultGateway, out bool resetRequired)
        {
            resetRequired = false;
            return false;
        }

        public virtual bool GetCompatibilityId(out uint compatibilityId)
        {
            compatibilityId = 0;
            return false;
        }

        public virtual bool GetPortStatistics(byte portIndex, out UInt32 txBytes, out UInt32 rxBytes, out UInt32 errBytes)
        {
            txBytes = 0;
            rxBytes = 0;
            errBytes = 0;
            return false;
        }
    }

    /// <summary>
    /// Device data (database) reads and writes. The placeholder answers false to each.
    /// </summary>
    public class BaseDataInterface : BaseDeviceInterface
    {
        public BaseDataInterface(IActiveDevice activeDevice) : base(activeDevice) { }

        public virtual bool WriteDeviceData(UInt32 offset, UInt32 length, byte[] data) { return false; }

        public virtual bool ReadDeviceData(UInt32 offset, UInt32 length, out byte[] data)
        {
            data = null;
            return false;
        }
    }

    /// <summary>
    /// Device and coprocessor configuration. The placeholder answers false to each.
    /// </summary>
    public class BaseConfigurationInterface : BaseDeviceInterface
    {
        public BaseConfigurationInterface(IActiveDevice activeDevice) : base(activeDevice) { }

        /// <summary>
        /// Whether configuration is kept as named files; otherwise the path forms use the buffer
        /// forms.
        /// </summary>
        public virtual bool SupportsFiles { get { return false; } }

        public virtual bool WriteDeviceConfiguration(byte[] configBuf) { return false; }

        public virtual bool ReadDeviceConfiguration(out byte[] configBuf)
        {
            configBuf = null;
            return false;
        }

        public virtual bool WriteDeviceConfiguration(string configFilePath, byte[] configBuf)
        {
            return WriteDeviceConfiguration(configBuf);
        }

        public virtual bool ReadDeviceConfiguration(string configFilePath, out byte[] configBuf)
        {
            return ReadDeviceConfiguration(out configBuf);
        }

        public virtual bool WriteCoprocessorConfiguration(byte[] configBuf) { return false; }

        public virtual bool ReadCoprocessorConfiguration(out byte[] configBuf)
        {
            configBuf = null;
            return false;
        }

        public virtual bool InvalidateNetworkParameters() { return false; }
    }

    /// <summary>
    /// Device and coprocessor firmware updates. The placeholder answers false to each.
    /// </summary>
    public class BaseFirmwareInterface : BaseDeviceInterface
    {
        public BaseFirmwareInterface(IActiveDevice activeDevice) : base(activeDevice) { }

        /// <summary>
        /// Whether the firmware goes to a named file on the device; otherwise the destination is
        /// not used.
        /// </summary>
        public virtual bool SupportsDestinationFiles { get { return false; } }

        public virtual bool UpdateDeviceFirmware(string fwFilePath, SytarexFirmwareTypes fwType) { return false; }

        public virtual bool UpdateDeviceFirmware(string destFwFilePath, string srcFwFilePath, SytarexFirmwareTypes fwType)
        {
            return UpdateDeviceFirmware(srcFwFilePath, fwType);
        }

        public virtual bool UpdateCoprocessorFirmware(string fwFilePath, SytarexFirmwareTypes fwType) { return false; }
    }
}
