/*
 * Carries out management operations on an IDP device: reboot, status and information reports,
 * network settings, compatibility ID and per-port traffic counters. Requests run under the
 * device's DeviceBusyLock and, except the compatibility query, also under the static
 * IdpDevice.AtomicRequestLock. Each request goes to a remote device's address (with its management
 * port behind NAT), else to the static IP when the device is reachable, else to the MAC address
 * alone. A NEED_AUTH reply leads to one login with the stored credentials and one resend. Status,
 * network settings and part of the information report are read from values cached on the device
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeVo.Device_Discovery;
using SolbeVo.Ethernet.IDP;
using System.Security.Authentication;
using System.Net.NetworkInformation;
using System.Net;

namespace SolbeVo.Device_Interfaces.Ethernet
{
    public class IdpManagementInterface : BaseManagementInterface
    {
        /// <summary>
        /// Wait value in milliseconds given to every IdpDevice call below, logins included; an
        /// operation that needs a login makes three calls, each given 3000 ms.
        /// </summary>
        private const int DEFAULT_WAIT_MS = 3000;

        protected IdpDevice _activeDevice;

        /// <summary>
        /// Fixed at true, so GetConnectionStatus below depends only on whether a device object was
        /// supplied.
        /// </summary>
        public override Boolean CanDoInterfaceOperations
        {
            get { return true; }
        }

        /// <summary>
        /// Tells callers that GetNetworkSettings and SetNetworkSettings are implemented for this
        /// interface.
        /// </summary>
        public override bool SupportsNetworkSettings
        {
            get { return true; }
        }

        public IdpManagementInterface(IdpDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Connected exactly when _activeDevice is non-null, because CanDoInterfaceOperations is
        /// always true here; the request-making methods below check this first and return their
        /// failure value otherwise.
        /// </summary>
        public override InterfaceConnectionStatus GetConnectionStatus()
        {
            if (_activeDevice != null && CanDoInterfaceOperations)
                return InterfaceConnectionStatus.Connected;
            else
                return InterfaceConnectionStatus.NotConnected;
        }


        /// <summary>
        /// Asks the device to reboot and returns true only when the last IDP reply is
        /// IDP_RC_SUCCESS; returns false without sending anything when not connected, and throws
        /// AuthenticationException when the device still asks for authentication.
        /// </summary>
        public override Boolean ResetDevice()
        {
            Boolean status = false;
            IdpReturnCode result;

            if (GetConnectionStatus() == InterfaceConnectionStatus.Connected)
            {
                // DeviceBusyLock serialises operations on this one device; the static
                // AtomicRequestLock is taken inside it so that a request, its login and its resend
                // are not interleaved with other requests made under that lock. The methods here
                // take them in this order.
                lock (_activeDevice.DeviceBusyLock)
                {
                    // Built from the cached MAC bytes; every route below carries it, even when an
                    // IP address is also given.
                    PhysicalAddress deviceMacAddress = new PhysicalAddress(_activeDevice.MacAddress);
                    // Null when the device has no remote details or they are of another type; the
                    // remote route is then skipped even if IsRemoteDevice is true.
                    var remoteDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                    lock (IdpDevice.AtomicRequestLock)
                    {
                        // A request answered with NEED_AUTH is sent once more, by the same route,
                        // after a successful login.
                        Boolean loggedIn = false, sendAgain;
                        // Trace: the first send returns NEED_AUTH, the login returns SUCCESS, so
                        // sendAgain and loggedIn become true and the reboot is sent once more; if
                        // that second send also returns NEED_AUTH, the exception below is thrown.
                        do
                        {
                            // Cleared on every pass so the loop repeats only right after a
                            // successful login.
                            sendAgain = false;
                            // Route choice: a remote device goes to its remote IP address, with
                            // ManagementPort added only when UsesNAT is set; otherwise a reachable
                            // device goes to its StaticIpAddress; otherwise the request is
                            // addressed by MAC alone.
                            if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                            {
                                if (remoteDetails.UsesNAT)
                                    result = IdpDevice.IdpClientRebootRequest(deviceMacAddress, remoteDetails.IpAddress, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                else
                                    result = IdpDevice.IdpClientRebootRequest(deviceMacAddress, remoteDetails.IpAddress, DEFAULT_WAIT_MS);
                            }
                            else if (IsDeviceReachable)
                                result = IdpDevice.IdpClientRebootRequest(deviceMacAddress, _activeDevice.StaticIpAddress, DEFAULT_WAIT_MS);
                            else
                                result = IdpDevice.IdpClientRebootRequest(deviceMacAddress, DEFAULT_WAIT_MS);

                            //* if devices requires authentication, do authenication and try again *//
                            if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                            {
                                // A NEED_AUTH to the request sent again after the login becomes an
                                // exception.
                                if (loggedIn)
                                    throw new AuthenticationException();
                                // The login takes the same route as the refused request and uses
                                // the credentials stored on the device object.
                                if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                                {
                                    if (remoteDetails.UsesNAT)
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                    else
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                }
                                else if (IsDeviceReachable)
                                    result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.StaticIpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                else
                                    result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);

                                // Only one login is tried. A second NEED_AUTH becomes an exception.
                                if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                                    throw new AuthenticationException();
                                // A login result other than SUCCESS or NEED_AUTH ends the loop and
                                // stays in result, so the reboot is reported as failed without
                                // being resent.
                                sendAgain = loggedIn = (result == IdpReturnCode.IDP_RC_SUCCESS);
                            }
                        } while (sendAgain);
                    }
                    // result holds the last reply: the resend's after a login, otherwise the first
                    // send's or a failed login's code.
                    status = (result == IdpReturnCode.IDP_RC_SUCCESS);
                }
            }

            return status;
        }

        /// <summary>
        /// Maps the status code cached on the device object to a SytarexDeviceStatus without
        /// sending any request; returns true whenever connected, even when the code maps to
        /// UNKNOWN, and false with UNKNOWN when not connected.
        /// </summary>
        public override Boolean GetDeviceStatus(out SytarexDeviceStatus status)
        {
            Boolean readStatus = false;
            status = SytarexDeviceStatus.UNKNOWN;

            if (GetConnectionStatus() == InterfaceConnectionStatus.Connected)
            {
                // Devices named EIP4CCPU report codes from their own enumeration and all others
                // use DeviceStatus; the name must match exactly, case included.
                if (_activeDevice.Name == "EIP4CCPU")
                {
                    switch ((IdpEIP4CCPUDeviceStatusCodes)_activeDevice.DeviceStatus)
                    {
                        // The device's own UNKNOWN code is shown as OK, not as UNKNOWN.
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_NORMAL:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_UNKNOWN:
                            status = SytarexDeviceStatus.OK;
                            break;

                        // Both movie-recording codes, with or without data logging, map to
                        // RECORDING.
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_RECORDING_MOVIE:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_RECORDING_MOVIE_DATA_LOGGING:
                            status = SytarexDeviceStatus.RECORDING;
                            break;

                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_ERROR:
                            status = SytarexDeviceStatus.ERROR;
                            break;

                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_REBOOTING:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_BUSY:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_DEVICE_NODE:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_VIEWER_APP:
                            status = SytarexDeviceStatus.UPDATE;
                            break;

                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_ATTENTION_REQUIRED:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_CHECK_DEVICE_STATUS:
                        case IdpEIP4CCPUDeviceStatusCodes.EIP4CCPU_STATUS_SERVICE_REQUIRED:
                            status = SytarexDeviceStatus.ATTENTION;
                            break;

                        // Codes defined in the enumeration but not listed above become BUSY; a
                        // number outside the enumeration becomes UNKNOWN.
                        default:
                            if (Enum.IsDefined(typeof(IdpEIP4CCPUDeviceStatusCodes), _activeDevice.DeviceStatus))
                            {
                                status = SytarexDeviceStatus.BUSY;
                            }
                            else
                            {
                                status = SytarexDeviceStatus.UNKNOWN;
                            }
                            break;
                    }
                }
                else
                {
                    // There is no default here: any code not listed, defined or not, leaves status
                    // at the UNKNOWN set at the start.
                    switch ((DeviceStatus)_activeDevice.DeviceStatus)
                    {
                        // Starting counts as OK, while the transitional states below, such as
                        // initialising, buffering and stopping, count as BUSY.
                        case DeviceStatus.DEVICE_STARTING:
                            status = SytarexDeviceStatus.OK;
                            break;

                        case DeviceStatus.DEVICE_THREAD_LOOP:
                        case DeviceStatus.DEVICE_INITALIZING:
                        case DeviceStatus.DEVICE_BUFFERING:
                        case DeviceStatus.DEVICE_CC_MODULATING:
                        case DeviceStatus.DEVICE_STOPPING:
                            status = SytarexDeviceStatus.BUSY;
                            break;

                        case DeviceStatus.DEVICE_RECORDING:
                            status = SytarexDeviceStatus.RECORDING;
                            break;

                        case DeviceStatus.DEVICE_ERROR:
                            status = SytarexDeviceStatus.ERROR;
                            break;

                        case DeviceStatus.DEVICE_IDLE:
                            status = SytarexDeviceStatus.IDLE;
                            break;

                        case DeviceStatus.DEVICE_PERIPHERAL_UPDATE:
                            status = SytarexDeviceStatus.UPDATE;
                            break;

                        case DeviceStatus.DEVICE_RESTART_APP:
                            status = SytarexDeviceStatus.RESTARTING;
                            break;

                        case DeviceStatus.DEVICE_ATTENTION_REQUIRED:
                            status = SytarexDeviceStatus.ATTENTION;
                            break;
                    }
                }
                readStatus = true;
            }

            return readStatus;
        }


        /// <summary>
        /// Always returns true. For product IDs 0x3011, 0x3012 and 0x3100 upward, and only when
        /// connected, it first asks the device for an information text; the request's result code
        /// is not returned, only its text is used. The network lines always come from values cached
        /// on the device object.
        /// </summary>
        public override bool GetDeviceInfo(out string devInfo)
        {
            String deviceInfo = null;
            IdpReturnCode result;

            // Created outside the connection check so the network report is built even when no
            // request is made.
            var macAddressString = new StringBuilder();

            // Example: 0x3050 fails this test, skips the request and, being at least 0x3000, gets
            // the double-tab layout without device text, while 0x3011 is queried.
            if (_activeDevice.ProductId == 0x3011 || _activeDevice.ProductId == 0x3012 ||
                _activeDevice.ProductId >= 0x3100)
            {
                if (GetConnectionStatus() == InterfaceConnectionStatus.Connected)
                {
                    lock (_activeDevice.DeviceBusyLock)
                    {
                        PhysicalAddress deviceMacAddress = new PhysicalAddress(_activeDevice.MacAddress);
                        var remoteDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                        // Held across the whole loop, as in ResetDevice, so the login and resend
                        // are not interleaved with other requests under this lock.
                        lock (IdpDevice.AtomicRequestLock)
                        {
                            // A request answered with NEED_AUTH is sent once more, by the same route,
                            // after a successful login.
                            Boolean loggedIn = false, sendAgain;
                            // Same send, login and resend loop as ResetDevice; deviceInfo is
                            // assigned by each send, so after a successful resend it holds the
                            // resent reply's text.
                            do
                            {
                                sendAgain = false;
                                if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                                {
                                    if (remoteDetails.UsesNAT)
                                        result = IdpDevice.IdpClientDeviceInfoRequest(deviceMacAddress, remoteDetails.IpAddress, out deviceInfo, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                    else
                                        result = IdpDevice.IdpClientDeviceInfoRequest(deviceMacAddress, remoteDetails.IpAddress, out deviceInfo, DEFAULT_WAIT_MS);
                                }
                                else if (IsDeviceReachable)
                                    result = IdpDevice.IdpClientDeviceInfoRequest(deviceMacAddress, _activeDevice.StaticIpAddress, out deviceInfo, DEFAULT_WAIT_MS);
                                else
                                    result = IdpDevice.IdpClientDeviceInfoRequest(deviceMacAddress, out deviceInfo, DEFAULT_WAIT_MS);

                                //* if devices requires authentication, do authentication and try again *//
                                if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                                {
                                    // A NEED_AUTH to the request sent again after the login becomes an
                                    // exception.
                                    if (loggedIn)
                                        throw new AuthenticationException();
                                    if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                                    {
                                        if (remoteDetails.UsesNAT)
                                            result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                        else
                                            result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                    }
                                    else if (IsDeviceReachable)
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.StaticIpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                    else
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);

                                    // As in ResetDevice, a login failing with another code ends
                                    // the loop; deviceInfo then keeps the text from the refused
                                    // send, and a null or empty one adds nothing to the report.
                                    if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                                        throw new AuthenticationException();
                                    sendAgain = loggedIn = (result == IdpReturnCode.IDP_RC_SUCCESS);
                                }
                            } while (sendAgain);
                        }
                    }
                }
            }

            // Formats the MAC as upper-case hex pairs joined by colons: bytes 00 1A 2B give
            // "00:1A:2B:", and the Remove drops the final colon to leave "00:1A:2B". A null MAC
            // leaves the string empty.
            if (_activeDevice.MacAddress != null)
            {
                foreach (byte b in _activeDevice.MacAddress)
                    macAddressString.Append(String.Format("{0:X2}:", b));

                macAddressString.Remove(macAddressString.Length - 1, 1);
            }

            // 0x0401 is tested before the below-0x3000 branch it would otherwise fall into, and
            // its text starts with two line breaks; below 0x3000 the labels take one tab, from
            // 0x3000 up they take two.
            if (_activeDevice.ProductId == 0x0401)
            {
                devInfo = String.Format("\n\nNetwork Information\nMAC Address:\t{0}\nIP Address:\t{1}\nSubnet Mask:\t{2}\nDefault Gateway:\t{3}", macAddressString, _activeDevice.StaticIpAddress, _activeDevice.SubnetMask, _activeDevice.GatewayIpAddress);
            }
            else if (_activeDevice.ProductId < 0x3000)
            {
                devInfo = String.Format("Network Information\nMAC Address:\t{0}\nIP Address:\t{1}\nSubnet Mask:\t{2}\nDefault Gateway:\t{3}", macAddressString, _activeDevice.StaticIpAddress, _activeDevice.SubnetMask, _activeDevice.GatewayIpAddress);
            }
            else
            {
                // Null or empty when no request ran or the device sent no text; only the network
                // lines are returned then, otherwise the device text follows after a blank line.
                if (String.IsNullOrEmpty(deviceInfo))
                {
                    devInfo = String.Format("Network Information\nMAC Address:\t\t{0}\nIP Address:\t\t{1}\nSubnet Mask:\t\t{2}\nDefault Gateway:\t\t{3}",
                                    macAddressString, _activeDevice.StaticIpAddress, _activeDevice.SubnetMask, _activeDevice.GatewayIpAddress);
                }
                else
                {
                    devInfo = String.Format("Network Information\nMAC Address:\t\t{0}\nIP Address:\t\t{1}\nSubnet Mask:\t\t{2}\nDefault Gateway:\t\t{3}\n\n{4}",
                                    macAddressString, _activeDevice.StaticIpAddress, _activeDevice.SubnetMask, _activeDevice.GatewayIpAddress, deviceInfo);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the values cached on the device object without contacting the device or checking
        /// the connection, and always returns true.
        /// </summary>
        public override bool GetNetworkSettings(out bool dhcpEnabled, out IPAddress ipAddress, out IPAddress subnetMask, out IPAddress defaultGateway)
        {
            dhcpEnabled = _activeDevice.DhcpEnabled;
            ipAddress = _activeDevice.StaticIpAddress;
            subnetMask = _activeDevice.SubnetMask;
            defaultGateway = _activeDevice.GatewayIpAddress;
            return true;
        }

        /// <summary>
        /// Sends the new DHCP flag and addresses to the device, routed by the current
        /// StaticIpAddress or remote details rather than by the new ipAddress; returns true only
        /// when the last reply is SUCCESS. This method does not write the cached values that
        /// GetNetworkSettings reads.
        /// </summary>
        public override bool SetNetworkSettings(bool dhcpEnabled, IPAddress ipAddress, IPAddress subnetMask, IPAddress defaultGateway)
        {
            Boolean returnValue = false;
            IdpReturnCode result;

            if (GetConnectionStatus() == InterfaceConnectionStatus.Connected)
            {
                lock (_activeDevice.DeviceBusyLock)
                {

                    PhysicalAddress deviceMacAddress = new PhysicalAddress(_activeDevice.MacAddress);
                    var remoteDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                    lock (IdpDevice.AtomicRequestLock)
                    {
                        // A request answered with NEED_AUTH is sent once more, by the same route,
                        // after a successful login.
                        Boolean loggedIn = false, sendAgain;
                        // Same send, login and resend loop as ResetDevice, carrying the requested
                        // settings unchanged on each send.
                        do
                        {
                            sendAgain = false;
                            if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                            {
                                if (remoteDetails.UsesNAT)
                                    result = IdpDevice.IdpClientNetworkSettingRequest(deviceMacAddress, remoteDetails.IpAddress, dhcpEnabled, ipAddress, subnetMask, defaultGateway, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                else
                                    result = IdpDevice.IdpClientNetworkSettingRequest(deviceMacAddress, remoteDetails.IpAddress, dhcpEnabled, ipAddress, subnetMask, defaultGateway, DEFAULT_WAIT_MS);
                            }
                            else if (IsDeviceReachable)
                                result = IdpDevice.IdpClientNetworkSettingRequest(deviceMacAddress, _activeDevice.StaticIpAddress, dhcpEnabled, ipAddress, subnetMask, defaultGateway, DEFAULT_WAIT_MS);
                            else
                                result = IdpDevice.IdpClientNetworkSettingRequest(deviceMacAddress, dhcpEnabled, ipAddress, subnetMask, defaultGateway, DEFAULT_WAIT_MS);

                            //* if devices requires authentication, do authenication and try again *//
                            if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                            {
                                // A NEED_AUTH to the request sent again after the login becomes an
                                // exception.
                                if (loggedIn)
                                    throw new AuthenticationException();
                                if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                                {
                                    if (remoteDetails.UsesNAT)
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                    else
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                }
                                else if (IsDeviceReachable)
                                    result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.StaticIpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                else
                                    result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);

                                // A login still answered with NEED_AUTH throws at once; both lock
                                // statements release their locks as the exception leaves them.
                                if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                                    throw (new AuthenticationException());
                                sendAgain = loggedIn = (result == IdpReturnCode.IDP_RC_SUCCESS);
                            }

                        } while (sendAgain);
                    }

                    // A failed login leaves its own code in result, which also gives false here.
                    if (result == IdpReturnCode.IDP_RC_SUCCESS)
                        returnValue = true;
                    else
                        returnValue = false;
                }
            }

            return returnValue;
        }

        //* Gets the most current compatibility ID from an already found device *//
        public override Boolean GetCompatibilityId(out uint compatibilityId)
        {
            Boolean returnValue = false;
            // Stays 0 when not connected or when the discover request fails.
            compatibilityId = 0;
            // Filled only by the discover request and read only when that request reports success.
            idp_discover_response_type discoveryResponse;
            
            if (GetConnectionStatus() == InterfaceConnectionStatus.Connected)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    var remoteDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                    // Unlike the other requests, this one carries no MAC, takes no
                    // AtomicRequestLock and has no login retry, and a non-remote device is always
                    // asked at its StaticIpAddress, whether or not IsDeviceReachable holds.
                    if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                    {
                        if (remoteDetails.UsesNAT)
                            returnValue = IdpDevice.IdpClientDiscoverRequest(remoteDetails.IpAddress, IdpOptionType.IDP_OPTION_TYPE_COMPATIBILITY_ID, DEFAULT_WAIT_MS, out discoveryResponse, remoteDetails.ManagementPort);
                        else
                            returnValue = IdpDevice.IdpClientDiscoverRequest(remoteDetails.IpAddress, IdpOptionType.IDP_OPTION_TYPE_COMPATIBILITY_ID, DEFAULT_WAIT_MS, out discoveryResponse);
                    }
                    else
                        returnValue = IdpDevice.IdpClientDiscoverRequest(_activeDevice.StaticIpAddress, IdpOptionType.IDP_OPTION_TYPE_COMPATIBILITY_ID, DEFAULT_WAIT_MS, out discoveryResponse);

                    if (returnValue)
                        compatibilityId = discoveryResponse.opt.compatibility.compatibilityId;
                }
            }
            return returnValue;
        }

        //* Gets the most current TX/RX/Err statistics for a port on an already found device *//
        public override Boolean GetPortStatistics(byte portIndex, out UInt32 txBytes, out UInt32 rxBytes, out UInt32 errBytes)
        {
            Boolean status = false;
            IdpReturnCode result;
            // Zeroed first so the out values are defined when not connected; once a request runs,
            // its own out values replace them on every send, a failed one included.
            txBytes = 0;
            rxBytes = 0;
            errBytes = 0;

            if (GetConnectionStatus() == InterfaceConnectionStatus.Connected)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    PhysicalAddress deviceMacAddress = new PhysicalAddress(_activeDevice.MacAddress);
                    var remoteDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                    lock (IdpDevice.AtomicRequestLock)
                    {
                        // A request answered with NEED_AUTH is sent once more, by the same route,
                        // after a successful login.
                        Boolean loggedIn = false, sendAgain;
                        do
                        {
                            sendAgain = false;
                            // portIndex is passed unchanged on every route, and its range is not
                            // checked here.
                            if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                            {
                                if (remoteDetails.UsesNAT)
                                    result = IdpDevice.IdpClientPortStatisticsRequest(deviceMacAddress, remoteDetails.IpAddress, portIndex, out txBytes, out rxBytes, out errBytes, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                else
                                    result = IdpDevice.IdpClientPortStatisticsRequest(deviceMacAddress, remoteDetails.IpAddress, portIndex, out txBytes, out rxBytes, out errBytes, DEFAULT_WAIT_MS);
                            }
                            else if (IsDeviceReachable)
                                result = IdpDevice.IdpClientPortStatisticsRequest(deviceMacAddress, _activeDevice.StaticIpAddress, portIndex, out txBytes, out rxBytes, out errBytes, DEFAULT_WAIT_MS);
                            else
                                result = IdpDevice.IdpClientPortStatisticsRequest(deviceMacAddress, portIndex, out txBytes, out rxBytes, out errBytes, DEFAULT_WAIT_MS);

                            //* if devices requires authentication, do authenication and try again *//
                            if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                            {
                                // A NEED_AUTH to the request sent again after the login becomes an
                                // exception.
                                if (loggedIn)
                                    throw new AuthenticationException();
                                if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                                {
                                    if (remoteDetails.UsesNAT)
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS, remoteDetails.ManagementPort);
                                    else
                                        result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, remoteDetails.IpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                }
                                else if (IsDeviceReachable)
                                    result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.StaticIpAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);
                                else
                                    result = IdpDevice.IdpClientAuthenticationRequest(deviceMacAddress, _activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword, DEFAULT_WAIT_MS);

                                if (result == IdpReturnCode.IDP_RC_NEED_AUTH)
                                    throw(new AuthenticationException());
                                sendAgain = loggedIn = (result == IdpReturnCode.IDP_RC_SUCCESS);

                            }
                        } while (sendAgain);
                    }

                    // The counters are returned even when status is false, holding whatever the
                    // last send produced.
                    status = (result == IdpReturnCode.IDP_RC_SUCCESS);
                }
            }
            return status;
        }
    }
}
