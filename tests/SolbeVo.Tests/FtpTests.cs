/*
 * Runs configuration and firmware transfers over FTP against devices found through IDP discovery.
 * FtpServer starts a python3 pyftpdlib process on one address and port. That process serves a
 * fresh temporary folder with write permission and the given account. The constructor returns only
 * once the port accepts TCP connections, and Dispose stops the process and deletes the folder.
 * Each test nests IdpStandIn, which supplies devices from spec strings, with one or more FtpServer
 * instances and an IdpDiscovery for the registered products. Online then waits until both
 * FTP-based interfaces report ONLINE before any transfer starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using SolbeVo.Device_Interfaces;
using SolbeVo.Ethernet.IDP;
using Xunit;

namespace SolbeVo.Tests
{
    /// <summary>
    /// The FTP side of a stand-in device: a real FTP server (Debian's pyftpdlib) on the device's
    /// address, serving a fresh folder with the device's user name and password.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// Each instance gets its own folder named with a new GUID, so servers never share files.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "solbevo-ftp-" + Guid.NewGuid().ToString("N"));

        public FtpServer(string address, int port, string user = "admin", string password = "secret")
        {
            Directory.CreateDirectory(Root);
            // The -w option grants write access, which the upload and delete tests need. User and
            // password must match what the product registration supplies, or login is refused.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i {0} -p {1} -u {2} -P {3} -d \"{4}\" -w", address, port, user, password, Root))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // The redirected error output is read asynchronously so the pipe is drained and cannot
            // fill up and block the server process.
            _process.BeginErrorReadLine();
            // Polls until a TCP connect succeeds, or fails the test after 10000 ms.
            Assert.True(IdpDiscovery.WaitUntil(() => Accepts(address, port), 10000), "FTP server did not start on " + address);
        }

        public string PathOf(string devicePath)
        {
            // Joins a device path to the served folder, so tests can check on disk what arrived
            // over FTP.
            return Path.Combine(Root, devicePath);
        }

        public void Dispose()
        {
            // The process is killed only while it still runs. WaitForExit then makes sure it has
            // ended before its folder is deleted.
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.WaitForExit();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// A SocketException means nothing is listening yet, so the check returns false. Any other
        /// exception propagates to the caller.
        /// </summary>
        private static bool Accepts(string address, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Parse(address), port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>Configuration and firmware files on IDP-discovered devices through FTP</summary>
    public class FtpTests
    {
        /// <summary>
        /// Holds 250 bytes with the values 0 to 249.
        /// </summary>
        private static readonly byte[] CONTENT = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Management is found over IDP, and configuration and firmware go over FTP, logging in as
        /// admin with the given password.
        /// </summary>
        private static SytarexOnlineDevice Product(uint productId, string password)
        {
            return new SytarexOnlineDevice(productId, CommunicationInterfaces.IDP, CommunicationInterfaces.NONE,
                CommunicationInterfaces.FTP, CommunicationInterfaces.FTP, "admin", password);
        }

        private static string Spec(string address, uint productId, string extra = "")
        {
            return string.Format("ip={0},mac=02:00:00:00:01:{1},product=0x{2:X},user=admin,password=secret{3}", address, address.Split('.').Last(), productId, extra);
        }

        private static SytarexOnlineDevice Online(IdpDiscovery discovery, string address)
        {
            SytarexOnlineDevice device = discovery.WaitAttached(address);
            // Attachment alone is not enough: both FTP-based interfaces must report ONLINE within
            // 15000 ms before the device is returned.
            Assert.True(IdpDiscovery.WaitUntil(() => device.ConfigurationInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE
                && device.FirmwareInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE, 15000));
            return device;
        }

        [Fact]
        public void ConfigurationFilesAreWrittenReadDeletedAndNetworkParametersInvalidated()
        {
            // Both devices' servers accept password "secret", but product 0x3102 is registered
            // with "wrong", so the second device's login at the end is refused.
            using (new IdpStandIn(Spec("127.0.0.71", 0x3101), Spec("127.0.0.72", 0x3102)))
            using (FtpServer ftp = new FtpServer("127.0.0.71", 21))
            using (new FtpServer("127.0.0.72", 21))
            using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3101, "secret"), Product(0x3102, "wrong")))
            {
                BaseConfigurationInterface configuration = Online(discovery, "127.0.0.71").ConfigurationInterface;
                Assert.True(configuration.SupportsFiles);
                List<int> progress = new List<int>();
                configuration.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);

                // The backslashes in the device path arrive on the server as forward-slash
                // folders. Missing folders are created on the way. The reported progress steps are
                // 0, 40, 80 and 100.
                Assert.True(configuration.WriteDeviceConfiguration("PLC\\Line 1\\plc.cfg", CONTENT));
                Assert.Equal(CONTENT, File.ReadAllBytes(ftp.PathOf("PLC/Line 1/plc.cfg")));
                Assert.Equal(new[] { 0, 40, 80, 100 }, progress.Distinct());

                Assert.True(configuration.ReadDeviceConfiguration("PLC/Line 1/plc.cfg", out byte[] read));
                Assert.Equal(CONTENT, read);

                // Writing null deletes the file. A second delete of a file that no longer exists
                // still returns true.
                Assert.True(configuration.WriteDeviceConfiguration("PLC/Line 1/plc.cfg", null));
                Assert.False(File.Exists(ftp.PathOf("PLC/Line 1/plc.cfg")));
                Assert.True(configuration.WriteDeviceConfiguration("PLC/Line 1/plc.cfg", null)); // nothing left to delete

                Directory.CreateDirectory(ftp.PathOf("CFG"));
                File.WriteAllBytes(ftp.PathOf("CFG/config.bin"), CONTENT);
                // Invalidating network parameters deletes CFG/config.bin on the device.
                Assert.True(configuration.InvalidateNetworkParameters());
                Assert.False(File.Exists(ftp.PathOf("CFG/config.bin")));
                // CFG is now a folder on the server, so uploading a file under that name fails and
                // surfaces as a WebException.
                Assert.Throws<WebException>(() => configuration.WriteDeviceConfiguration("CFG", CONTENT)); // a folder: the server refuses the file

                BaseConfigurationInterface refused = Online(discovery, "127.0.0.72").ConfigurationInterface;
                Assert.Throws<AuthenticationException>(() => refused.WriteDeviceConfiguration("plc.cfg", CONTENT));
            }
        }

        [Fact]
        public void FirmwareFileIsPutOnTheDeviceWithProgress()
        {
            string firmwareFile = Path.GetTempFileName();
            File.WriteAllBytes(firmwareFile, CONTENT);
            try
            {
                using (new IdpStandIn(Spec("127.0.0.73", 0x3103)))
                using (FtpServer ftp = new FtpServer("127.0.0.73", 21))
                using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3103, "secret")))
                {
                    BaseFirmwareInterface firmware = Online(discovery, "127.0.0.73").FirmwareInterface;
                    List<int> progress = new List<int>();
                    firmware.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);

                    Assert.True(firmware.UpdateDeviceFirmware("FW/app.bin", firmwareFile, SytarexFirmwareTypes.APPLICATION));
                    Assert.Equal(CONTENT, File.ReadAllBytes(ftp.PathOf("FW/app.bin")));
                    Assert.Equal(100, progress.Last());

                    List<string> messages = new List<string>();
                    firmware.ProgressChanged += (sender, e) => messages.Add((string)e.UserState);
                    // Handlers run in the order they were added. This one sets
                    // IsOperationCancelled when the "Writing Firmware..." status arrives, so the
                    // upload stops, never reports "Programming Complete", and ends with "Updating
                    // Firmware Failed".
                    firmware.ProgressChanged += (sender, e) => firmware.IsOperationCancelled |= (string)e.UserState == "Writing Firmware...";
                    Assert.False(firmware.UpdateDeviceFirmware("FW/app.bin", firmwareFile, SytarexFirmwareTypes.APPLICATION));
                    Assert.DoesNotContain("Programming Complete", messages);
                    Assert.Equal("Updating Firmware Failed", messages.Last());
                }
            }
            finally
            {
                File.Delete(firmwareFile);
            }
        }

        [Fact]
        public void RemoteDeviceBehindNatUsesItsConfigurationAndFirmwarePorts()
        {
            string firmwareFile = Path.GetTempFileName();
            File.WriteAllBytes(firmwareFile, CONTENT);
            try
            {
                // The nat_idp entry sets this device's IDP port to 14074. Two FTP servers on one
                // address stand for the separate configuration and firmware ports.
                using (new IdpStandIn(Spec("127.0.0.74", 0x3104, ",nat_idp=14074")))
                using (FtpServer configurationFtp = new FtpServer("127.0.0.74", 2121))
                using (FtpServer firmwareFtp = new FtpServer("127.0.0.74", 2122))
                using (IdpDiscovery discovery = new IdpDiscovery(Product(0x3104, "secret")))
                {
                    // The remote registration supplies the NAT management port and the two FTP
                    // ports. The device is then known by address and port, as 616 waits for.
                    SytarexDeviceDiscovery.RegisterRemoteDevice(CommunicationInterfaces.IDP, new IdpDevice.RemoteIdpDeviceDetails
                    {
                        IpAddress = IPAddress.Parse("127.0.0.74"), UsesNAT = true, ManagementPort = 14074, ConfigurationPort = 2121, FirmwarePort = 2122
                    });
                    SytarexOnlineDevice device = Online(discovery, "127.0.0.74:14074");

                    Assert.True(device.ConfigurationInterface.WriteDeviceConfiguration("CFG/plc.cfg", CONTENT));
                    Assert.True(device.ConfigurationInterface.ReadDeviceConfiguration("CFG/plc.cfg", out byte[] read));
                    Assert.Equal(CONTENT, read);
                    Assert.True(device.FirmwareInterface.UpdateDeviceFirmware("FW/app.bin", firmwareFile, SytarexFirmwareTypes.APPLICATION));
                    // Each file must land only on the server for its own port: configuration on
                    // 2121 and firmware on 2122.
                    Assert.True(File.Exists(configurationFtp.PathOf("CFG/plc.cfg")));
                    Assert.True(File.Exists(firmwareFtp.PathOf("FW/app.bin")));
                    Assert.False(File.Exists(firmwareFtp.PathOf("CFG/plc.cfg")));
                }
            }
            finally
            {
                File.Delete(firmwareFile);
            }
        }
    }
}
