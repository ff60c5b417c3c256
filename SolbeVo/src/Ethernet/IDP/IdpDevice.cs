using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using SolbeVo.Device_Discovery;

namespace SolbeVo.Ethernet.IDP
{
    /// <summary>What a discover response carries after the device's network settings</summary>
    public enum IdpOptionType : byte
    {
        IDP_OPTION_TYPE_DEV_INFO = 1,
        IDP_OPTION_TYPE_COMPATIBILITY_ID = 2
    }

    /// <summary>Return codes of IDP requests. IDP_RC_NO_RESPONSE is the client's own: no answer came in time.</summary>
    public enum IdpReturnCode : byte
    {
        IDP_RC_SUCCESS = 0,
        IDP_RC_NEED_AUTH = 1,
        IDP_RC_INVALID_REQUEST = 2,
        IDP_RC_NO_RESPONSE = 0xFF
    }

    /// <summary>Status codes of an IDP device, as its discover response reports them</summary>
    public enum DeviceStatus : byte { DEVICE_STARTING, DEVICE_THREAD_LOOP, DEVICE_INITALIZING, DEVICE_BUFFERING, DEVICE_CC_MODULATING, DEVICE_STOPPING, DEVICE_RECORDING, DEVICE_ERROR, DEVICE_IDLE, DEVICE_PERIPHERAL_UPDATE, DEVICE_RESTART_APP, DEVICE_ATTENTION_REQUIRED }

    /// <summary>Status codes of the EIP4CCPU model, which has its own set</summary>
    public enum IdpEIP4CCPUDeviceStatusCodes : byte { EIP4CCPU_STATUS_UNKNOWN, EIP4CCPU_STATUS_NORMAL, EIP4CCPU_STATUS_RECORDING_MOVIE, EIP4CCPU_STATUS_RECORDING_MOVIE_DATA_LOGGING, EIP4CCPU_STATUS_ERROR, EIP4CCPU_STATUS_REBOOTING, EIP4CCPU_STATUS_BUSY, EIP4CCPU_STATUS_DEVICE_NODE, EIP4CCPU_STATUS_VIEWER_APP, EIP4CCPU_STATUS_ATTENTION_REQUIRED, EIP4CCPU_STATUS_CHECK_DEVICE_STATUS, EIP4CCPU_STATUS_SERVICE_REQUIRED }

    /// <summary>Identity, revisions and status of a device (the device-info discover option)</summary>
    public struct idp_dev_info_option_type
    {
        public uint productId;
        public uint compatibilityId;
        public byte deviceStatus;
        public byte firmwareId1, firmwareId2;
        public byte majorRevision, minorRevision, buildRevision, customRevision;
        public byte bootloaderMajorRevision, bootloaderMinorRevision, bootloaderBuildRevision;
        public byte[] deviceId, serialNumber, hardwareId;
        public string name;
    }

    /// <summary>The compatibility id discover option</summary>
    public struct idp_compatibility_option_type
    {
        public uint compatibilityId;
    }

    /// <summary>The option part of a discover response; only the requested option is filled</summary>
    public struct idp_option_type
    {
        public idp_dev_info_option_type devInfo;
        public idp_compatibility_option_type compatibility;
    }

    /// <summary>A device's answer to a discover request</summary>
    public struct idp_discover_response_type
    {
        public byte[] macAddress;
        public IPAddress ipAddress, subnetMask, gatewayAddress;
        public bool dhcpEnabled;
        public IdpOptionType option;
        public idp_option_type opt;
    }

    /// <summary>A network device found by an IDP discover, or registered by a caller as remote</summary>
    public partial class IdpDevice : IActiveDevice
    {
        /// <summary>Where a caller reaches a device that discovery cannot find on the local network</summary>
        public class RemoteIdpDeviceDetails : RemoteDeviceDetails
        {
            public IPAddress IpAddress { get; set; }
            /// <summary>Whether the device sits behind NAT and is reached on the ports below instead of the defaults</summary>
            public bool UsesNAT { get; set; }
            public ushort ManagementPort { get; set; }
            public ushort ConfigurationPort { get; set; }
            public ushort FirmwarePort { get; set; }
            public ushort DataPort { get; set; }
            /// <summary>Whether the device answered since it was registered or last went missing</summary>
            public bool IsPresent { get; set; }

            /// <summary>Whether both details send discovers to the same place</summary>
            public bool IsDiscoveryMatch(RemoteIdpDeviceDetails details)
            {
                return details != null && Equals(IpAddress, details.IpAddress) && UsesNAT == details.UsesNAT &&
                    (!UsesNAT || ManagementPort == details.ManagementPort);
            }
        }

        /// <summary>Milliseconds a reachability check waits for each of its discovers</summary>
        private const int REACHABILITY_TIMEOUT = 1000;
        private const int REACHABILITY_ATTEMPTS = 2;

        /// <summary>Reachable paths first, then local before remote</summary>
        private static readonly IComparer<IActiveDevice> PRIORITY_COMPARER = Comparer<IActiveDevice>.Create(
            (x, y) => Rank(x).CompareTo(Rank(y)));

        private bool _isDeviceReachable;
        private int _reachabilityCheckRunning;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler PriorityChanged;

        /// <summary>Builds a local device from its device-info discover response</summary>
        public IdpDevice(idp_discover_response_type response) : this(response, null) { }

        /// <summary>Builds a device from its device-info discover response; with details it is a remote device</summary>
        public IdpDevice(idp_discover_response_type response, RemoteIdpDeviceDetails details)
        {
            idp_dev_info_option_type info = response.opt.devInfo;
            MacAddress = response.macAddress;
            StaticIpAddress = response.ipAddress;
            SubnetMask = response.subnetMask;
            GatewayIpAddress = response.gatewayAddress;
            DhcpEnabled = response.dhcpEnabled;
            ProductId = info.productId;
            CompatibleId = info.compatibilityId;
            DeviceId = info.deviceId;
            SerialNumber = info.serialNumber;
            HardwareId = info.hardwareId;
            Name = info.name;
            DeviceStatus = info.deviceStatus;
            FirmwareId1 = info.firmwareId1;
            FirmwareId2 = info.firmwareId2;
            MajorRevision = info.majorRevision;
            MinorRevision = info.minorRevision;
            BuildRevision = info.buildRevision;
            CustomRevision = info.customRevision;
            BootloaderMajorRevision = info.bootloaderMajorRevision;
            BootloaderMinorRevision = info.bootloaderMinorRevision;
            BootloaderBuildRevision = info.bootloaderBuildRevision;
            FirmwareName = SytarexOnlineDevice.GetMSFirmwareProtocolString(FirmwareId1, FirmwareId2);
            FirmwareRevision = SytarexOnlineDevice.GetFirmwareRevisionString(MajorRevision, MinorRevision, BuildRevision, CustomRevision);
            BootloaderFirmwareRevision = SytarexOnlineDevice.GetFirmwareRevisionString(BootloaderMajorRevision, BootloaderMinorRevision, BootloaderBuildRevision);
            DeviceEndianness = SytarexDeviceEndianness.ENDIAN_LITTLE;
            IsRemoteDevice = details != null;
            RemoteDetails = details;
            Address = details == null ? Convert.ToString(StaticIpAddress) :
                details.UsesNAT ? details.IpAddress + ":" + details.ManagementPort : Convert.ToString(details.IpAddress);
            PriorityComparer = PRIORITY_COMPARER;
            DeviceBusyLock = new object();
        }

        public byte[] MacAddress { get; private set; }
        public IPAddress StaticIpAddress { get; private set; }
        public IPAddress SubnetMask { get; private set; }
        public IPAddress GatewayIpAddress { get; private set; }
        public bool DhcpEnabled { get; private set; }

        /// <summary>The raw status code from the latest discover response; see DeviceStatus and IdpEIP4CCPUDeviceStatusCodes</summary>
        public byte DeviceStatus { get; set; }

        /// <summary>Whether the device answers at its own address (a remote one, at its registered details)</summary>
        public bool IsDeviceReachable
        {
            get { return _isDeviceReachable; }
            set
            {
                if (_isDeviceReachable != value)
                {
                    _isDeviceReachable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsDeviceReachable"));
                    PriorityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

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

        /// <summary>
        /// Asks the device with a directed discover, on a background thread, and sets
        /// IsDeviceReachable from the answer. A check already running is not started twice.
        /// </summary>
        public void CheckIsDeviceReachableInBackground()
        {
            if (Interlocked.CompareExchange(ref _reachabilityCheckRunning, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    RemoteIdpDeviceDetails remote = RemoteDetails as RemoteIdpDeviceDetails;
                    idp_discover_response_type response;
                    bool reached = false;
                    for (int attempt = 0; attempt < REACHABILITY_ATTEMPTS && !reached; attempt++)
                    {
                        reached = IdpClientDiscoverRequest(remote != null ? remote.IpAddress : StaticIpAddress, IdpOptionType.IDP_OPTION_TYPE_DEV_INFO,
                            REACHABILITY_TIMEOUT, out response, remote != null && remote.UsesNAT ? remote.ManagementPort : IDP_PORT) &&
                            SameBytes(response.macAddress, MacAddress);
                    }
                    Interlocked.Exchange(ref _reachabilityCheckRunning, 0);
                    IsDeviceReachable = reached;
                });
            }
        }

        /// <summary>Marks the device unreachable until a new check finds it</summary>
        public void InvalidateDeviceReachability()
        {
            IsDeviceReachable = false;
            CheckIsDeviceReachableInBackground();
        }

        /// <summary>
        /// Same device and same IDP details: identity, network settings and how it is reached. The
        /// status and revisions may differ.
        /// </summary>
        public bool IsSameDevice(IActiveDevice activeDevice)
        {
            IdpDevice other = activeDevice as IdpDevice;
            return other != null && other.ProductId == ProductId && SameBytes(other.MacAddress, MacAddress) &&
                SameBytes(other.DeviceId, DeviceId) && Equals(other.StaticIpAddress, StaticIpAddress) &&
                Equals(other.SubnetMask, SubnetMask) && Equals(other.GatewayIpAddress, GatewayIpAddress) &&
                other.DhcpEnabled == DhcpEnabled && other.IsRemoteDevice == IsRemoteDevice &&
                (!IsRemoteDevice || ((RemoteIdpDeviceDetails)RemoteDetails).IsDiscoveryMatch(other.RemoteDetails as RemoteIdpDeviceDetails));
        }

        private static int Rank(IActiveDevice device)
        {
            return (device.IsDeviceReachable ? 0 : 2) + (device.IsRemoteDevice ? 1 : 0);
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            return a == null ? b == null : b != null && a.SequenceEqual(b);
        }
    }
}
