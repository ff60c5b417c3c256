/*
 * Checks that a product registered with the CUSTOM interface masks gets its discovery and its
 * interfaces from a plug-in assembly named by file, and that a missing assembly attaches nothing.
 * The tests subscribe to the static DeviceAttached and DeviceDetached events, register the product
 * and start discovery, then read what the events delivered. Every step is undone in finally, in
 * reverse: stop discovery, unregister, unsubscribe. Discovery state is static and shared by all
 * tests, so anything left registered or subscribed would leak into the next one.
 */
using System.Collections.Generic;
using System.Text;
using SolbeVo.Device_Discoverers;
using Xunit;

namespace SolbeVo.Tests
{
    /// <summary>
    /// Devices and interfaces from a plug-in DLL (tests/TestPlugin) placed in the application folder.
    /// </summary>
    public class CustomPluginTests
    {
        private const string PluginDll = "TestPlugin.dll";
        private const uint PluginProductId = 0x7E57u;

        /// <summary>
        /// Management and data both use CUSTOM, configuration and firmware use none, and the last
        /// argument names the DLL to load. The finally blocks pass a fresh instance built here to
        /// UnregisterDevice, so the masks they clear equal the registered ones.
        /// </summary>
        private static SytarexOnlineDevice CustomProduct(string dllName)
        {
            return new SytarexOnlineDevice(PluginProductId, CommunicationInterfaces.CUSTOM, CommunicationInterfaces.CUSTOM,
                CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, dllName);
        }

        [Fact]
        public void PluginDeviceAttachesWithPluginInterfacesAndDetachesWhenGone()
        {
            var attached = new List<SytarexOnlineDevice>();
            var detached = new List<SytarexOnlineDevice>();
            SytarexDeviceDiscoveryEventHandler onAttached = (s, e) => attached.Add(e.Device);
            SytarexDeviceDiscoveryEventHandler onDetached = (s, e) => detached.Add(e.Device);
            SytarexDeviceDiscovery.DeviceAttached += onAttached;
            SytarexDeviceDiscovery.DeviceDetached += onDetached;
            try
            {
                SytarexDeviceDiscovery.RegisterDevice(CustomProduct(PluginDll));
                // The assertions right after this call read attached without waiting, so the test
                // expects StartDiscovery to raise DeviceAttached for the plug-in device before it
                // returns.
                SytarexDeviceDiscovery.StartDiscovery();

                SytarexOnlineDevice device = Assert.Single(attached);
                Assert.Equal(CommunicationInterfaces.CUSTOM, device.ActiveManagementInterface);
                var management = device.ManagementInterface;
                // The plug-in's types are compared by full name, since this test only sees them
                // through the assembly loaded at run time.
                Assert.Equal("TestPlugin.TestPluginManagementInterface", management.GetType().FullName);
                Assert.True(management.GetDeviceInfo(out string info));
                Assert.Equal("Test plug-in device V1.203", info);
                Assert.Equal("TestPlugin.TestPluginDataInterface", device.DataInterface.GetType().FullName);
                Assert.True(device.DataInterface.ReadDeviceData(7, 4, out byte[] data));
                Assert.Equal("DATA", Encoding.ASCII.GetString(data));

                // The discoverer type is looked up in the assembly of the loaded management
                // interface, so the call reaches the same loaded copy of the plug-in that
                // discovery uses. It is invoked as a static method with no arguments.
                management.GetType().Assembly.GetType("TestPlugin.TestPluginDiscoverer").GetMethod("ReportDeviceGone").Invoke(null, null);

                // Assert.Same requires the detach event to carry the very object that was
                // attached, not an equal copy.
                Assert.Same(device, Assert.Single(detached));
                Assert.False(device.IsOnline);
                Assert.Empty(SytarexDeviceDiscovery.GetAttachedDevices());
            }
            finally
            {
                SytarexDeviceDiscovery.StopDiscovery();
                SytarexDeviceDiscovery.UnregisterDevice(CustomProduct(PluginDll));
                SytarexDeviceDiscovery.DeviceAttached -= onAttached;
                SytarexDeviceDiscovery.DeviceDetached -= onDetached;
            }
        }

        [Fact]
        public void MissingPluginDllAttachesNothingAndLeavesDiscovererInactive()
        {
            const string missingDll = "NoSuchPlugin.dll";
            var attached = new List<SytarexOnlineDevice>();
            SytarexDeviceDiscoveryEventHandler onAttached = (s, e) => attached.Add(e.Device);
            SytarexDeviceDiscovery.DeviceAttached += onAttached;
            try
            {
                SytarexDeviceDiscovery.RegisterDevice(CustomProduct(missingDll));
                SytarexDeviceDiscovery.StartDiscovery();
                Assert.Empty(attached);
                Assert.Empty(SytarexDeviceDiscovery.GetAttachedDevices());

                // A discoverer built directly on the missing file shows the same at its own level:
                // StartDiscovery returns without throwing and IsActive stays false.
                var discoverer = new CustomDeviceDiscoverer(missingDll);
                discoverer.StartDiscovery();
                Assert.False(discoverer.IsActive);
            }
            finally
            {
                SytarexDeviceDiscovery.StopDiscovery();
                SytarexDeviceDiscovery.UnregisterDevice(CustomProduct(missingDll));
                SytarexDeviceDiscovery.DeviceAttached -= onAttached;
            }
        }
    }
}
