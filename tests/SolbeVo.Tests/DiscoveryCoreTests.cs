/*
 * Tests the discovery core without hardware. Paths are represented by the local Path class, a
 * plain property bag implementing IActiveDevice, which is wrapped in SytarexOnlineDevice objects.
 * The tests cover how RegisterDevice and UnregisterDevice merge and clear interface masks in the
 * private static _registeredDevices dictionary, read through reflection. They also cover how a
 * device chooses its active interfaces as paths are added and removed, and the fallback from an
 * empty password to the device id text. The remaining tests check the identity comparisons and the
 * static protocol and revision string formatters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;
using SolbeVo.Device_Interfaces.Ethernet;
using SolbeVo.Device_Interfaces.USB;
using Xunit;

namespace SolbeVo.Tests
{
    public class DiscoveryCoreTests
    {
        /// <summary>
        /// A device path as a discoverer hands it over; only the members the selection reads.
        /// </summary>
        private class Path : IActiveDevice
        {
            /// <summary>
            /// Orders paths by an ordinal comparison of Name, so the order is fixed and
            /// culture-independent; for example "net" sorts before "usb".
            /// </summary>
            private class ByName : IComparer<IActiveDevice>
            {
                public int Compare(IActiveDevice x, IActiveDevice y) { return string.CompareOrdinal(x.Name, y.Name); }
            }
            public IComparer<IActiveDevice> PriorityComparer { get; } = new ByName();
            /// <summary>
            /// Each path gets its own lock object, so no two paths share a busy lock.
            /// </summary>
            public object DeviceBusyLock { get; } = new object();
            public string Name { get; set; }
            public string Address { get; set; }
            public byte FirmwareId1 { get; set; }
            public byte FirmwareId2 { get; set; }
            public byte MajorRevision { get; set; }
            public byte MinorRevision { get; set; }
            public byte BuildRevision { get; set; }
            public byte CustomRevision { get; set; }
            public byte BootloaderMajorRevision { get; set; }
            public byte BootloaderMinorRevision { get; set; }
            public byte BootloaderBuildRevision { get; set; }
            public string FirmwareName { get; set; }
            public string FirmwareRevision { get; set; }
            public string BootloaderFirmwareRevision { get; set; }
            public uint ProductId { get; set; }
            public byte[] DeviceId { get; set; }
            public uint CompatibleId { get; set; }
            public byte[] SerialNumber { get; set; }
            public byte[] HardwareId { get; set; }
            public string AuthenticationUserName { get; set; }
            public string AuthenticationPassword { get; set; }
            public bool IsDeviceReachable { get; set; }
            public SytarexDeviceEndianness DeviceEndianness { get; set; }
            public bool IsRemoteDevice { get; set; }
            public RemoteDeviceDetails RemoteDetails { get; set; }
            /// <summary>
            /// Both events have empty accessors, so subscribers are dropped and no change
            /// notification is ever raised.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public event EventHandler PriorityChanged { add { } remove { } }
            /// <summary>
            /// Only the very same object counts as the same path, so two paths built from equal
            /// values are still different here.
            /// </summary>
            public bool IsSameDevice(IActiveDevice activeDevice) { return ReferenceEquals(this, activeDevice); }
        }

        /// <summary>
        /// Every path gets HardwareId {1, 2} and a DeviceId made of the ASCII text "ID-" plus the
        /// name. For example, NewPath("dev") has DeviceId "ID-dev". Paths with equal names
        /// therefore share a DeviceId, and all paths share the same hardware id.
        /// </summary>
        private static Path NewPath(string name, uint productId = 0x100)
        {
            return new Path { Name = name, ProductId = productId, DeviceId = Encoding.ASCII.GetBytes("ID-" + name), HardwareId = new byte[] { 1, 2 } };
        }

        /// <summary>
        /// Returns the dictionary object itself, not a copy, so a Remove on the result changes
        /// discovery's own registrations.
        /// </summary>
        private static Dictionary<uint, SytarexOnlineDevice> Registered()
        {
            return (Dictionary<uint, SytarexOnlineDevice>)typeof(SytarexDeviceDiscovery)
                .GetField("_registeredDevices", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void RegisterMergesAndUnregisterClearsInterfaceMasks()
        {
            const CommunicationInterfaces NONE = CommunicationInterfaces.NONE;
            // The same merge and clear steps run for product id 0 and for a nonzero id, so both
            // kinds of key are checked.
            foreach (uint productId in new uint[] { 0u, 0x3011u })
            {
                try
                {
                    SytarexDeviceDiscovery.RegisterDevice(new SytarexOnlineDevice(productId, CommunicationInterfaces.IDP, CommunicationInterfaces.XTPRO, NONE, NONE));
                    SytarexDeviceDiscovery.RegisterDevice(new SytarexOnlineDevice(productId, CommunicationInterfaces.SYTAREX_USB, NONE, CommunicationInterfaces.FTP, NONE));
                    // The second registration ORs into the first entry for the same id. Management
                    // becomes IDP | SYTAREX_USB, data keeps XTPRO from the first call, and
                    // configuration takes FTP from the second.
                    SytarexOnlineDevice entry = Registered()[productId];
                    Assert.Equal(CommunicationInterfaces.IDP | CommunicationInterfaces.SYTAREX_USB, entry.SupportedManagementInterfaces);
                    Assert.Equal(CommunicationInterfaces.XTPRO, entry.SupportedDataInterfaces);
                    Assert.Equal(CommunicationInterfaces.FTP, entry.SupportedConfigurationInterfaces);

                    // Clearing some bits keeps the entry with the rest.
                    SytarexDeviceDiscovery.UnregisterDevice(new SytarexOnlineDevice(productId, CommunicationInterfaces.IDP, CommunicationInterfaces.XTPRO, NONE, NONE));
                    // Unregistering IDP management and XTPRO data clears only those bits. That
                    // leaves SYTAREX_USB for management, NONE for data and FTP for configuration.
                    entry = Registered()[productId];
                    Assert.Equal(CommunicationInterfaces.SYTAREX_USB, entry.SupportedManagementInterfaces);
                    Assert.Equal(NONE, entry.SupportedDataInterfaces);
                    Assert.Equal(CommunicationInterfaces.FTP, entry.SupportedConfigurationInterfaces);

                    // Masks that match exactly remove the entry.
                    SytarexDeviceDiscovery.UnregisterDevice(new SytarexOnlineDevice(productId, CommunicationInterfaces.SYTAREX_USB, NONE, CommunicationInterfaces.FTP, NONE));
                    Assert.False(Registered().ContainsKey(productId));
                }
                finally
                {
                    // The entry is removed directly as well, because an assertion that fails
                    // partway leaves it registered, and the next id or test must start clean.
                    Registered().Remove(productId);
                    SytarexDeviceDiscovery.UnregisterDevice(new SytarexOnlineDevice(productId, NONE, NONE, NONE, NONE));
                }
            }
        }

        [Fact]
        public void InterfacesFollowPriorityAndFallBackToPlaceholdersWhenPathsGo()
        {
            // Flag order inside each mask does not matter. The masks allow IDP or USB for
            // management and data, USB or FTP for configuration, and only FTP for firmware.
            SytarexOnlineDevice product = new SytarexOnlineDevice(0x100,
                CommunicationInterfaces.IDP | CommunicationInterfaces.SYTAREX_USB,
                CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.IDP,
                CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.FTP,
                CommunicationInterfaces.FTP);
            SytarexOnlineDevice network = new SytarexOnlineDevice(NewPath("net"), CommunicationInterfaces.IDP);
            SytarexOnlineDevice usb = new SytarexOnlineDevice(NewPath("usb"), CommunicationInterfaces.SYTAREX_USB);

            // With only the network path, each role takes the first kind the product allows that
            // the path can serve. Management and data use IDP. Configuration falls to FTP, because
            // its mask has no IDP. Firmware uses FTP. The name comes from the path.
            SytarexOnlineDevice device = new SytarexOnlineDevice(product, network);
            Assert.IsType<IdpManagementInterface>(device.ManagementInterface);
            Assert.IsType<IdpDataInterface>(device.DataInterface);
            Assert.IsType<FtpConfigurationInterface>(device.ConfigurationInterface);
            Assert.IsType<FtpFirmwareInterface>(device.FirmwareInterface);
            Assert.Equal("net", device.Name);

            // A USB path comes first in every priority list that supports it.
            device.AddActiveDevice(usb);
            // Adding the USB path moves management, data and configuration to USB and the name to
            // "usb". Firmware stays on FTP, the only kind its mask allows.
            Assert.Equal(CommunicationInterfaces.SYTAREX_USB, device.ActiveManagementInterface);
            Assert.IsType<SytarexUsbManagementInterface>(device.ManagementInterface);
            Assert.IsType<SytarexUsbDataInterface>(device.DataInterface);
            Assert.IsType<SytarexUsbConfigurationInterface>(device.ConfigurationInterface);
            Assert.IsType<FtpFirmwareInterface>(device.FirmwareInterface);
            Assert.Equal("usb", device.Name);

            device.RemoveActiveDevice(usb);
            // Removing the USB path returns the device to the remaining IDP path.
            Assert.Equal(CommunicationInterfaces.IDP, device.ActiveManagementInterface);
            Assert.IsType<IdpManagementInterface>(device.ManagementInterface);
            Assert.IsType<IdpDataInterface>(device.DataInterface);

            device.RemoveActiveDevice(network);
            // With no path left, the device is offline and each role holds the exact base class.
            // The placeholders answer with failure: ResetDevice returns false and the data
            // interface reports NotConnected.
            Assert.False(device.IsOnline);
            Assert.Equal(CommunicationInterfaces.NONE, device.ActiveManagementInterface);
            Assert.Equal(typeof(BaseManagementInterface), device.ManagementInterface.GetType());
            Assert.Equal(typeof(BaseDataInterface), device.DataInterface.GetType());
            Assert.Equal(typeof(BaseConfigurationInterface), device.ConfigurationInterface.GetType());
            Assert.Equal(typeof(BaseFirmwareInterface), device.FirmwareInterface.GetType());
            Assert.False(device.ManagementInterface.ResetDevice());
            Assert.Equal(InterfaceConnectionStatus.NotConnected, device.DataInterface.GetConnectionStatus());
        }

        [Fact]
        public void EmptyPasswordFallsBackToDeviceIdText()
        {
            Path path = NewPath("dev");
            // The product gives user "admin" and an empty password.
            SytarexOnlineDevice product = new SytarexOnlineDevice(0x100, CommunicationInterfaces.IDP, CommunicationInterfaces.NONE,
                CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, "admin", "");
            SytarexOnlineDevice device = new SytarexOnlineDevice(product, new SytarexOnlineDevice(path, CommunicationInterfaces.IDP));
            // The empty password is replaced by the device id as text, here "ID-dev" from NewPath.
            // It is also written to the path, together with the user name.
            Assert.Equal("ID-dev", device.AuthenticationPassword);
            Assert.Equal("ID-dev", path.AuthenticationPassword);
            Assert.Equal("admin", path.AuthenticationUserName);

            device.AuthenticationPassword = "secret";
            // Setting the password on the device writes it through to the path.
            Assert.Equal("secret", path.AuthenticationPassword);
        }

        [Fact]
        public void SameDeviceSameHardwareAndMatchingProduct()
        {
            SytarexOnlineDevice a = new SytarexOnlineDevice(NewPath("a", 0x3011), CommunicationInterfaces.IDP);
            SytarexOnlineDevice a2 = new SytarexOnlineDevice(NewPath("a", 0x3011), CommunicationInterfaces.SYTAREX_USB);
            SytarexOnlineDevice b = new SytarexOnlineDevice(NewPath("b", 0x3011), CommunicationInterfaces.IDP);
            Path compatiblePath = NewPath("c", 0x3100);
            compatiblePath.CompatibleId = 0x3011;
            SytarexOnlineDevice compatible = new SytarexOnlineDevice(compatiblePath, CommunicationInterfaces.IDP);
            SytarexOnlineDevice any = new SytarexOnlineDevice(CommunicationInterfaces.IDP, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE);

            // a and a2 have the same product and DeviceId and differ only in their interface, so
            // they are the same device. b has a different DeviceId, and compatible has a different
            // ProductId, so neither is the same device as a. Devices built from masks alone, with
            // no path, count as the same as each other but not as one with a path.
            Assert.True(a.IsSameDevice(a2));
            Assert.False(a.IsSameDevice(b));
            Assert.False(a.IsSameDevice(compatible));
            Assert.True(any.IsSameDevice(new SytarexOnlineDevice(CommunicationInterfaces.IDP, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE)));
            Assert.False(any.IsSameDevice(a));

            // Same hardware holds for a and b because all paths share HardwareId {1, 2}. It holds
            // both ways between a (0x3011) and compatible (0x3100 with CompatibleId 0x3011). It
            // fails against the device without a path.
            Assert.True(a.IsSameHardware(b));
            Assert.True(a.IsSameHardware(compatible));
            Assert.True(compatible.IsSameHardware(a));
            Assert.False(a.IsSameHardware(any));

            // Matching is one-sided: the device without a path matches a, but a does not match it.
            // a does not match compatible, and null matches nothing.
            Assert.True(any.IsMatchingDevice(a));
            Assert.False(a.IsMatchingDevice(any));
            Assert.False(a.IsMatchingDevice(compatible));
            Assert.False(any.IsMatchingDevice(null));
        }

        [Fact]
        public void ProtocolAndRevisionStrings()
        {
            // The two ids are named separately and joined by " - ", and an unnamed first id 0
            // prints "Unknown". A second id of 60 makes the whole result "Unknown".
            Assert.Equal("Modbus - BACnet", SytarexOnlineDevice.GetMSFirmwareProtocolString(1, 2));
            Assert.Equal("FLN - Basys", SytarexOnlineDevice.GetMSFirmwareProtocolString(7, 53));
            Assert.Equal("Unknown - Modbus", SytarexOnlineDevice.GetMSFirmwareProtocolString(0, 1));
            Assert.Equal("Unknown", SytarexOnlineDevice.GetMSFirmwareProtocolString(1, 60));
            // With two numbers, the minor part is padded to three digits: 1, 5 gives "V1.005".
            // With a build, the minor part is written as is and the build is padded to two digits:
            // 12, 3 gives "1203", and 2, 3 gives "203". A custom part of 0 is left out, while 4
            // adds ".4".
            Assert.Equal("V1.005", SytarexOnlineDevice.GetFirmwareRevisionString(1, 5));
            Assert.Equal("V1.1203", SytarexOnlineDevice.GetFirmwareRevisionString(1, 12, 3));
            Assert.Equal("V1.203", SytarexOnlineDevice.GetFirmwareRevisionString(1, 2, 3, 0));
            Assert.Equal("V1.203.4", SytarexOnlineDevice.GetFirmwareRevisionString(1, 2, 3, 4));
            // The dotted form writes plain numbers without padding or a V. It also leaves out a
            // custom part of 0.
            Assert.Equal("1.5", SytarexOnlineDevice.GetDottedFirmwareRevisionString(1, 5));
            Assert.Equal("1.2.3", SytarexOnlineDevice.GetDottedFirmwareRevisionString(1, 2, 3, 0));
            Assert.Equal("1.2.3.4", SytarexOnlineDevice.GetDottedFirmwareRevisionString(1, 2, 3, 4));
        }
    }
}
