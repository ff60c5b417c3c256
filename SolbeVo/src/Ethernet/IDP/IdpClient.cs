using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolbeVo.Ethernet.IDP
{
    /// <summary>
    /// The IDP client: requests over UDP to one device, by MAC (sent to BroadcastAddress with the
    /// MAC as target), by MAC and IP, or by MAC and IP at a NAT port.
    /// A request is: version(1) opcode(1) transaction(2) target MAC(6, zeros = any device) payload.
    /// A response is: version(1) opcode|0x80(1) transaction(2) device MAC(6) return code(1) payload.
    /// Numbers are little-endian, IP addresses in network order, text is ASCII after its length.
    /// </summary>
    public partial class IdpDevice
    {
        /// <summary>The UDP port devices listen on for IDP requests</summary>
        public const int IDP_PORT = 4097;
        private const byte IDP_VERSION = 1;
        private const byte IDP_RESPONSE_FLAG = 0x80;
        private const int IDP_RESPONSE_HEADER_LENGTH = 11;
        private const int IDP_MAX_PACKET_LENGTH = 2048;
        private const byte IDP_OP_DISCOVER = 1;
        private const byte IDP_OP_REBOOT = 2;
        private const byte IDP_OP_AUTHENTICATE = 3;
        private const byte IDP_OP_DEVICE_INFO = 4;
        private const byte IDP_OP_NETWORK_SETTINGS = 5;
        private const byte IDP_OP_PORT_STATISTICS = 6;

        private static int _transactionId;

        /// <summary>
        /// Where requests for every device, or for a device known only by MAC, are sent. The
        /// limited broadcast by default; tests and the example point it at 127.255.255.255.
        /// </summary>
        public static IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;

        /// <summary>Held by callers to keep a request and its login retry together</summary>
        public static readonly object AtomicRequestLock = new object();

        /// <summary>Every answer to the latest broadcast discover; lock it to read it</summary>
        public static readonly List<idp_discover_response_type> IdpDiscoveryList = new List<idp_discover_response_type>();

        public static IdpReturnCode IdpClientRebootRequest(PhysicalAddress mac, IPAddress ip, int timeout, int port)
        {
            BinaryReader reply;
            return Request(IDP_OP_REBOOT, mac, ip, port, new byte[0], timeout, out reply);
        }

        public static IdpReturnCode IdpClientRebootRequest(PhysicalAddress mac, IPAddress ip, int timeout)
        {
            return IdpClientRebootRequest(mac, ip, timeout, IDP_PORT);
        }

        public static IdpReturnCode IdpClientRebootRequest(PhysicalAddress mac, int timeout)
        {
            return IdpClientRebootRequest(mac, null, timeout, IDP_PORT);
        }

        /// <summary>Logs in; the device then takes this client's requests until it reboots</summary>
        public static IdpReturnCode IdpClientAuthenticationRequest(PhysicalAddress mac, IPAddress ip, string user, string password, int timeout, int port)
        {
            BinaryReader reply;
            return Request(IDP_OP_AUTHENTICATE, mac, ip, port, Payload(writer => { WriteText(writer, user); WriteText(writer, password); }), timeout, out reply);
        }

        public static IdpReturnCode IdpClientAuthenticationRequest(PhysicalAddress mac, IPAddress ip, string user, string password, int timeout)
        {
            return IdpClientAuthenticationRequest(mac, ip, user, password, timeout, IDP_PORT);
        }

        public static IdpReturnCode IdpClientAuthenticationRequest(PhysicalAddress mac, string user, string password, int timeout)
        {
            return IdpClientAuthenticationRequest(mac, null, user, password, timeout, IDP_PORT);
        }

        /// <summary>Reads the device's own information text</summary>
        public static IdpReturnCode IdpClientDeviceInfoRequest(PhysicalAddress mac, IPAddress ip, out string info, int timeout, int port)
        {
            BinaryReader reply;
            IdpReturnCode result = Request(IDP_OP_DEVICE_INFO, mac, ip, port, new byte[0], timeout, out reply);
            info = result == IdpReturnCode.IDP_RC_SUCCESS ? Encoding.ASCII.GetString(reply.ReadBytes(reply.ReadUInt16())) : null;
            return result;
        }

        public static IdpReturnCode IdpClientDeviceInfoRequest(PhysicalAddress mac, IPAddress ip, out string info, int timeout)
        {
            return IdpClientDeviceInfoRequest(mac, ip, out info, timeout, IDP_PORT);
        }

        public static IdpReturnCode IdpClientDeviceInfoRequest(PhysicalAddress mac, out string info, int timeout)
        {
            return IdpClientDeviceInfoRequest(mac, null, out info, timeout, IDP_PORT);
        }

        /// <summary>Gives the device new network settings; later discovers report them</summary>
        public static IdpReturnCode IdpClientNetworkSettingRequest(PhysicalAddress mac, IPAddress ip, bool dhcp, IPAddress newIp, IPAddress mask, IPAddress gateway, int timeout, int port)
        {
            BinaryReader reply;
            return Request(IDP_OP_NETWORK_SETTINGS, mac, ip, port, Payload(writer =>
            {
                writer.Write(dhcp);
                foreach (IPAddress address in new[] { newIp, mask, gateway })
                {
                    writer.Write((address ?? IPAddress.Any).GetAddressBytes());
                }
            }), timeout, out reply);
        }

        public static IdpReturnCode IdpClientNetworkSettingRequest(PhysicalAddress mac, IPAddress ip, bool dhcp, IPAddress newIp, IPAddress mask, IPAddress gateway, int timeout)
        {
            return IdpClientNetworkSettingRequest(mac, ip, dhcp, newIp, mask, gateway, timeout, IDP_PORT);
        }

        public static IdpReturnCode IdpClientNetworkSettingRequest(PhysicalAddress mac, bool dhcp, IPAddress newIp, IPAddress mask, IPAddress gateway, int timeout)
        {
            return IdpClientNetworkSettingRequest(mac, null, dhcp, newIp, mask, gateway, timeout, IDP_PORT);
        }

        /// <summary>Reads the byte counters of one of the device's ports</summary>
        public static IdpReturnCode IdpClientPortStatisticsRequest(PhysicalAddress mac, IPAddress ip, byte portIndex, out uint tx, out uint rx, out uint err, int timeout, int port)
        {
            BinaryReader reply;
            IdpReturnCode result = Request(IDP_OP_PORT_STATISTICS, mac, ip, port, new[] { portIndex }, timeout, out reply);
            bool read = result == IdpReturnCode.IDP_RC_SUCCESS;
            tx = read ? reply.ReadUInt32() : 0;
            rx = read ? reply.ReadUInt32() : 0;
            err = read ? reply.ReadUInt32() : 0;
            return result;
        }

        public static IdpReturnCode IdpClientPortStatisticsRequest(PhysicalAddress mac, IPAddress ip, byte portIndex, out uint tx, out uint rx, out uint err, int timeout)
        {
            return IdpClientPortStatisticsRequest(mac, ip, portIndex, out tx, out rx, out err, timeout, IDP_PORT);
        }

        public static IdpReturnCode IdpClientPortStatisticsRequest(PhysicalAddress mac, byte portIndex, out uint tx, out uint rx, out uint err, int timeout)
        {
            return IdpClientPortStatisticsRequest(mac, null, portIndex, out tx, out rx, out err, timeout, IDP_PORT);
        }

        /// <summary>Directed discover of whatever device answers at ip; true when one answered in time</summary>
        public static bool IdpClientDiscoverRequest(IPAddress ip, IdpOptionType option, int timeout, out idp_discover_response_type response, int port)
        {
            BinaryReader reply;
            response = new idp_discover_response_type();
            return Request(IDP_OP_DISCOVER, null, ip, port, new[] { (byte)option }, timeout, out reply) == IdpReturnCode.IDP_RC_SUCCESS &&
                ReadDiscoverResponse(reply, option, out response);
        }

        public static bool IdpClientDiscoverRequest(IPAddress ip, IdpOptionType option, int timeout, out idp_discover_response_type response)
        {
            return IdpClientDiscoverRequest(ip, option, timeout, out response, IDP_PORT);
        }

        /// <summary>
        /// Broadcast discover: waits the whole timeout and puts every answer in IdpDiscoveryList.
        /// True when any device answered.
        /// </summary>
        public static bool IdpClientDiscoverRequest(IdpOptionType option, int timeout)
        {
            List<idp_discover_response_type> responses = new List<idp_discover_response_type>();
            try
            {
                using (Socket socket = CreateRemoteDiscoverSocket())
                {
                    int id = Send(socket, IDP_OP_DISCOVER, null, BroadcastAddress, IDP_PORT, new[] { (byte)option });
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    BinaryReader reply;
                    idp_discover_response_type response;
                    while ((reply = Receive(socket, IDP_OP_DISCOVER, id, null, null, timeout - stopwatch.ElapsedMilliseconds)) != null)
                    {
                        if (reply.ReadByte() == (byte)IdpReturnCode.IDP_RC_SUCCESS && ReadDiscoverResponse(reply, option, out response))
                        {
                            responses.Add(response);
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            lock (IdpDiscoveryList)
            {
                IdpDiscoveryList.Clear();
                IdpDiscoveryList.AddRange(responses);
            }
            return responses.Count > 0;
        }

        /// <summary>A UDP socket for discovers whose answers the caller waits for itself</summary>
        public static Socket CreateRemoteDiscoverSocket()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            return socket;
        }

        public static bool SendRemoteDiscoverRequest(Socket socket, IPAddress ip, IdpOptionType option, int port)
        {
            try
            {
                Send(socket, IDP_OP_DISCOVER, null, ip, port, new[] { (byte)option });
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool SendRemoteDiscoverRequest(Socket socket, IPAddress ip, IdpOptionType option)
        {
            return SendRemoteDiscoverRequest(socket, ip, option, IDP_PORT);
        }

        /// <summary>Reads one datagram waiting on the socket; true when it is ip's answer to a discover</summary>
        public static bool ReceiveRemoteDiscoverResponse(Socket socket, IPAddress ip, IdpOptionType option, out idp_discover_response_type response)
        {
            response = new idp_discover_response_type();
            try
            {
                BinaryReader reply = Receive(socket, IDP_OP_DISCOVER, -1, null, ip, 0);
                return reply != null && reply.ReadByte() == (byte)IdpReturnCode.IDP_RC_SUCCESS && ReadDiscoverResponse(reply, option, out response);
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Sends one request and waits for its answer; the reply is positioned after the return code</summary>
        private static IdpReturnCode Request(byte opcode, PhysicalAddress mac, IPAddress ip, int port, byte[] payload, int timeout, out BinaryReader reply)
        {
            reply = null;
            try
            {
                using (Socket socket = CreateRemoteDiscoverSocket())
                {
                    int id = Send(socket, opcode, mac, ip ?? BroadcastAddress, port, payload);
                    reply = Receive(socket, opcode, id, mac, null, timeout);
                }
            }
            catch (SocketException)
            {
                reply = null;
            }
            return reply == null ? IdpReturnCode.IDP_RC_NO_RESPONSE : (IdpReturnCode)reply.ReadByte();
        }

        private static int Send(Socket socket, byte opcode, PhysicalAddress mac, IPAddress ip, int port, byte[] payload)
        {
            ushort id = (ushort)Interlocked.Increment(ref _transactionId);
            socket.SendTo(Payload(writer =>
            {
                writer.Write(IDP_VERSION);
                writer.Write(opcode);
                writer.Write(id);
                writer.Write(mac != null ? mac.GetAddressBytes() : new byte[6]);
                writer.Write(payload);
            }), new IPEndPoint(ip, port));
            return id;
        }

        /// <summary>
        /// Waits up to timeout milliseconds for a response to the request (any transaction when id
        /// is -1; from that MAC and sender when given). Null when none came; otherwise the reply
        /// is positioned at the return code.
        /// </summary>
        private static BinaryReader Receive(Socket socket, byte opcode, int id, PhysicalAddress mac, IPAddress sender, long timeout)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            byte[] buffer = new byte[IDP_MAX_PACKET_LENGTH];
            byte[] macBytes = mac != null ? mac.GetAddressBytes() : null;
            while (socket.Poll((int)Math.Max(0, timeout - stopwatch.ElapsedMilliseconds) * 1000, SelectMode.SelectRead))
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref from);
                BinaryReader reply = new BinaryReader(new MemoryStream(buffer, 0, length));
                if (length >= IDP_RESPONSE_HEADER_LENGTH && reply.ReadByte() == IDP_VERSION && reply.ReadByte() == (opcode | IDP_RESPONSE_FLAG) &&
                    (reply.ReadUInt16() == id || id < 0) && (macBytes == null || SameBytes(reply.ReadBytes(6), macBytes)) &&
                    (sender == null || sender.Equals(((IPEndPoint)from).Address)))
                {
                    reply.BaseStream.Position = IDP_RESPONSE_HEADER_LENGTH - 1;
                    return reply;
                }
                if (timeout <= 0)
                {
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a discover answer after its return code: MAC from the header, then option(1),
        /// DHCP(1), IP, mask and gateway(4 each), then the option: the device info (product id(4),
        /// compatibility id(4), status(1), firmware ids(2), firmware revision(4), bootloader
        /// revision(3), device id, serial number and hardware id (each length(1) and bytes), name
        /// (length(1) and text)) or the compatibility id(4).
        /// </summary>
        private static bool ReadDiscoverResponse(BinaryReader reply, IdpOptionType option, out idp_discover_response_type response)
        {
            response = new idp_discover_response_type();
            try
            {
                reply.BaseStream.Position = 4;
                response.macAddress = reply.ReadBytes(6);
                reply.ReadByte();
                response.option = (IdpOptionType)reply.ReadByte();
                response.dhcpEnabled = reply.ReadBoolean();
                response.ipAddress = new IPAddress(reply.ReadBytes(4));
                response.subnetMask = new IPAddress(reply.ReadBytes(4));
                response.gatewayAddress = new IPAddress(reply.ReadBytes(4));
                if (response.option == IdpOptionType.IDP_OPTION_TYPE_COMPATIBILITY_ID)
                {
                    response.opt.compatibility.compatibilityId = reply.ReadUInt32();
                }
                else
                {
                    idp_dev_info_option_type info = new idp_dev_info_option_type();
                    info.productId = reply.ReadUInt32();
                    info.compatibilityId = reply.ReadUInt32();
                    info.deviceStatus = reply.ReadByte();
                    info.firmwareId1 = reply.ReadByte();
                    info.firmwareId2 = reply.ReadByte();
                    info.majorRevision = reply.ReadByte();
                    info.minorRevision = reply.ReadByte();
                    info.buildRevision = reply.ReadByte();
                    info.customRevision = reply.ReadByte();
                    info.bootloaderMajorRevision = reply.ReadByte();
                    info.bootloaderMinorRevision = reply.ReadByte();
                    info.bootloaderBuildRevision = reply.ReadByte();
                    info.deviceId = reply.ReadBytes(reply.ReadByte());
                    info.serialNumber = reply.ReadBytes(reply.ReadByte());
                    info.hardwareId = reply.ReadBytes(reply.ReadByte());
                    info.name = Encoding.ASCII.GetString(reply.ReadBytes(reply.ReadByte()));
                    response.opt.devInfo = info;
                    response.opt.compatibility.compatibilityId = info.compatibilityId;
                }
                return response.option == option;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        private static byte[] Payload(Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                write(new BinaryWriter(stream));
                return stream.ToArray();
            }
        }

        private static void WriteText(BinaryWriter writer, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text ?? string.Empty);
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }
    }
}
