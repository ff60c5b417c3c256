using System;
using System.Net;
using SolbeVo.Device_Interfaces;
using SolbeVo.Usb;
using SolbeVo.Device_Discovery;

namespace SolbeVo.Device_Interfaces.USB
{
    // Management interfaces.

    /// <summary>
    /// Management interface for the SYTAREX over USB devices.
    /// </summary>
    public class SytarexUsbManagementInterface : BaseManagementInterface
    {
        /// <summary>
        /// Kept as the concrete device type so its busy lock and protocol helpers can be reached
        /// without casts.
        /// </summary>
        protected SytarexUsb.SytarexUsbDevice _activeDevice;
        /// <summary>
        /// Indicates whether the interface is ready to perform operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return true; } }

        public SytarexUsbManagementInterface(SytarexUsb.SytarexUsbDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Resets the target device.
        /// </summary>
        /// <returns>TRUE if device resets - FALSE otherwise.</returns>
        public override bool ResetDevice()
        {
            bool result = false;
            // Every operation first checks for a connected device and returns false without
            // touching the bus when there is none.
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                // The device busy lock serialises all transfers to one device across every
                // interface object built on it. Without it, interleaved requests from the
                // management, data, configuration and firmware interfaces could corrupt each
                // other.
                lock (_activeDevice.DeviceBusyLock)
                {
                    // 2000 is the per-request timeout passed to the USB layer, and the same value
                    // is used throughout this file.
                    result = SytarexUsb.ResetDevice(_activeDevice, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Toggles the device between application and bootloader mode.
        /// </summary>
        /// <returns>TRUE if toggle performed - FALSE otherwise.</returns>
        public override bool ToggleDeviceMode()
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.ToggleDeviceMode(_activeDevice, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the device's status.
        /// </summary>
        /// <param name="status">Current device status on success.</param>
        /// <returns>TRUE if status obtained - FALSE otherwise.</returns>
        public override bool GetDeviceStatus(out SytarexDeviceStatus status)
        {
            bool result = false;
            // Stays INVALID when the device is not connected, when the read fails, or when the
            // device reports a code not listed below.
            status = SytarexDeviceStatus.INVALID;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                SytarexUsb.SytarexUsbDeviceStatus usbStatus;
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetDeviceStatus(_activeDevice, out usbStatus, 2000);
                    if (result)
                    {
                        // Several low-level startup failures collapse into INITIALIZATION_ERROR,
                        // so callers cannot tell which one occurred.
                        switch (usbStatus)
                        {
                            case SytarexUsb.SytarexUsbDeviceStatus.NORMAL:
                                status = SytarexDeviceStatus.NORMAL;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.INVALID_TICK_TIMER_CONFIG:
                            case SytarexUsb.SytarexUsbDeviceStatus.TASK_INITIALIZATION_ERROR:
                            case SytarexUsb.SytarexUsbDeviceStatus.RESOURCE_ALLOCATION_ERROR:
                            case SytarexUsb.SytarexUsbDeviceStatus.MEMORY_ALLOCATION_ERROR:
                            case SytarexUsb.SytarexUsbDeviceStatus.INTERNAL_ERROR:
                                status = SytarexDeviceStatus.INITIALIZATION_ERROR;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.OBJECT_ALLOCATION_ERROR:
                                status = SytarexDeviceStatus.INTEGRITY_ERROR;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.PROTOCOL_FIRMWARE_ERROR:
                                status = SytarexDeviceStatus.PROTOCOL_ERROR;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.PASSTHROUGH_MODE:
                                status = SytarexDeviceStatus.PASSTHROUGH_MODE;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.INVALID_CONFIGURATION:
                                status = SytarexDeviceStatus.INVALID_CONFIG;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.HOST_COMMUNICATION_ERROR:
                                status = SytarexDeviceStatus.COMUNICATION_ERROR;
                                break;
                            case SytarexUsb.SytarexUsbDeviceStatus.UNAUTHORIZED_EXECUTION_ERROR:
                                status = SytarexDeviceStatus.UNAUTHORIZED_EXECUTION_ERROR;
                                break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains the device-specific information.
        /// </summary>
        /// <param name="devInfo">Device information string on success.</param>
        /// <returns>TRUE if successful - FALSE otherwise.</returns>
        public override bool GetDeviceInfo(out string devInfo)
        {
            bool result = false;
            devInfo = null;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetDeviceInfo(_activeDevice, out devInfo, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Pings the device coprocessor.
        /// </summary>
        /// <returns>TRUE if communication good - FALSE otherwise.</returns>
        public override bool PingCoprocessor(UInt16 pingTimeout)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    // The second timeout is three times the ping timeout, for example 1500 for a
                    // 500 ping. The arithmetic is done in int, so a large UInt16 value does not
                    // wrap.
                    result = SytarexUsb.PingCoProcessor(_activeDevice, pingTimeout, (pingTimeout * 3));
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains the communication status with the coprocessor.
        /// </summary>
        /// <param name="comStatus">TRUE if device coprocessor communication active - FALSE otherwise.</param>
        /// <returns>TRUE if status read ok - FALSE otherwise.</returns>
        public override bool GetCoprocessorComStatus(out bool comStatus)
        {
            bool result = false;
            comStatus = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetCoProcessorComStatus(_activeDevice, out comStatus, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains the number of available network interfaces.
        /// </summary>
        /// <param name="numInterfaces">Number of available network interfaces on success.</param>
        /// <returns>TRUE if value read ok - FALSE otherwise.</returns>
        public override bool GetNumInterfaces(out byte numInterfaces)
        {
            bool result = false;
            numInterfaces = 0;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetNumInterfaces(_activeDevice, out numInterfaces, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains the device network configuration.
        /// </summary>
        /// <param name="dhcpEnabled">TRUE if using DHCP - FALSE if using static configuration.</param>
        /// <param name="ipAddress">The device network IP address.</param>
        /// <param name="subnetMask">The device network subnet mask.</param>
        /// <param name="defaultGateway">The device network default gateway.</param>
        /// <returns>TRUE if configured - FALSE otherwise.</returns>
        public override bool GetNetworkSettings(out bool dhcpEnabled, out IPAddress ipAddress, out IPAddress subnetMask, out IPAddress defaultGateway)
        {
            // The overloads without an index always act on interface 0.
            return GetNetworkSettings(0, out dhcpEnabled, out ipAddress, out subnetMask, out defaultGateway);
        }

        /// <summary>
        /// Obtains network settings for the given interface.
        /// </summary>
        /// <param name="ifc">Interface index to configure.</param>
        /// <param name="dhcpEnabled">TRUE if using DHCP - FALSE if using static configuration.</param>
        /// <param name="ipAddress">The device network IP address.</param>
        /// <param name="subnetMask">The device network subnet mask.</param>
        /// <param name="defaultGateway">The device network default gateway.</param>
        /// <returns>TRUE if configured - FALSE otherwise.</returns>
        public override bool GetNetworkSettings(byte ifc, out bool dhcpEnabled, out IPAddress ipAddress, out IPAddress subnetMask, out IPAddress defaultGateway)
        {
            bool result = false;
            dhcpEnabled = false;
            ipAddress = null;
            subnetMask = null;
            defaultGateway = null;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetNetworkSettings(_activeDevice, ifc, out dhcpEnabled, out ipAddress, out subnetMask, out defaultGateway, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Sets network settings on the first interface.
        /// </summary>
        /// <param name="dhcpEnabled">TRUE to use DHCP - FALSE to use static configuration.</param>
        /// <param name="ipAddress">The desired device IP address (ignored if DHCP).</param>
        /// <param name="subnetMask">The desired device subnet mask (ignored if DHCP).</param>
        /// <param name="defaultGateway">The desired device default gateway (ignored if DHCP).</param>
        /// <returns>TRUE if the configuration succeeded - FALSE otherwise.</returns>
        public override bool SetNetworkSettings(bool dhcpEnabled, IPAddress ipAddress, IPAddress subnetMask, IPAddress defaultGateway)
        {
            bool resetRequired;
            // The reset-required flag from the device is dropped here, so callers of this overload
            // cannot learn whether a reset is needed for the change to apply.
            return SetNetworkSettings(0, dhcpEnabled, ipAddress, subnetMask, defaultGateway, out resetRequired);
        }

        /// <summary>
        /// Sets network configuration on the given interface.
        /// </summary>
        /// <param name="ifc">Interface index to configure.</param>
        /// <param name="dhcpEnabled">TRUE to use DHCP - FALSE to use static configuration.</param>
        /// <param name="ipAddress">The desired device IP address (ignored if DHCP).</param>
        /// <param name="subnetMask">The desired device subnet mask (ignored if DHCP).</param>
        /// <param name="defaultGateway">The desired device default gateway (ignore if DHCP).</param>
        /// <param name="resetRequired">TRUE to require device reset after configuration - FALSE otherwise.</param>
        /// <returns>TRUE if the configuration succeeded - FALSE otherwise.</returns>
        public override bool SetNetworkSettings(byte ifc, bool dhcpEnabled, IPAddress ipAddress, IPAddress subnetMask, IPAddress defaultGateway, out bool resetRequired)
        {
            bool result = false;
            resetRequired = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.SetNetworkSettings(_activeDevice, ifc, dhcpEnabled, ipAddress, subnetMask, defaultGateway, out resetRequired, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains the name of the given interface.
        /// </summary>
        /// <param name="ifc">Interface index to read.</param>
        /// <param name="name">The name of the given interface on success.</param>
        public override bool GetInterfaceName(byte ifc, out string name)
        {
            bool result = false;
            name = null;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetInterfaceName(_activeDevice, ifc, out name, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains the compatibility ID for the active device.
        /// </summary>
        /// <param name="compatibilityId">The returned compatibility ID on success.</param>
        /// <returns>TRUE if obtained - FALSE otherwise.</returns>
        public override bool GetCompatibilityId(out UInt32 compatibilityId)
        {
            bool result = false;
            compatibilityId = 0;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetCompatibilityId(_activeDevice, out compatibilityId, 2000);
                }
            }
            return result;
        }

        /// <summary>
        /// Obtains network statistics for the given port on the active device.
        /// </summary>
        /// <param name="portIndex">Target port index - zero based.</param>
        /// <param name="txBytes">Number of transmitted bytes on success.</param>
        /// <param name="rxBytes">Number of received bytes on success.</param>
        /// <param name="errBytes">Number of error bytes on success.</param>
        /// <returns>TRUE if obtained - FALSE otherwise.</returns>
        public override bool GetPortStatistics(byte portIndex, out UInt32 txBytes, out UInt32 rxBytes, out UInt32 errBytes)
        {
            bool result = false;
            txBytes = 0;
            rxBytes = 0;
            errBytes = 0;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.GetPortStatistics(_activeDevice, portIndex, out txBytes, out rxBytes, out errBytes, 2000);
                }
            }
            return result;
        }
    }

    // Data interfaces.

    /// <summary>
    /// Data interface the SYTAREX over USB devices.
    /// </summary>
    public class SytarexUsbDataInterface : BaseDataInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;
        /// <summary>
        /// Indicates whether the interface is ready to perform operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return true; } }

        /// <summary>
        /// Products at 0x3000 and above use 2-byte data elements, except 0x3009, 0x3011 and 0x3012.
        /// Everything else, and a null device, uses 1 byte. A new product id at or above 0x3000
        /// gets 2 unless it is added to the exclusions.
        /// </summary>
        private UInt32 DataElementSize { get { return (_activeDevice != null && _activeDevice.ProductId >= 0x3000 && _activeDevice.ProductId != 0x3009 && _activeDevice.ProductId != 0x3011 && _activeDevice.ProductId != 0x3012 ? (UInt32)2 : (UInt32)1); } }

        public SytarexUsbDataInterface(SytarexUsb.SytarexUsbDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Writes data to the target device.
        /// </summary>
        /// <param name="offset">Device data base address offset to start writing to.</param>
        /// <param name="length">Length of the data to write.</param>
        /// <param name="data">Data to write to the database.</param>
        /// <returns>TRUE if the write operation succeeds; FALSE otherwise.</returns>
        public override bool WriteDeviceData(UInt32 offset, UInt32 length, byte[] data)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    // Offset and length are passed through unchanged together with the element
                    // size, which the USB layer uses to interpret them.
                    result = SytarexUsb.WriteDatabase(_activeDevice, data, offset, length, 2000, DataElementSize);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads data from the target device.
        /// </summary>
        /// <param name="offset">Device data base address offset to start reading from.</param>
        /// <param name="length">Length of data to read.</param>
        /// <param name="data">Read data on success.</param>
        /// <returns>TRUE if the read operation succeeds; FALSE otherwise.</returns>
        public override bool ReadDeviceData(UInt32 offset, UInt32 length, out byte[] data)
        {
            bool result = false;
            data = null;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.ReadDatabase(_activeDevice, out data, offset, length, 2000, DataElementSize);
                }
            }
            return result;
        }
    }

    // Configuration interfaces.

    /// <summary>
    /// Configuration interface the SYTAREX over USB devices.
    /// </summary>
    public class SytarexUsbConfigurationInterface : BaseConfigurationInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;
        /// <summary>
        /// Indicates whether the interface is ready to perform operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return true; } }

        public SytarexUsbConfigurationInterface(SytarexUsb.SytarexUsbDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Writes device configuration to the target device.
        /// </summary>
        /// <param name="configBuf">The configuration to write.</param>
        /// <returns>TRUE if the configuration succeeded - FALSE otherwise.</returns>
        public override bool WriteDeviceConfiguration(byte[] configBuf)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    // Progress and cancellation callbacks from the base class are passed down, so
                    // a long transfer can report progress and stop early while it holds the busy
                    // lock.
                    result = SytarexUsb.WriteDeviceConfig(_activeDevice, configBuf, 2000, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads device configuration from the target device.
        /// </summary>
        /// <param name="configBuf">The device's configuration read on success.</param>
        /// <returns>TRUE if the read operation succeeds - FALSE otherwise.</returns>
        public override bool ReadDeviceConfiguration(out byte[] configBuf)
        {
            bool result = false;
            configBuf = null;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.ReadDeviceConfig(_activeDevice, out configBuf, 2000, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes coprocessor configuration to the target device.
        /// </summary>
        /// <param name="configBuf">The configuration to write.</param>
        /// <returns>TRUE if the configuration succeeded - FALSE otherwise.</returns>
        public override bool WriteCoprocessorConfiguration(byte[] configBuf)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.WriteCoProcConfig(_activeDevice, configBuf, 2000, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads coprocessor configuration from the target device.
        /// </summary>
        /// <param name="configBuf">The device's coprocessor configuration read on success.</param>
        /// <returns>TRUE if the read operation succeeds - FALSE otherwise.</returns>
        public override bool ReadCoprocessorConfiguration(out byte[] configBuf)
        {
            bool result = false;
            configBuf = null;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.ReadCoProcConfig(_activeDevice, out configBuf, 2000, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }

        /// <summary>
        /// Invalidates the device's network parameters.
        /// </summary>
        /// <returns>TRUE if the operation succeeds - FALSE otherwise.</returns>
        public override bool InvalidateNetworkParameters()
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.InvalidateNetworkParameters(_activeDevice, 2000);
                }
            }
            return result;
        }
    }

    // Firmware interfaces.

    /// <summary>
    /// Firmware interface the SYTAREX over USB devices.
    /// </summary>
    public class SytarexUsbFirmwareInterface : BaseFirmwareInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;
        /// <summary>
        /// Indicates whether the interface is ready to perform operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return true; } }

        public SytarexUsbFirmwareInterface(SytarexUsb.SytarexUsbDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Updates the device's firmware.
        /// </summary>
        /// <param name="fwFilePath">Image file path.</param>
        /// <param name="fwType">The type of firmware to update.</param>
        /// <returns>TRUE if update successful - FALSE otherwise.</returns>
        public override bool UpdateDeviceFirmware(string fwFilePath, SytarexFirmwareTypes fwType)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    result = SytarexUsb.WriteDeviceFirmware(_activeDevice, fwFilePath, fwType, 2000, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }

        /// <summary>
        /// Updates the attached device's embedded controller firmware.
        /// </summary>
        /// <param name="fwFilePath">Image file path.</param>
        /// <param name="fwType">The type of firmware to update.</param>
        /// <returns>TRUE if update successful - FALSE otherwise.</returns>
        public override bool UpdateCoprocessorFirmware(string fwFilePath, SytarexFirmwareTypes fwType)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    // The firmware type is not forwarded here, so every coprocessor update goes
                    // through the same path whatever fwType says.
                    result = SytarexUsb.UpdateCoProcFirmware(_activeDevice, fwFilePath, 2000, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Management interface for the Atmel DFU devices.
    /// </summary>
    public class AtmelDfuManagementInterface : BaseManagementInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;
        /// <summary>
        /// Indicates whether the interface is ready to perform operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return true; } }

        public AtmelDfuManagementInterface(SytarexUsb.SytarexUsbDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Starts the device application mode.
        /// </summary>
        /// <returns>TRUE if start performed - FALSE otherwise.</returns>
        public override bool ToggleDeviceMode()
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    // In the DFU bootloader this only starts the application. It does not toggle
                    // in both directions, and no timeout is passed.
                    result = SytarexUsb.StartApplication(_activeDevice);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Firmware interface the Atmel DFU devices.
    /// </summary>
    public class AtmelDfuFirmwareInterface : BaseFirmwareInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;
        /// <summary>
        /// Indicates whether the interface is ready to perform operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return true; } }

        public AtmelDfuFirmwareInterface(SytarexUsb.SytarexUsbDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Updates the device's firmware.
        /// </summary>
        /// <param name="fwFilePath">Image file path.</param>
        /// <param name="fwType">The type of firmware to update.</param>
        /// <returns>TRUE if update successful - FALSE otherwise.</returns>
        public override bool UpdateDeviceFirmware(string fwFilePath, SytarexFirmwareTypes fwType)
        {
            bool result = false;
            if (GetConnectionStatus() == InterfaceConnectionStatus.DEVICE_CONNECTED)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    // Goes through the Atmel DFU path with no timeout argument. fwType is accepted
                    // but not forwarded.
                    result = SytarexUsb.AtmelDfuUpdateFirmware(_activeDevice, fwFilePath, ReportProgressChanged, CheckIsOperationCancelled);
                }
            }
            return result;
        }
    }


}
