/*
 * xUnit creates a new UsbTests instance for each test, so the constructor and Dispose frame every
 * test. The constructor sets SYTAREX_USB_DEVICES to a per-process temp folder and subscribes to
 * the discovery events, and Dispose undoes both. Within a test, Start registers one product and
 * starts discovery. Plug writes a <name>.device file of key=value lines to make a simulated device
 * appear, and Unplug deletes it. Attach and detach events are queued, and Next takes them in
 * arrival order with a 5 second limit.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;
using SolbeVo.Device_Interfaces.USB;
using Xunit;

namespace SolbeVo.Tests
{
    /// <summary>
    /// SYTAREX USB devices through discovery, plugged into the USB driver stand-in
    /// (stubs/SytarexUsbDriver) by writing a device file, unplugged by deleting it.
    /// Dispose is each test's finally: it stops discovery, unregisters, unsubscribes and removes
    /// the device files.
    /// </summary>
    public class UsbTests : IDisposable
    {
        /// <summary>
        /// Both flags together let one product match devices running their application and devices
        /// in the DFU bootloader; each attached device reports which of the two is active.
        /// </summary>
        private const CommunicationInterfaces USB_MANAGEMENT = CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.ATMEL_DFU;
        /// <summary>
        /// The process id in the name keeps separate test processes from sharing device files.
        /// </summary>
        private static readonly string DevicesFolder = Path.Combine(Path.GetTempPath(), "solbevo-usb-tests-" + Process.GetCurrentProcess().Id);

        /// <summary>
        /// BlockingCollection lets Next wait for an event raised on any thread.
        /// </summary>
        private readonly BlockingCollection<SytarexOnlineDevice> _attached = new BlockingCollection<SytarexOnlineDevice>();
        private readonly BlockingCollection<SytarexOnlineDevice> _detached = new BlockingCollection<SytarexOnlineDevice>();
        /// <summary>
        /// Null until Start, so Dispose unregisters only when a test registered a product.
        /// </summary>
        private SytarexOnlineDevice _product;

        public UsbTests()
        {
            // The variable is process-wide and is set before any discovery starts in this test.
            Environment.SetEnvironmentVariable("SYTAREX_USB_DEVICES", DevicesFolder);
            Directory.CreateDirectory(DevicesFolder);
            SytarexDeviceDiscovery.DeviceAttached += OnAttached;
            SytarexDeviceDiscovery.DeviceDetached += OnDetached;
        }

        public void Dispose()
        {
            SytarexDeviceDiscovery.StopDiscovery();
            if (_product != null)
            {
                SytarexDeviceDiscovery.UnregisterDevice(_product);
            }
            SytarexDeviceDiscovery.DeviceAttached -= OnAttached;
            SytarexDeviceDiscovery.DeviceDetached -= OnDetached;
            // Deletes the device files together with any drive folder and firmware files a test
            // wrote there.
            Directory.Delete(DevicesFolder, true);
        }

        private void OnAttached(object sender, SytarexDeviceDiscoveryEventArgs e) { _attached.Add(e.Device); }

        private void OnDetached(object sender, SytarexDeviceDiscoveryEventArgs e) { _detached.Add(e.Device); }

        private void Start(uint productId, CommunicationInterfaces data, CommunicationInterfaces configuration, CommunicationInterfaces firmware)
        {
            _product = new SytarexOnlineDevice(productId, USB_MANAGEMENT, data, configuration, firmware);
            SytarexDeviceDiscovery.RegisterDevice(_product);
            SytarexDeviceDiscovery.StartDiscovery();
        }

        /// <summary>
        /// For "unit1" this is &lt;DevicesFolder&gt;/unit1.device.
        /// </summary>
        private static string DeviceFile(string name) { return Path.Combine(DevicesFolder, name + ".device"); }

        private static void Plug(string name, params string[] lines) { File.WriteAllLines(DeviceFile(name), lines); }

        private static void Unplug(string name) { File.Delete(DeviceFile(name)); }

        /// <summary>
        /// A value the simulated device keeps in its file.
        /// </summary>
        private static string DeviceState(string name, string key)
        {
            // Returns the text after "key=" on the one matching line, or null when there is none;
            // two matching lines make SingleOrDefault throw. A key of "firmware" does not match a
            // "coproc_firmware=" line, because StartsWith compares from the first character.
            return File.ReadAllLines(DeviceFile(name)).Where(line => line.StartsWith(key + "=")).Select(line => line.Substring(key.Length + 1)).SingleOrDefault();
        }

        /// <summary>
        /// BitConverter gives "0A-FF", and dropping the dashes gives "0AFF", the form the firmware
        /// checks compare against the device file.
        /// </summary>
        private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", ""); }

        private static SytarexOnlineDevice Next(BlockingCollection<SytarexOnlineDevice> events)
        {
            Assert.True(events.TryTake(out SytarexOnlineDevice device, 5000), "no discovery event");
            return device;
        }

        [Fact]
        public void ApplicationAndDfuDevicesAttachWithTheirManagementAndDetachWhenUnplugged()
        {
            Start(0x2001, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE);
            Plug("unit1", "product_id=0x2001");
            // mode=dfu makes this device appear in its bootloader, so it attaches with ATMEL_DFU
            // active.
            Plug("unit2", "product_id=0x2001", "mode=dfu");

            // Keying by the active interface makes the checks independent of attach order; two
            // devices with the same active interface would make ToDictionary throw.
            var devices = new[] { Next(_attached), Next(_attached) }.ToDictionary(device => device.ActiveManagementInterface);
            // DeviceId holds the device file's name in ASCII.
            Assert.Equal("unit1", Encoding.ASCII.GetString(devices[CommunicationInterfaces.SYTAREX_USB].DeviceId));
            Assert.IsType<SytarexUsbManagementInterface>(devices[CommunicationInterfaces.SYTAREX_USB].ManagementInterface);
            Assert.Equal("unit2", Encoding.ASCII.GetString(devices[CommunicationInterfaces.ATMEL_DFU].DeviceId));
            Assert.IsType<AtmelDfuManagementInterface>(devices[CommunicationInterfaces.ATMEL_DFU].ManagementInterface);

            Unplug("unit1");
            Unplug("unit2");
            // The intersection counts 2 only if both detach events carry the devices that
            // attached.
            Assert.Equal(2, new[] { Next(_detached), Next(_detached) }.Intersect(devices.Values).Count());
            Assert.All(devices.Values, device => Assert.False(device.IsOnline));
        }

        [Fact]
        public void ASubscriberThatThrowsDoesNotHoldUpLaterAttaches()
        {
            SytarexDeviceDiscoveryEventHandler throwOnce = null;
            // Declared as null first so the lambda can refer to itself and unsubscribe before
            // throwing; OnAttached was subscribed earlier, in the constructor.
            throwOnce = (sender, e) => { SytarexDeviceDiscovery.DeviceAttached -= throwOnce; throw new InvalidOperationException(); };
            SytarexDeviceDiscovery.DeviceAttached += throwOnce;
            Plug("unit1", "product_id=0x2001");
            Start(0x2001, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE);
            Assert.Equal("unit1", Encoding.ASCII.GetString(Next(_attached).DeviceId)); // from the startup scan, then throwOnce throws

            // unit2 is plugged after throwOnce has thrown and removed itself, and its attach must
            // still arrive.
            Plug("unit2", "product_id=0x2001");
            Assert.Equal("unit2", Encoding.ASCII.GetString(Next(_attached).DeviceId));
        }

        [Fact]
        public void UnregisteringAProductTakesOnlyItsAttachedDevicesOffline()
        {
            // A second product with CUSTOM management, so its device is not one of the USB device
            // files.
            var plugin = new SytarexOnlineDevice(0x7E57u, CommunicationInterfaces.CUSTOM, CommunicationInterfaces.NONE,
                CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, "TestPlugin.dll");
            try
            {
                SytarexDeviceDiscovery.RegisterDevice(plugin);
                Start(0x2001, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE);
                Plug("unit", "product_id=0x2001");
                // Two attaches are expected, one per product, keyed by ProductId.
                var devices = new[] { Next(_attached), Next(_attached) }.ToDictionary(device => device.ProductId);

                SytarexDeviceDiscovery.UnregisterDevice(plugin);
                // Unregistering takes that product's device offline at once and removes it from
                // GetAttachedDevices, while the USB device stays.
                Assert.False(devices[0x7E57u].IsOnline);
                Assert.Same(devices[0x2001u], Assert.Single(SytarexDeviceDiscovery.GetAttachedDevices()));

                SytarexDeviceDiscovery.UnregisterDevice(_product);
                Assert.False(devices[0x2001u].IsOnline);
                Assert.Empty(SytarexDeviceDiscovery.GetAttachedDevices());
                // Neither unregistration raised DeviceDetached.
                Assert.Empty(_detached);
            }
            finally
            {
                // Runs even after a failed assertion; on success this unregisters the plugin
                // product a second time, which the test expects to pass without error.
                SytarexDeviceDiscovery.UnregisterDevice(plugin);
            }
        }

        [Fact]
        public void ManagementCallsReachTheDeviceAndAResetDeviceComesBack()
        {
            Start(0x2002, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE);
            // port0=100;200;3 is expected to read back as tx 100, rx 200 and errors 3.
            Plug("unit", "product_id=0x2002", "compatibility_id=0x2000", "status=9", "info=Gateway V1.2", "port0=100;200;3");
            BaseManagementInterface management = Next(_attached).ManagementInterface;

            Assert.True(management.GetDeviceStatus(out SytarexDeviceStatus status));
            Assert.Equal(SytarexDeviceStatus.INVALID_CONFIG, status);
            Assert.True(management.GetDeviceInfo(out string info));
            Assert.Equal("Gateway V1.2", info);
            Assert.True(management.PingCoprocessor(500));
            Assert.True(management.GetCoprocessorComStatus(out bool comStatus) && comStatus);
            Assert.True(management.GetNumInterfaces(out byte interfaces));
            // Two interfaces means index 1 is the last valid one, which is why index 2 is refused
            // further down.
            Assert.Equal(2, interfaces);
            Assert.True(management.GetInterfaceName(1, out string name));
            Assert.Equal("Ethernet 2", name);
            // Changing interface 1 reports resetRequired, yet the new values read back at once
            // while interface 0 keeps DHCP.
            Assert.True(management.SetNetworkSettings(1, false, IPAddress.Parse("10.0.0.5"), IPAddress.Parse("255.0.0.0"), IPAddress.Parse("10.0.0.1"), out bool resetRequired) && resetRequired);
            Assert.True(management.GetNetworkSettings(1, out bool dhcp, out IPAddress ip, out IPAddress mask, out IPAddress gateway));
            Assert.Equal(new object[] { false, "10.0.0.5", "255.0.0.0", "10.0.0.1" }, new object[] { dhcp, ip.ToString(), mask.ToString(), gateway.ToString() });
            Assert.True(management.GetNetworkSettings(0, out dhcp, out ip, out mask, out gateway) && dhcp);
            Assert.False(management.GetInterfaceName(2, out name));
            Assert.True(management.GetCompatibilityId(out uint compatibilityId));
            Assert.Equal(0x2000u, compatibilityId);
            Assert.True(management.GetPortStatistics(0, out uint tx, out uint rx, out uint errors));
            Assert.Equal(new uint[] { 100, 200, 3 }, new[] { tx, rx, errors });

            // A reset appears as a detach of the same product followed by a fresh attach whose
            // management interface answers.
            Assert.True(management.ResetDevice());
            Assert.Equal(0x2002u, Next(_detached).ProductId);
            Assert.True(Next(_attached).ManagementInterface.GetDeviceStatus(out status));
        }

        [Theory]
        [InlineData(0x2003u, 1)]
        [InlineData(0x3003u, 2)]
        [InlineData(0x3009u, 1)]
        public void DataIsWrittenAndReadBackInElementsOfTheProductsSize(uint productId, int elementSize)
        {
            Start(productId, CommunicationInterfaces.SYTAREX_USB, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE);
            Plug("unit", "product_id=" + productId);
            BaseDataInterface data = Next(_attached).DataInterface;

            byte[] written = Enumerable.Range(1, 3 * elementSize).Select(i => (byte)i).ToArray();
            // Address and count are in elements: writing 3 at 2 and reading 5 from 0 returns 2
            // zero elements before the written bytes. With elementSize 2, written is 1..6 and read
            // is 0,0,0,0,1,2,3,4,5,6.
            Assert.True(data.WriteDeviceData(2, 3, written));
            Assert.True(data.ReadDeviceData(0, 5, out byte[] read));
            Assert.Equal(new byte[2 * elementSize].Concat(written), read);
        }

        [Fact]
        public void ConfigurationIsWrittenAndReadBackWithProgressAndACancelKeepsTheOldOne()
        {
            Start(0x2004, CommunicationInterfaces.NONE, CommunicationInterfaces.SYTAREX_USB, CommunicationInterfaces.NONE);
            // net1 gives interface 1 its starting network settings, which
            // InvalidateNetworkParameters is expected to replace at the end.
            Plug("unit", "product_id=0x2004", "net1=0;10.0.0.5;255.0.0.0;10.0.0.1");
            SytarexOnlineDevice device = Next(_attached);
            BaseConfigurationInterface configuration = device.ConfigurationInterface;
            var progress = new BlockingCollection<int>();
            configuration.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);

            byte[] deviceConfig = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            byte[] coprocessorConfig = Encoding.ASCII.GetBytes("coprocessor settings");
            Assert.True(configuration.WriteDeviceConfiguration(deviceConfig));
            // The values match 256-byte chunks with the percentage truncated: 256, 512 and 768 of
            // 1000 bytes give 25, 51 and 76.
            Assert.Equal(new[] { 0, 25, 51, 76, 100 }, progress);
            Assert.True(configuration.WriteCoprocessorConfiguration(coprocessorConfig));
            Assert.True(configuration.ReadDeviceConfiguration(out byte[] read));
            Assert.Equal(deviceConfig, read);
            Assert.True(configuration.ReadCoprocessorConfiguration(out read));
            Assert.Equal(coprocessorConfig, read);

            // Sets the flag on the first report above 0, so the write stops after its first chunk
            // and returns false; the configuration read next must still be the earlier one.
            ProgressChangedEventHandler cancelAfterFirstChunk = (sender, e) => configuration.IsOperationCancelled = e.ProgressPercentage > 0;
            configuration.ProgressChanged += cancelAfterFirstChunk;
            Assert.False(configuration.WriteDeviceConfiguration(new byte[1000]));
            configuration.ProgressChanged -= cancelAfterFirstChunk;
            // Cleared by hand, after the handler is removed, so the following read is not
            // cancelled.
            configuration.IsOperationCancelled = false;
            Assert.True(configuration.ReadDeviceConfiguration(out read));
            Assert.Equal(deviceConfig, read);

            Assert.True(configuration.InvalidateNetworkParameters());
            Assert.True(device.ManagementInterface.GetNetworkSettings(1, out bool dhcp, out IPAddress ip, out _, out _));
            Assert.True(dhcp);
            Assert.Equal(IPAddress.Any, ip);
        }

        [Fact]
        public void FirmwareFilesReachTheDeviceAndItsDfuBootloader()
        {
            // Firmware goes through both USB modes, so the same product can be updated from the
            // application and from the bootloader.
            Start(0x2005, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, USB_MANAGEMENT);
            Plug("unit", "product_id=0x2005");
            string application = Path.Combine(DevicesFolder, "application.bin");
            string coprocessor = Path.Combine(DevicesFolder, "coprocessor.bin");
            string update = Path.Combine(DevicesFolder, "update.bin");
            File.WriteAllBytes(application, Enumerable.Range(0, 700).Select(i => (byte)i).ToArray());
            File.WriteAllBytes(coprocessor, Encoding.ASCII.GetBytes("coprocessor image"));
            File.WriteAllBytes(update, Encoding.ASCII.GetBytes("application image 2"));
            SytarexOnlineDevice device = Next(_attached);

            Assert.True(device.FirmwareInterface.UpdateDeviceFirmware(application, SytarexFirmwareTypes.APPLICATION));
            Assert.True(device.FirmwareInterface.UpdateCoprocessorFirmware(coprocessor, SytarexFirmwareTypes.APPLICATION));
            // A missing source file is refused with false rather than an exception.
            Assert.False(device.FirmwareInterface.UpdateDeviceFirmware(Path.Combine(DevicesFolder, "missing.bin"), SytarexFirmwareTypes.APPLICATION));
            // The device file records each image as hex under firmware and coproc_firmware, so Hex
            // of each source file must match.
            Assert.Equal(Hex(File.ReadAllBytes(application)), DeviceState("unit", "firmware"));
            Assert.Equal(Hex(File.ReadAllBytes(coprocessor)), DeviceState("unit", "coproc_firmware"));

            // Toggling the mode appears as a detach and then a new attach with the other
            // management interface active; the device file keeps the name unit throughout.
            Assert.True(device.ManagementInterface.ToggleDeviceMode());
            Next(_detached);
            SytarexOnlineDevice bootloader = Next(_attached);
            Assert.Equal(CommunicationInterfaces.ATMEL_DFU, bootloader.ActiveManagementInterface);
            Assert.True(bootloader.FirmwareInterface.UpdateDeviceFirmware(update, SytarexFirmwareTypes.APPLICATION));
            Assert.Equal(Hex(File.ReadAllBytes(update)), DeviceState("unit", "firmware"));

            Assert.True(bootloader.ManagementInterface.ToggleDeviceMode());
            Next(_detached);
            Assert.Equal(CommunicationInterfaces.SYTAREX_USB, Next(_attached).ActiveManagementInterface);
        }

        [Fact]
        public void MassStorageConfigurationAndFirmwareAreFilesOnTheDrive()
        {
            Start(0x2006, CommunicationInterfaces.NONE, CommunicationInterfaces.USB_MASS_STORAGE, CommunicationInterfaces.USB_MASS_STORAGE);
            string drive = Path.Combine(DevicesFolder, "drive");
            Directory.CreateDirectory(drive);
            Plug("nodrive", "product_id=0x2006");
            // A device file without drive= gives the device no drive, so a configuration write to
            // it fails.
            Assert.False(Next(_attached).ConfigurationInterface.WriteDeviceConfiguration("site.cfg", new byte[1]));
            // drive= names a folder inside DevicesFolder that serves as the device's drive.
            Plug("unit", "product_id=0x2006", "drive=drive");
            SytarexOnlineDevice device = Next(_attached);
            string source = Path.Combine(DevicesFolder, "application.bin");
            File.WriteAllBytes(source, Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray());

            byte[] config = Encoding.ASCII.GetBytes("site configuration");
            // Backslash and forward slash separators both land in CFG/site.cfg on the drive.
            Assert.True(device.ConfigurationInterface.WriteDeviceConfiguration(@"CFG\site.cfg", config));
            Assert.Equal(config, File.ReadAllBytes(Path.Combine(drive, "CFG", "site.cfg")));
            Assert.True(device.ConfigurationInterface.ReadDeviceConfiguration("CFG/site.cfg", out byte[] read));
            Assert.Equal(config, read);
            // 40 percent of 2500 bytes is 1000, the progress reported after the first chunk, and
            // that is where the handler sets the cancel flag.
            device.ConfigurationInterface.ProgressChanged += (sender, e) => device.ConfigurationInterface.IsOperationCancelled = e.ProgressPercentage == 40;
            Assert.False(device.ConfigurationInterface.WriteDeviceConfiguration("CFG/site.cfg", new byte[2500])); // cancelled after the first chunk
            // After the cancel the folder holds only site.cfg, still with its earlier content, so
            // the partial write left no other file behind.
            Assert.Equal(new[] { "site.cfg" }, Directory.GetFiles(Path.Combine(drive, "CFG")).Select(Path.GetFileName));
            Assert.Equal(config, File.ReadAllBytes(Path.Combine(drive, "CFG", "site.cfg")));
            // Null content deletes the file, and deleting a file that is already gone still
            // succeeds.
            Assert.True(device.ConfigurationInterface.WriteDeviceConfiguration("CFG/site.cfg", null));
            Assert.False(File.Exists(Path.Combine(drive, "CFG", "site.cfg")));
            Assert.True(device.ConfigurationInterface.WriteDeviceConfiguration("CFG/site.cfg", null));

            // The first argument is the target path on the drive and the second the local source
            // file.
            Assert.True(device.FirmwareInterface.UpdateDeviceFirmware("FW/application.bin", source, SytarexFirmwareTypes.APPLICATION));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(drive, "FW", "application.bin")));
        }
    }
}
