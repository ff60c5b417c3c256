// STAND-IN for the SYTAREX USB driver's managed API and for the SYTAREX devices on the bus.
// The vendor driver and real devices cannot be had here. Each simulated device is one file named
// <name>.device in the folder that the SYTAREX_USB_DEVICES environment variable names (default:
// sytarex_usb_devices under the temp folder). Creating the file plugs the device in, deleting it
// unplugs it. The file holds key=value lines: the identity the driver reports and the state the
// device keeps, which the device rewrites as commands change it (see SimulatedDevice.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SytarexUsbDriver
{
    /// <summary>
    /// A device on the bus, as the driver reports it.
    /// </summary>
    public class UsbDeviceInfo
    {
        /// <summary>
        /// Driver path that commands are sent to.
        /// </summary>
        public string Path { get; set; }
        public uint ProductId { get; set; }
        public byte[] DeviceId { get; set; }
        public byte[] SerialNumber { get; set; }
        public byte[] HardwareId { get; set; }
        public uint CompatibilityId { get; set; }
        public string Name { get; set; }
        public string FirmwareName { get; set; }
        /// <summary>
        /// Firmware ids 1 and 2.
        /// </summary>
        public byte[] FirmwareIds { get; set; }
        /// <summary>
        /// Application revision: major, minor, build, custom.
        /// </summary>
        public byte[] Revision { get; set; }
        /// <summary>
        /// Bootloader revision: major, minor, build.
        /// </summary>
        public byte[] BootloaderRevision { get; set; }
        /// <summary>
        /// True when the device runs its bootloader rather than its application.
        /// </summary>
        public bool IsBootloader { get; set; }
        /// <summary>
        /// True when the bootloader is the Atmel DFU bootloader.
        /// </summary>
        public bool IsAtmelDfu { get; set; }
        /// <summary>
        /// Folder of the device's mass-storage drive, or null when it has none.
        /// </summary>
        public string MassStorageDrive { get; set; }
    }

    /// <summary>
    /// The driver's calls: list the devices on the bus and transfer a command to one of them.
    /// </summary>
    public static class UsbDriver
    {
        public const string DEVICES_FOLDER_VARIABLE = "SYTAREX_USB_DEVICES";
        public const string DEVICE_FILE_EXTENSION = ".device";

        /// <summary>
        /// Serialises the access to the bus, so one command or listing runs at a time.
        /// </summary>
        private static readonly object _busLock = new object();

        /// <summary>
        /// Folder holding one file per plugged device.
        /// </summary>
        public static string DevicesFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(DEVICES_FOLDER_VARIABLE);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "sytarex_usb_devices") : folder;
            }
        }

        /// <summary>
        /// Lists the devices on the bus. A file that is not (yet) a complete device file is left
        /// out.
        /// </summary>
        public static List<UsbDeviceInfo> EnumerateDevices()
        {
            List<UsbDeviceInfo> devices = new List<UsbDeviceInfo>();
            lock (_busLock)
            {
                Directory.CreateDirectory(DevicesFolder);
                foreach (string path in Directory.GetFiles(DevicesFolder))
                {
                    try
                    {
                        SimulatedDevice device = Path.GetExtension(path) == DEVICE_FILE_EXTENSION ? SimulatedDevice.Load(path) : null;
                        if (device != null && device.IsOnBus)
                        {
                            devices.Add(device.Info);
                        }
                    }
                    catch (IOException)
                    {
                        // Being written right now: listed on the next call.
                    }
                }
            }
            return devices;
        }

        /// <summary>
        /// Sends a command (opcode and payload) to the device and returns its response (status
        /// byte and data), or null when the device is not on the bus or does not answer within
        /// timeout milliseconds.
        /// </summary>
        public static byte[] Transfer(string devicePath, byte[] command, int timeout)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            do
            {
                lock (_busLock)
                {
                    try
                    {
                        SimulatedDevice device = SimulatedDevice.Load(devicePath);
                        return device != null && device.IsOnBus ? device.Handle(command) : null;
                    }
                    catch (IOException)
                    {
                        // The device file is busy: try again until the timeout.
                    }
                }
                Thread.Sleep(20);
            }
            while (DateTime.UtcNow < deadline);
            return null;
        }
    }
}
