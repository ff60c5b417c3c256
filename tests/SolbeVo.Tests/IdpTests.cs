/*
 * Each test starts devices on their own 127.0.0.x addresses with IdpStandIn and registers matching
 * products through IdpDiscovery. It waits for the devices to attach, then drives the attached
 * SytarexOnlineDevice's management or data interface. The nested usings dispose discovery first
 * and the device processes last. This clears the static discovery state and stops every process,
 * even when an assertion fails.
 */
using System.Net;
using System.Security.Authentication;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;
using SolbeVo.Ethernet.IDP;
using Xunit;

namespace SolbeVo.Tests
{
    /// <summary>Discovery and management of IDP network devices, against the stand-in devices on loopback</summary>
    public class IdpTests
    {
        /// <summary>
        /// The arguments follow the order productId, management, data, configuration, firmware, as
        /// in UsbTests.Start. Here IDP is the management interface and only the data interface
        /// varies. User and password are the credentials the product uses when a device asks for a
        /// login.
        /// </summary>
        private static SytarexOnlineDevice Product(uint productId, string user = null, string password = null, CommunicationInterfaces data = CommunicationInterfaces.NONE)
        {
            return new SytarexOnlineDevice(productId, CommunicationInterfaces.IDP, data, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, user, password);
        }

        [Fact]
        public void TwoLocalDevicesAttachAndAStoppedOneDetaches()
        {
            using (IdpStandIn standIn = new IdpStandIn("ip=127.0.0.21,mac=02:00:00:00:00:21,product=0x3011,name=DEV-A",
                                                       "ip=127.0.0.22,mac=02:00:00:00:00:22,product=0x3011,name=DEV-B"))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3011)))
            {
                // Both devices share product 0x3011 and differ only in ip, mac and name, so each
                // is picked out by its address.
                SytarexOnlineDevice a = discovery.WaitAttached("127.0.0.21");
                SytarexOnlineDevice b = discovery.WaitAttached("127.0.0.22");
                Assert.Equal("DEV-A", a.Name);
                Assert.Equal("DEV-B", b.Name);
                // A device found on the network, not registered as remote, is expected to report
                // IsRemoteDevice false.
                Assert.False(a.IsRemoteDevice);

                standIn.Stop("127.0.0.21");
                // Detaching may take up to 25 seconds; B is then checked with a zero timeout,
                // which only confirms it has not detached so far.
                Assert.True(discovery.WaitDetached(a, 25000));
                Assert.False(discovery.WaitDetached(b, 0));
            }
        }

        [Fact]
        public void RemoteDeviceBehindNatAttachesUntilRemoteDevicesAreCleared()
        {
            using (IdpStandIn standIn = new IdpStandIn("ip=127.0.0.31,mac=02:00:00:00:00:31,product=0x3100,name=REMOTE,nat_idp=14097"))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3100)))
            {
                // nat_idp=14097 in the spec puts the device behind NAT on that port; the remote
                // entry names the same IP and port, and the device then attaches under "IP:port".
                SytarexDeviceDiscovery.RegisterRemoteDevice(CommunicationInterfaces.IDP, new IdpDevice.RemoteIdpDeviceDetails
                {
                    IpAddress = IPAddress.Parse("127.0.0.31"), UsesNAT = true, ManagementPort = 14097
                });
                SytarexOnlineDevice remote = discovery.WaitAttached("127.0.0.31:14097");
                Assert.True(remote.IsRemoteDevice);
                Assert.Equal("REMOTE", remote.Name);
                // The spec sets no compat= key, so the compatibility id is expected to equal the
                // product id 0x3100.
                Assert.True(remote.ManagementInterface.GetCompatibilityId(out uint compatibilityId));
                Assert.Equal(0x3100u, compatibilityId);

                // Clearing the remote entries is expected to detach the remote device, within the
                // same 25 seconds allowed for a stopped local one.
                SytarexDeviceDiscovery.ClearRemoteDevices(CommunicationInterfaces.IDP);
                Assert.True(discovery.WaitDetached(remote, 25000));
            }
        }

        [Fact]
        public void ResetDeviceLogsInWhenAskedAndRefusesAWrongPassword()
        {
            using (IdpStandIn standIn = new IdpStandIn("ip=127.0.0.41,mac=02:00:00:00:00:41,product=0x3011,user=admin,password=secret",
                                                       "ip=127.0.0.42,mac=02:00:00:00:00:42,product=0x3012,user=admin,password=secret"))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3011, "admin", "secret"), Product(0x3012, "admin", "wrong")))
            {
                SytarexOnlineDevice device = discovery.WaitAttached("127.0.0.41");
                SytarexOnlineDevice wrong = discovery.WaitAttached("127.0.0.42");

                Assert.True(device.ManagementInterface.ResetDevice()); // logs in, then reboots
                Assert.False(device.ManagementInterface.GetCompatibilityId(out uint compatibilityId)); // rebooting
                // Polls for up to 10 seconds until the device answers again after the reboot.
                Assert.True(IdpDiscovery.WaitUntil(() => device.ManagementInterface.GetCompatibilityId(out compatibilityId), 10000));

                // A wrong password surfaces as an AuthenticationException rather than as a false
                // return.
                Assert.Throws<AuthenticationException>(() => wrong.ManagementInterface.ResetDevice());
            }
        }

        [Fact]
        public void ManagementInterfaceReadsStatusInfoCompatibilityIdAndPortStatistics()
        {
            // The first spec sets compat=0x3010, which differs from its product id 0x3011, so the
            // compatibility check below shows that the value comes from the device.
            using (IdpStandIn standIn = new IdpStandIn("ip=127.0.0.51,mac=02:00:00:00:00:51,product=0x3011,status=8,compat=0x3010,user=admin,password=secret",
                                                       "ip=127.0.0.52,mac=02:00:00:00:00:52,product=0x3101,name=EIP4CCPU,status=2,info=Stand-in info text,user=admin,password=secret"))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3011, "admin", "secret"), Product(0x3101, "admin", "secret")))
            {
                BaseManagementInterface management = discovery.WaitAttached("127.0.0.51").ManagementInterface;
                BaseManagementInterface eip4ccpu = discovery.WaitAttached("127.0.0.52").ManagementInterface;

                Assert.True(management.GetDeviceStatus(out SytarexDeviceStatus status));
                Assert.Equal(SytarexDeviceStatus.IDLE, status);
                Assert.True(eip4ccpu.GetDeviceStatus(out status));
                Assert.Equal(SytarexDeviceStatus.RECORDING, status);

                // The first request on each device logs in and is then sent again.
                Assert.True(eip4ccpu.GetDeviceInfo(out string info));
                // The info text is expected to carry the device's MAC and to end with the spec's
                // info= text after a blank line.
                Assert.Contains("02:00:00:00:00:52", info);
                Assert.EndsWith("\n\nStand-in info text", info);

                Assert.True(management.GetCompatibilityId(out uint compatibilityId));
                Assert.Equal(0x3010u, compatibilityId);

                // Port 0 is read twice; both counters must be nonzero and must grow between the
                // two reads, and port 7 is expected to be refused.
                Assert.True(management.GetPortStatistics(0, out uint tx1, out uint rx1, out uint err1));
                Assert.True(management.GetPortStatistics(0, out uint tx2, out uint rx2, out uint err2));
                Assert.True(rx2 > rx1 && tx2 > tx1 && rx1 > 0 && tx1 > 0);
                Assert.False(management.GetPortStatistics(7, out tx1, out rx1, out err1));
            }
        }

        [Fact]
        public void SetNetworkSettingsIsReportedByLaterDiscovers()
        {
            using (IdpStandIn standIn = new IdpStandIn("ip=127.0.0.61,mac=02:00:00:00:00:61,product=0x3011,mask=255.0.0.0,gateway=127.0.0.1,user=admin,password=secret"))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3011, "admin", "secret")))
            {
                SytarexOnlineDevice device = discovery.WaitAttached("127.0.0.61");
                Assert.True(device.ManagementInterface.GetNetworkSettings(out bool dhcp, out IPAddress ip, out IPAddress mask, out IPAddress gateway));
                Assert.Equal(new object[] { false, "127.0.0.61", "255.0.0.0", "127.0.0.1" }, new object[] { dhcp, ip.ToString(), mask.ToString(), gateway.ToString() });

                IPAddress newMask = IPAddress.Parse("255.255.0.0"), newGateway = IPAddress.Parse("127.0.0.254");
                // Only mask and gateway change; the IP passed in is the one just read back.
                Assert.True(device.ManagementInterface.SetNetworkSettings(false, ip, newMask, newGateway));
                // The lambda writes into the captured out variables, so after the wait they hold
                // the last settings read, which the next assertion checks for an unchanged IP.
                Assert.True(IdpDiscovery.WaitUntil(() => device.ManagementInterface.GetNetworkSettings(out dhcp, out ip, out mask, out gateway) &&
                    newMask.Equals(mask) && newGateway.Equals(gateway), 20000));
                Assert.Equal("127.0.0.61", ip.ToString());
            }
        }

        [Fact]
        public void XTProDataIsWrittenAndReadBack()
        {
            using (IdpStandIn standIn = new IdpStandIn("ip=127.0.0.71,mac=02:00:00:00:00:71,product=0x3100",
                                                       "ip=127.0.0.72,mac=02:00:00:00:00:72,product=0x3009"))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3100, data: CommunicationInterfaces.XTPRO), Product(0x3009, data: CommunicationInterfaces.XTPRO)))
            {
                // The same write, read and boundary checks run for both products, each registered
                // with XTPRO as its data interface.
                foreach (string address in new[] { "127.0.0.71", "127.0.0.72" })
                {
                    BaseDataInterface data = discovery.WaitAttached(address).DataInterface;
                    // The data interface is polled for Ready before any transfer, for up to 20
                    // seconds.
                    Assert.True(IdpDiscovery.WaitUntil(() => data.GetConnectionStatus() == InterfaceConnectionStatus.Ready, 20000));
                    // The 121 bytes come from a Random seeded with 1, so every run writes the same
                    // data; they are written at 0x20 and must read back unchanged.
                    byte[] written = new byte[121];
                    new System.Random(1).NextBytes(written);
                    Assert.True(data.WriteDeviceData(0x20, (uint)written.Length, written));
                    Assert.True(data.ReadDeviceData(0x20, (uint)written.Length, out byte[] read));
                    Assert.Equal(written, read);

                    // Past the end of the device's register table: the first chunk fits, the next is refused.
                    Assert.False(data.WriteDeviceData(0xFFC8, (uint)written.Length, written));
                    Assert.False(data.ReadDeviceData(0xFFC8, (uint)written.Length, out read));
                }
            }
        }
    }
}
