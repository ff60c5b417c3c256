// SKELETON: signatures only, bodies to be written (USB issue).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;

namespace SolbeVo.Usb
{
    public static class SytarexUsb
    {
        public enum SytarexUsbDeviceStatus : byte { NORMAL, INVALID_TICK_TIMER_CONFIG, TASK_INITIALIZATION_ERROR, RESOURCE_ALLOCATION_ERROR, MEMORY_ALLOCATION_ERROR, INTERNAL_ERROR, OBJECT_ALLOCATION_ERROR, PROTOCOL_FIRMWARE_ERROR, PASSTHROUGH_MODE, INVALID_CONFIGURATION, HOST_COMMUNICATION_ERROR, UNAUTHORIZED_EXECUTION_ERROR }
        public delegate void SytarexUsbEventHandler(object sender, SytarexUsbEventArgs e);
        public class SytarexUsbEventArgs : EventArgs
        {
            public SytarexUsbDevice Device { get; private set; }
            public SytarexUsbEventArgs(SytarexUsbDevice device) { Device = device; }
        }
        public class SytarexUsbDevice : IActiveDevice
        {
            public IComparer<IActiveDevice> PriorityComparer { get; private set; }
            public object DeviceBusyLock { get; private set; }
            public string Name { get; private set; }
            public string Address { get; private set; }
            public byte FirmwareId1 { get; private set; }
            public byte FirmwareId2 { get; private set; }
            public byte MajorRevision { get; private set; }
            public byte MinorRevision { get; private set; }
            public byte BuildRevision { get; private set; }
            public byte CustomRevision { get; private set; }
            public byte BootloaderMajorRevision { get; private set; }
            public byte BootloaderMinorRevision { get; private set; }
            public byte BootloaderBuildRevision { get; private set; }
            public string FirmwareName { get; private set; }
            public string FirmwareRevision { get; private set; }
            public string BootloaderFirmwareRevision { get; private set; }
            public uint ProductId { get; private set; }
            public byte[] DeviceId { get; private set; }
            public uint CompatibleId { get; private set; }
            public byte[] SerialNumber { get; private set; }
            public byte[] HardwareId { get; private set; }
            public string AuthenticationUserName { get; set; }
            public string AuthenticationPassword { get; set; }
            public bool IsDeviceReachable { get; private set; }
            public SytarexDeviceEndianness DeviceEndianness { get; private set; }
            public bool IsRemoteDevice { get { return false; } }
            public RemoteDeviceDetails RemoteDetails { get { return null; } }
            public event PropertyChangedEventHandler PropertyChanged;
            public event EventHandler PriorityChanged;
            public bool IsSameDevice(IActiveDevice activeDevice) { throw new NotImplementedException(); }
        }

        public static event SytarexUsbEventHandler DeviceAttached;
        public static event SytarexUsbEventHandler DeviceDetached;
        public static event SytarexUsbEventHandler BootloaderAttached;
        public static event SytarexUsbEventHandler BootloaderDetached;

        public static void Initialize() { throw new NotImplementedException(); }
        public static void Stop() { throw new NotImplementedException(); }
        public static List<SytarexUsbDevice> GetConnectedDevices() { throw new NotImplementedException(); }
        public static List<SytarexUsbDevice> GetConnectedBootloaders() { throw new NotImplementedException(); }
        public static bool IsDeviceAtmelBootloader(SytarexUsbDevice device) { throw new NotImplementedException(); }
        public static bool ResetDevice(SytarexUsbDevice device, int timeout) { throw new NotImplementedException(); }
        public static bool ToggleDeviceMode(SytarexUsbDevice device, int timeout) { throw new NotImplementedException(); }
        public static bool GetDeviceStatus(SytarexUsbDevice device, out SytarexUsbDeviceStatus status, int timeout) { throw new NotImplementedException(); }
        public static bool GetDeviceInfo(SytarexUsbDevice device, out string devInfo, int timeout) { throw new NotImplementedException(); }
        public static bool PingCoProcessor(SytarexUsbDevice device, UInt16 pingTimeout, int timeout) { throw new NotImplementedException(); }
        public static bool GetCoProcessorComStatus(SytarexUsbDevice device, out bool comStatus, int timeout) { throw new NotImplementedException(); }
        public static bool GetNumInterfaces(SytarexUsbDevice device, out byte numInterfaces, int timeout) { throw new NotImplementedException(); }
        public static bool GetInterfaceName(SytarexUsbDevice device, byte ifc, out string name, int timeout) { throw new NotImplementedException(); }
        public static bool GetNetworkSettings(SytarexUsbDevice device, byte ifc, out bool dhcpEnabled, out IPAddress ipAddress, out IPAddress subnetMask, out IPAddress defaultGateway, int timeout) { throw new NotImplementedException(); }
        public static bool SetNetworkSettings(SytarexUsbDevice device, byte ifc, bool dhcpEnabled, IPAddress ipAddress, IPAddress subnetMask, IPAddress defaultGateway, out bool resetRequired, int timeout) { throw new NotImplementedException(); }
        public static bool GetCompatibilityId(SytarexUsbDevice device, out uint compatibilityId, int timeout) { throw new NotImplementedException(); }
        public static bool GetPortStatistics(SytarexUsbDevice device, byte portIndex, out uint txBytes, out uint rxBytes, out uint errBytes, int timeout) { throw new NotImplementedException(); }
        public static bool WriteDatabase(SytarexUsbDevice device, byte[] data, uint offset, uint length, int timeout, uint elementSize) { throw new NotImplementedException(); }
        public static bool ReadDatabase(SytarexUsbDevice device, out byte[] data, uint offset, uint length, int timeout, uint elementSize) { throw new NotImplementedException(); }
        public static bool WriteDeviceConfig(SytarexUsbDevice device, byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
        public static bool ReadDeviceConfig(SytarexUsbDevice device, out byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
        public static bool WriteCoProcConfig(SytarexUsbDevice device, byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
        public static bool ReadCoProcConfig(SytarexUsbDevice device, out byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
        public static bool InvalidateNetworkParameters(SytarexUsbDevice device, int timeout) { throw new NotImplementedException(); }
        public static bool WriteDeviceFirmware(SytarexUsbDevice device, string fwFilePath, SytarexFirmwareTypes fwType, int timeout, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
        public static bool UpdateCoProcFirmware(SytarexUsbDevice device, string fwFilePath, int timeout, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
        public static bool StartApplication(SytarexUsbDevice device) { throw new NotImplementedException(); }
        public static bool AtmelDfuUpdateFirmware(SytarexUsbDevice device, string fwFilePath, Action<int, string> progress, Func<bool> isCancelled) { throw new NotImplementedException(); }
    }
}
