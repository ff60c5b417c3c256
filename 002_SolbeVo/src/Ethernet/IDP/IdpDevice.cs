// SKELETON: signatures only, bodies to be written (IDP issue).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SolbeVo.Device_Discovery;

namespace SolbeVo.Ethernet.IDP
{
    public enum IdpOptionType : byte { IDP_OPTION_TYPE_DEV_INFO = 1, IDP_OPTION_TYPE_COMPATIBILITY_ID = 2 }
    public enum IdpReturnCode : byte { IDP_RC_SUCCESS = 0, IDP_RC_NEED_AUTH = 1 }
    public enum DeviceStatus : byte { DEVICE_STARTING, DEVICE_THREAD_LOOP, DEVICE_INITALIZING, DEVICE_BUFFERING, DEVICE_CC_MODULATING, DEVICE_STOPPING, DEVICE_RECORDING, DEVICE_ERROR, DEVICE_IDLE, DEVICE_PERIPHERAL_UPDATE, DEVICE_RESTART_APP, DEVICE_ATTENTION_REQUIRED }
    public enum IdpEIP4CCPUDeviceStatusCodes : byte { EIP4CCPU_STATUS_UNKNOWN, EIP4CCPU_STATUS_NORMAL, EIP4CCPU_STATUS_RECORDING_MOVIE, EIP4CCPU_STATUS_RECORDING_MOVIE_DATA_LOGGING, EIP4CCPU_STATUS_ERROR, EIP4CCPU_STATUS_REBOOTING, EIP4CCPU_STATUS_BUSY, EIP4CCPU_STATUS_DEVICE_NODE, EIP4CCPU_STATUS_VIEWER_APP, EIP4CCPU_STATUS_ATTENTION_REQUIRED, EIP4CCPU_STATUS_CHECK_DEVICE_STATUS, EIP4CCPU_STATUS_SERVICE_REQUIRED }
    public struct idp_compatibility_option_type { public uint compatibilityId; }
    public struct idp_option_type { public idp_compatibility_option_type compatibility; }
    public struct idp_discover_response_type { public idp_option_type opt; }

    public class IdpDevice : IActiveDevice
    {
        public class RemoteIdpDeviceDetails : RemoteDeviceDetails
        {
            public IPAddress IpAddress { get; set; }
            public bool UsesNAT { get; set; }
            public ushort ManagementPort { get; set; }
            public ushort ConfigurationPort { get; set; }
            public ushort FirmwarePort { get; set; }
            public ushort DataPort { get; set; }
            public bool IsPresent { get; set; }
            public bool IsDiscoveryMatch(RemoteIdpDeviceDetails details) { throw new NotImplementedException(); }
        }

        public static readonly object AtomicRequestLock = new object();
        public static List<idp_discover_response_type> IdpDiscoveryList = new List<idp_discover_response_type>();

        public IdpDevice(idp_discover_response_type response) { throw new NotImplementedException(); }
        public IdpDevice(idp_discover_response_type response, RemoteIdpDeviceDetails details) { throw new NotImplementedException(); }

        public byte[] MacAddress { get; private set; }
        public IPAddress StaticIpAddress { get; private set; }
        public IPAddress SubnetMask { get; private set; }
        public IPAddress GatewayIpAddress { get; private set; }
        public bool DhcpEnabled { get; private set; }
        public byte DeviceStatus { get; set; }
        public bool IsDeviceReachable { get; set; }
        public void CheckIsDeviceReachableInBackground() { throw new NotImplementedException(); }
        public void InvalidateDeviceReachability() { throw new NotImplementedException(); }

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
        public SytarexDeviceEndianness DeviceEndianness { get; private set; }
        public bool IsRemoteDevice { get; private set; }
        public RemoteDeviceDetails RemoteDetails { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler PriorityChanged;
        public bool IsSameDevice(IActiveDevice activeDevice) { throw new NotImplementedException(); }

        public static IdpReturnCode IdpClientRebootRequest(PhysicalAddress mac, IPAddress ip, int timeout, int port) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientRebootRequest(PhysicalAddress mac, IPAddress ip, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientRebootRequest(PhysicalAddress mac, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientAuthenticationRequest(PhysicalAddress mac, IPAddress ip, string user, string password, int timeout, int port) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientAuthenticationRequest(PhysicalAddress mac, IPAddress ip, string user, string password, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientAuthenticationRequest(PhysicalAddress mac, string user, string password, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientDeviceInfoRequest(PhysicalAddress mac, IPAddress ip, out string info, int timeout, int port) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientDeviceInfoRequest(PhysicalAddress mac, IPAddress ip, out string info, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientDeviceInfoRequest(PhysicalAddress mac, out string info, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientNetworkSettingRequest(PhysicalAddress mac, IPAddress ip, bool dhcp, IPAddress newIp, IPAddress mask, IPAddress gateway, int timeout, int port) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientNetworkSettingRequest(PhysicalAddress mac, IPAddress ip, bool dhcp, IPAddress newIp, IPAddress mask, IPAddress gateway, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientNetworkSettingRequest(PhysicalAddress mac, bool dhcp, IPAddress newIp, IPAddress mask, IPAddress gateway, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientPortStatisticsRequest(PhysicalAddress mac, IPAddress ip, byte portIndex, out uint tx, out uint rx, out uint err, int timeout, int port) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientPortStatisticsRequest(PhysicalAddress mac, IPAddress ip, byte portIndex, out uint tx, out uint rx, out uint err, int timeout) { throw new NotImplementedException(); }
        public static IdpReturnCode IdpClientPortStatisticsRequest(PhysicalAddress mac, byte portIndex, out uint tx, out uint rx, out uint err, int timeout) { throw new NotImplementedException(); }
        public static bool IdpClientDiscoverRequest(IPAddress ip, IdpOptionType option, int timeout, out idp_discover_response_type response, int port) { throw new NotImplementedException(); }
        public static bool IdpClientDiscoverRequest(IPAddress ip, IdpOptionType option, int timeout, out idp_discover_response_type response) { throw new NotImplementedException(); }
        public static bool IdpClientDiscoverRequest(IdpOptionType option, int timeout) { throw new NotImplementedException(); }
        public static Socket CreateRemoteDiscoverSocket() { throw new NotImplementedException(); }
        public static bool SendRemoteDiscoverRequest(Socket socket, IPAddress ip, IdpOptionType option, int port) { throw new NotImplementedException(); }
        public static bool SendRemoteDiscoverRequest(Socket socket, IPAddress ip, IdpOptionType option) { throw new NotImplementedException(); }
        public static bool ReceiveRemoteDiscoverResponse(Socket socket, IPAddress ip, IdpOptionType option, out idp_discover_response_type response) { throw new NotImplementedException(); }
    }
}
