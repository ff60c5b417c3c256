using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;
using SolbeVo;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;
using SolbeVo.Ethernet.IDP;
using SYTAREX.MvvmLight.Messaging;

namespace Example
{
    /// <summary>
    /// Discovers a network device and a USB device, shows each one, writes and reads back a few
    /// data bytes, and updates the network device's firmware with a file asked for through a
    /// FileDialogMessage.
    /// </summary>
    public static class Program
    {
        private const uint NETWORK_PRODUCT_ID = 0x3100;
        private const uint USB_PRODUCT_ID = 0x2001;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe <firmware file>");
                return 2;
            }

            IdpDevice.BroadcastAddress = IPAddress.Parse("127.255.255.255");
            SytarexOnlineDevice networkProduct = new SytarexOnlineDevice(NETWORK_PRODUCT_ID, CommunicationInterfaces.IDP,
                CommunicationInterfaces.XTPRO, CommunicationInterfaces.FTP, CommunicationInterfaces.FTP, "admin", "secret");
            SytarexOnlineDevice usbProduct = new SytarexOnlineDevice(USB_PRODUCT_ID, CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.ATMEL_DFU,
                CommunicationInterfaces.SYTAREX_USB, CommunicationInterfaces.SYTAREX_USB, CommunicationInterfaces.SYTAREX_USB);

            Dictionary<uint, SytarexOnlineDevice> attached = new Dictionary<uint, SytarexOnlineDevice>();
            ManualResetEvent bothAttached = new ManualResetEvent(false);
            SytarexDeviceDiscovery.DeviceAttached += (sender, e) =>
            {
                lock (attached)
                {
                    attached[e.Device.ProductId] = e.Device;
                    if (attached.Count == 2)
                    {
                        bothAttached.Set();
                    }
                }
            };
            SytarexDeviceDiscovery.RegisterDevice(networkProduct);
            SytarexDeviceDiscovery.RegisterDevice(usbProduct);
            SytarexDeviceDiscovery.StartDiscovery();
            try
            {
                if (!bothAttached.WaitOne(30000))
                {
                    throw new TimeoutException("the network and the USB device were not both attached");
                }
                foreach (SytarexOnlineDevice device in attached.Values)
                {
                    ShowDevice(device);
                }
                UpdateFirmware(attached[NETWORK_PRODUCT_ID], args[0]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("failed: " + ex.Message);
                return 1;
            }
            finally
            {
                SytarexDeviceDiscovery.StopDiscovery();
            }
        }

        private static void ShowDevice(SytarexOnlineDevice device)
        {
            SytarexDeviceStatus status;
            string info;
            byte[] written = { 0x12, 0x34, 0x56, 0x78 }, read;

            // A network device's interfaces come up once the device answers directly.
            WaitUntil(() => device.DataInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE, "data interface of " + device.Name);
            Console.WriteLine("{0} at {1}, firmware {2}", device.Name, device.Address, device.FirmwareRevision);
            Check(device.ManagementInterface.GetDeviceStatus(out status), "device status");
            Console.WriteLine("  status: {0}", status);
            Check(device.ManagementInterface.GetDeviceInfo(out info), "device info");
            Console.WriteLine("  info: {0}", info.Replace("\n", "\n        "));
            Check(device.DataInterface.WriteDeviceData(0, (uint)written.Length, written), "data write");
            Check(device.DataInterface.ReadDeviceData(0, (uint)written.Length, out read), "data read");
            Console.WriteLine("  data written {0}, read back {1}", BitConverter.ToString(written), BitConverter.ToString(read));
        }

        private static void UpdateFirmware(SytarexOnlineDevice device, string firmwareFile)
        {
            // The view answers the view model's file dialog message with the program's argument.
            object view = new object(), viewModel = new object();
            Messenger.Default.Register<FileDialogMessage>(view, message => message.ProcessCallback(true, firmwareFile));

            string chosenFile = null;
            Messenger.Default.Send(new FileDialogMessage(viewModel, FileDialogMessage.FileDialogTypes.OpenFileDialog,
                (result, fileName) => chosenFile = result == true ? fileName : null));
            Check(chosenFile != null, "firmware file choice");

            Check(device.FirmwareInterface.UpdateDeviceFirmware("FW/" + Path.GetFileName(chosenFile), chosenFile, SytarexFirmwareTypes.APPLICATION),
                "firmware update of " + device.Name);
            Console.WriteLine("{0} firmware updated from {1}", device.Name, chosenFile);
        }

        private static void WaitUntil(Func<bool> condition, string what)
        {
            for (int waited = 0; !condition(); waited += 200)
            {
                Check(waited < 30000, what);
                Thread.Sleep(200);
            }
        }

        private static void Check(bool ok, string what)
        {
            if (!ok)
            {
                throw new InvalidOperationException(what + " did not succeed");
            }
        }
    }
}
