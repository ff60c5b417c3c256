using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;
using SytarexUsbDriver;

namespace SolbeVo.Usb
{
    /// <summary>
    /// SYTAREX devices on USB. Keeps a record for each device the USB driver lists, raises the
    /// attach and detach events while the watch started by Initialize runs, and carries out each
    /// operation as a command (opcode and payload) sent to the device through the driver. Long
    /// transfers go in chunks, report progress and stop when cancelled.
    /// </summary>
    public static class SytarexUsb
    {
        /// <summary>
        /// How often the watch reads the driver's device list.
        /// </summary>
        private const int POLL_INTERVAL_MS = 250;
        /// <summary>
        /// Most data bytes sent or asked for in one command.
        /// </summary>
        private const int CHUNK_SIZE = 256;
        /// <summary>
        /// Timeout of the DFU bootloader's commands, which the callers do not give.
        /// </summary>
        private const int DFU_TIMEOUT_MS = 5000;
        private const byte STATUS_OK = 0;

        private const byte RESET = 0x01;
        private const byte TOGGLE_MODE = 0x02;
        private const byte GET_STATUS = 0x03;
        private const byte GET_DEVICE_INFO = 0x04;
        private const byte PING_COPROCESSOR = 0x05;
        private const byte GET_COPROCESSOR_STATUS = 0x06;
        private const byte GET_NUM_INTERFACES = 0x07;
        private const byte GET_INTERFACE_NAME = 0x08;
        private const byte GET_NETWORK_SETTINGS = 0x09;
        private const byte SET_NETWORK_SETTINGS = 0x0A;
        private const byte GET_COMPATIBILITY_ID = 0x0B;
        private const byte GET_PORT_STATISTICS = 0x0C;
        private const byte INVALIDATE_NETWORK = 0x0D;
        private const byte READ_DATABASE = 0x10;
        private const byte WRITE_DATABASE = 0x11;
        /// <summary>
        /// An area (configuration or firmware) is written as begin (total length), chunks, end;
        /// the device takes the new contents only at the end, so a transfer stopped half way
        /// leaves the old ones.
        /// </summary>
        private const byte AREA_BEGIN_WRITE = 0x20;
        private const byte AREA_WRITE = 0x21;
        private const byte AREA_END_WRITE = 0x22;
        private const byte AREA_SIZE = 0x23;
        private const byte AREA_READ = 0x24;
        private const byte DFU_START_APPLICATION = 0x30;

        private const byte AREA_CONFIG = 0;
        private const byte AREA_COPROCESSOR_CONFIG = 1;
        private const byte AREA_FIRMWARE = 2;
        private const byte AREA_BOOTLOADER_FIRMWARE = 3;
        private const byte AREA_COPROCESSOR_FIRMWARE = 4;

        public enum SytarexUsbDeviceStatus : byte { NORMAL, INVALID_TICK_TIMER_CONFIG, TASK_INITIALIZATION_ERROR, RESOURCE_ALLOCATION_ERROR, MEMORY_ALLOCATION_ERROR, INTERNAL_ERROR, OBJECT_ALLOCATION_ERROR, PROTOCOL_FIRMWARE_ERROR, PASSTHROUGH_MODE, INVALID_CONFIGURATION, HOST_COMMUNICATION_ERROR, UNAUTHORIZED_EXECUTION_ERROR }
        public delegate void SytarexUsbEventHandler(object sender, SytarexUsbEventArgs e);
        public class SytarexUsbEventArgs : EventArgs
        {
            public SytarexUsbDevice Device { get; private set; }
            public SytarexUsbEventArgs(SytarexUsbDevice device) { Device = device; }
        }

        /// <summary>
        /// One device as the driver lists it, in one mode: when it switches between application
        /// and bootloader it goes away and comes back as a new record.
        /// </summary>
        public class SytarexUsbDevice : IActiveDevice
        {
            /// <summary>
            /// USB paths of one kind have equal priority.
            /// </summary>
            private static readonly IComparer<IActiveDevice> EQUAL_PRIORITY = Comparer<IActiveDevice>.Create((first, second) => 0);

            internal SytarexUsbDevice(UsbDeviceInfo info)
            {
                PriorityComparer = EQUAL_PRIORITY;
                DeviceBusyLock = new object();
                Name = info.Name;
                Address = info.Path;
                FirmwareId1 = info.FirmwareIds[0];
                FirmwareId2 = info.FirmwareIds[1];
                MajorRevision = info.Revision[0];
                MinorRevision = info.Revision[1];
                BuildRevision = info.Revision[2];
                CustomRevision = info.Revision[3];
                BootloaderMajorRevision = info.BootloaderRevision[0];
                BootloaderMinorRevision = info.BootloaderRevision[1];
                BootloaderBuildRevision = info.BootloaderRevision[2];
                FirmwareName = info.FirmwareName;
                FirmwareRevision = SytarexOnlineDevice.GetFirmwareRevisionString(MajorRevision, MinorRevision, BuildRevision, CustomRevision);
                BootloaderFirmwareRevision = SytarexOnlineDevice.GetFirmwareRevisionString(BootloaderMajorRevision, BootloaderMinorRevision, BootloaderBuildRevision);
                ProductId = info.ProductId;
                DeviceId = info.DeviceId;
                CompatibleId = info.CompatibilityId;
                SerialNumber = info.SerialNumber;
                HardwareId = info.HardwareId;
                IsDeviceReachable = true;
                DeviceEndianness = SytarexDeviceEndianness.ENDIAN_LITTLE;
                IsBootloader = info.IsBootloader;
                IsAtmelDfu = info.IsAtmelDfu;
                MassStorageDrive = info.MassStorageDrive;
            }

            public IComparer<IActiveDevice> PriorityComparer { get; private set; }
            public object DeviceBusyLock { get; private set; }
            public string Name { get; private set; }
            /// <summary>
            /// The driver's path of the device.
            /// </summary>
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
            /// <summary>
            /// True while the device is plugged in.
            /// </summary>
            public bool IsDeviceReachable { get; private set; }
            public SytarexDeviceEndianness DeviceEndianness { get; private set; }
            public bool IsRemoteDevice { get { return false; } }
            public RemoteDeviceDetails RemoteDetails { get { return null; } }
            /// <summary>
            /// Folder of the device's mass-storage drive, or null when it has none.
            /// </summary>
            public string MassStorageDrive { get; private set; }
            internal bool IsBootloader { get; private set; }
            internal bool IsAtmelDfu { get; private set; }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Never raised: the priority of a USB path does not change.
            /// </summary>
            public event EventHandler PriorityChanged { add { } remove { } }

            /// <summary>
            /// Same product and device id, whichever record or mode.
            /// </summary>
            public bool IsSameDevice(IActiveDevice activeDevice)
            {
                SytarexUsbDevice device = activeDevice as SytarexUsbDevice;
                return device != null && device.ProductId == ProductId && device.DeviceId.SequenceEqual(DeviceId);
            }

            internal bool IsListedAs(UsbDeviceInfo info)
            {
                return info.Path == Address && info.IsBootloader == IsBootloader && info.IsAtmelDfu == IsAtmelDfu;
            }

            internal void SetUnplugged()
            {
                IsDeviceReachable = false;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsDeviceReachable"));
            }
        }

        /// <summary>
        /// Records of the devices on the bus, applications and bootloaders; also the lock for it.
        /// </summary>
        private static readonly List<SytarexUsbDevice> _devices = new List<SytarexUsbDevice>();
        private static readonly object _watchLock = new object();
        private static Thread _watchThread;
        private static ManualResetEvent _stopWatch;

        public static event SytarexUsbEventHandler DeviceAttached;
        public static event SytarexUsbEventHandler DeviceDetached;
        public static event SytarexUsbEventHandler BootloaderAttached;
        public static event SytarexUsbEventHandler BootloaderDetached;

        /// <summary>
        /// Takes the devices on the bus now without events, then watches the driver's list and
        /// raises an event for each device that comes or goes. Does nothing while watching.
        /// </summary>
        public static void Initialize()
        {
            lock (_watchLock)
            {
                if (_watchThread == null)
                {
                    UpdateDevices(false);
                    ManualResetEvent stopWatch = new ManualResetEvent(false);
                    _stopWatch = stopWatch;
                    _watchThread = new Thread(() =>
                    {
                        while (!stopWatch.WaitOne(POLL_INTERVAL_MS))
                        {
                            UpdateDevices(true);
                        }
                    });
                    _watchThread.IsBackground = true;
                    _watchThread.Start();
                }
            }
        }

        /// <summary>
        /// Ends the watch, after the events of its last look at the list.
        /// </summary>
        public static void Stop()
        {
            Thread watchThread;
            lock (_watchLock)
            {
                watchThread = _watchThread;
                _watchThread = null;
                _stopWatch?.Set();
            }
            if (watchThread != null && watchThread != Thread.CurrentThread)
            {
                watchThread.Join();
            }
        }

        public static List<SytarexUsbDevice> GetConnectedDevices()
        {
            lock (_devices)
            {
                return _devices.Where(device => !device.IsBootloader).ToList();
            }
        }

        public static List<SytarexUsbDevice> GetConnectedBootloaders()
        {
            lock (_devices)
            {
                return _devices.Where(device => device.IsBootloader).ToList();
            }
        }

        public static bool IsDeviceAtmelBootloader(SytarexUsbDevice device)
        {
            return device != null && device.IsAtmelDfu;
        }

        /// <summary>
        /// The device goes off the bus while it restarts and comes back.
        /// </summary>
        public static bool ResetDevice(SytarexUsbDevice device, int timeout)
        {
            return Command(device, RESET, new byte[0], timeout) != null;
        }

        /// <summary>
        /// An application device restarts in its bootloader, which then comes back as a
        /// bootloader; a SYTAREX bootloader restarts the application.
        /// </summary>
        public static bool ToggleDeviceMode(SytarexUsbDevice device, int timeout)
        {
            return Command(device, TOGGLE_MODE, new byte[0], timeout) != null;
        }

        public static bool GetDeviceStatus(SytarexUsbDevice device, out SytarexUsbDeviceStatus status, int timeout)
        {
            byte[] response = Command(device, GET_STATUS, new byte[0], timeout);
            status = response != null ? (SytarexUsbDeviceStatus)response[0] : SytarexUsbDeviceStatus.NORMAL;
            return response != null;
        }

        public static bool GetDeviceInfo(SytarexUsbDevice device, out string devInfo, int timeout)
        {
            byte[] response = Command(device, GET_DEVICE_INFO, new byte[0], timeout);
            devInfo = response != null ? Encoding.ASCII.GetString(response) : null;
            return response != null;
        }

        /// <summary>
        /// The device pings its coprocessor, waiting up to pingTimeout for the answer.
        /// </summary>
        public static bool PingCoProcessor(SytarexUsbDevice device, UInt16 pingTimeout, int timeout)
        {
            return Command(device, PING_COPROCESSOR, BitConverter.GetBytes(pingTimeout), timeout) != null;
        }

        public static bool GetCoProcessorComStatus(SytarexUsbDevice device, out bool comStatus, int timeout)
        {
            byte[] response = Command(device, GET_COPROCESSOR_STATUS, new byte[0], timeout);
            comStatus = response != null && response[0] != 0;
            return response != null;
        }

        public static bool GetNumInterfaces(SytarexUsbDevice device, out byte numInterfaces, int timeout)
        {
            byte[] response = Command(device, GET_NUM_INTERFACES, new byte[0], timeout);
            numInterfaces = response != null ? response[0] : (byte)0;
            return response != null;
        }

        public static bool GetInterfaceName(SytarexUsbDevice device, byte ifc, out string name, int timeout)
        {
            byte[] response = Command(device, GET_INTERFACE_NAME, new byte[] { ifc }, timeout);
            name = response != null ? Encoding.ASCII.GetString(response) : null;
            return response != null;
        }

        public static bool GetNetworkSettings(SytarexUsbDevice device, byte ifc, out bool dhcpEnabled, out IPAddress ipAddress, out IPAddress subnetMask, out IPAddress defaultGateway, int timeout)
        {
            byte[] response = Command(device, GET_NETWORK_SETTINGS, new byte[] { ifc }, timeout);
            dhcpEnabled = response != null && response[0] != 0;
            ipAddress = response != null ? new IPAddress(response.Skip(1).Take(4).ToArray()) : null;
            subnetMask = response != null ? new IPAddress(response.Skip(5).Take(4).ToArray()) : null;
            defaultGateway = response != null ? new IPAddress(response.Skip(9).Take(4).ToArray()) : null;
            return response != null;
        }

        /// <summary>
        /// Addresses may be null when DHCP is enabled; they are sent as 0.0.0.0.
        /// </summary>
        public static bool SetNetworkSettings(SytarexUsbDevice device, byte ifc, bool dhcpEnabled, IPAddress ipAddress, IPAddress subnetMask, IPAddress defaultGateway, out bool resetRequired, int timeout)
        {
            byte[] response = Command(device, SET_NETWORK_SETTINGS, Pack(writer =>
            {
                writer.Write(ifc);
                writer.Write(dhcpEnabled);
                foreach (IPAddress address in new[] { ipAddress, subnetMask, defaultGateway })
                {
                    writer.Write((address ?? IPAddress.Any).GetAddressBytes());
                }
            }), timeout);
            resetRequired = response != null && response[0] != 0;
            return response != null;
        }

        public static bool GetCompatibilityId(SytarexUsbDevice device, out uint compatibilityId, int timeout)
        {
            byte[] response = Command(device, GET_COMPATIBILITY_ID, new byte[0], timeout);
            compatibilityId = response != null ? BitConverter.ToUInt32(response, 0) : 0;
            return response != null;
        }

        public static bool GetPortStatistics(SytarexUsbDevice device, byte portIndex, out uint txBytes, out uint rxBytes, out uint errBytes, int timeout)
        {
            byte[] response = Command(device, GET_PORT_STATISTICS, new byte[] { portIndex }, timeout);
            txBytes = response != null ? BitConverter.ToUInt32(response, 0) : 0;
            rxBytes = response != null ? BitConverter.ToUInt32(response, 4) : 0;
            errBytes = response != null ? BitConverter.ToUInt32(response, 8) : 0;
            return response != null;
        }

        /// <summary>
        /// Offset and length count elements of elementSize bytes: data holds length * elementSize
        /// bytes, written from byte offset * elementSize of the database.
        /// </summary>
        public static bool WriteDatabase(SytarexUsbDevice device, byte[] data, uint offset, uint length, int timeout, uint elementSize)
        {
            int byteCount = (int)(length * elementSize);
            if (data == null || data.Length < byteCount)
            {
                return false;
            }
            for (int done = 0; done < byteCount; done += CHUNK_SIZE)
            {
                int chunkLength = Math.Min(CHUNK_SIZE, byteCount - done);
                if (Command(device, WRITE_DATABASE, Pack(writer => { writer.Write((uint)(offset * elementSize + done)); writer.Write(data, done, chunkLength); }), timeout) == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads length elements of elementSize bytes from element offset, as WriteDatabase counts.
        /// </summary>
        public static bool ReadDatabase(SytarexUsbDevice device, out byte[] data, uint offset, uint length, int timeout, uint elementSize)
        {
            int byteCount = (int)(length * elementSize);
            data = null;
            byte[] buffer = new byte[byteCount];
            for (int done = 0; done < byteCount; done += CHUNK_SIZE)
            {
                int chunkLength = Math.Min(CHUNK_SIZE, byteCount - done);
                byte[] chunk = Command(device, READ_DATABASE, Pack(writer => { writer.Write((uint)(offset * elementSize + done)); writer.Write((ushort)chunkLength); }), timeout);
                if (chunk == null)
                {
                    return false;
                }
                Array.Copy(chunk, 0, buffer, done, chunkLength);
            }
            data = buffer;
            return true;
        }

        public static bool WriteDeviceConfig(SytarexUsbDevice device, byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            return WriteArea(device, AREA_CONFIG, configBuf, timeout, progress, isCancelled, "Writing Configuration");
        }

        public static bool ReadDeviceConfig(SytarexUsbDevice device, out byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            return ReadArea(device, AREA_CONFIG, out configBuf, timeout, progress, isCancelled, "Reading Configuration");
        }

        public static bool WriteCoProcConfig(SytarexUsbDevice device, byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            return WriteArea(device, AREA_COPROCESSOR_CONFIG, configBuf, timeout, progress, isCancelled, "Writing Coprocessor Configuration");
        }

        public static bool ReadCoProcConfig(SytarexUsbDevice device, out byte[] configBuf, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            return ReadArea(device, AREA_COPROCESSOR_CONFIG, out configBuf, timeout, progress, isCancelled, "Reading Coprocessor Configuration");
        }

        /// <summary>
        /// The device forgets the network settings of all its interfaces.
        /// </summary>
        public static bool InvalidateNetworkParameters(SytarexUsbDevice device, int timeout)
        {
            return Command(device, INVALIDATE_NETWORK, new byte[0], timeout) != null;
        }

        public static bool WriteDeviceFirmware(SytarexUsbDevice device, string fwFilePath, SytarexFirmwareTypes fwType, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            return WriteFirmwareFile(device, fwType == SytarexFirmwareTypes.BOOTLOADER ? AREA_BOOTLOADER_FIRMWARE : AREA_FIRMWARE, fwFilePath, timeout, progress, isCancelled);
        }

        public static bool UpdateCoProcFirmware(SytarexUsbDevice device, string fwFilePath, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            return WriteFirmwareFile(device, AREA_COPROCESSOR_FIRMWARE, fwFilePath, timeout, progress, isCancelled);
        }

        /// <summary>
        /// The DFU bootloader starts the application, which then comes back as an application
        /// device.
        /// </summary>
        public static bool StartApplication(SytarexUsbDevice device)
        {
            return Command(device, DFU_START_APPLICATION, new byte[0], DFU_TIMEOUT_MS) != null;
        }

        /// <summary>
        /// The DFU bootloader programs the application firmware from the file.
        /// </summary>
        public static bool AtmelDfuUpdateFirmware(SytarexUsbDevice device, string fwFilePath, Action<int, string> progress, Func<bool> isCancelled)
        {
            return WriteFirmwareFile(device, AREA_FIRMWARE, fwFilePath, DFU_TIMEOUT_MS, progress, isCancelled);
        }

        /// <summary>
        /// Compares the driver's list with the records: a record whose device is no longer listed
        /// is unplugged, a listed device without a record gets one. Detaches are raised before
        /// attaches, so a device that changed mode leaves before it comes back.
        /// </summary>
        private static void UpdateDevices(bool raiseEvents)
        {
            List<UsbDeviceInfo> listed = UsbDriver.EnumerateDevices();
            List<SytarexUsbDevice> gone, come;
            lock (_devices)
            {
                gone = _devices.Where(device => !listed.Any(device.IsListedAs)).ToList();
                come = listed.Where(info => !_devices.Any(device => device.IsListedAs(info))).Select(info => new SytarexUsbDevice(info)).ToList();
                _devices.RemoveAll(gone.Contains);
                _devices.AddRange(come);
            }
            foreach (SytarexUsbDevice device in gone)
            {
                device.SetUnplugged();
                if (raiseEvents)
                {
                    (device.IsBootloader ? BootloaderDetached : DeviceDetached)?.Invoke(null, new SytarexUsbEventArgs(device));
                }
            }
            foreach (SytarexUsbDevice device in come)
            {
                if (raiseEvents)
                {
                    (device.IsBootloader ? BootloaderAttached : DeviceAttached)?.Invoke(null, new SytarexUsbEventArgs(device));
                }
            }
        }

        /// <summary>
        /// Sends opcode and payload to the device and returns the data of its answer, or null when
        /// the device is unplugged, does not answer in time or answers with an error.
        /// </summary>
        private static byte[] Command(SytarexUsbDevice device, byte opcode, byte[] payload, int timeout)
        {
            if (device == null || !device.IsDeviceReachable)
            {
                return null;
            }
            byte[] response = UsbDriver.Transfer(device.Address, new[] { opcode }.Concat(payload).ToArray(), timeout);
            return response != null && response.Length > 0 && response[0] == STATUS_OK ? response.Skip(1).ToArray() : null;
        }

        private static byte[] Pack(Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                write(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static bool WriteFirmwareFile(SytarexUsbDevice device, byte area, string fwFilePath, int timeout, Action<int, string> progress, Func<bool> isCancelled)
        {
            byte[] image;
            progress(0, "Loading Firmware File...");
            try
            {
                image = File.ReadAllBytes(fwFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                progress(0, "Loading Firmware File Failed");
                return false;
            }
            return WriteArea(device, area, image, timeout, progress, isCancelled, "Writing Firmware");
        }

        /// <summary>
        /// Writes buffer to the area in chunks, reporting progress before each; a cancel stops the
        /// transfer before the device takes the new contents.
        /// </summary>
        private static bool WriteArea(SytarexUsbDevice device, byte area, byte[] buffer, int timeout, Action<int, string> progress, Func<bool> isCancelled, string operation)
        {
            int percent = 0;
            bool result = buffer != null && Command(device, AREA_BEGIN_WRITE, Pack(writer => { writer.Write(area); writer.Write(buffer.Length); }), timeout) != null;
            for (int done = 0; result && done < buffer.Length; done += CHUNK_SIZE)
            {
                percent = done * 100 / buffer.Length;
                progress(percent, operation + "...");
                int chunkLength = Math.Min(CHUNK_SIZE, buffer.Length - done);
                result = !isCancelled() && Command(device, AREA_WRITE, Pack(writer => { writer.Write(area); writer.Write(done); writer.Write(buffer, done, chunkLength); }), timeout) != null;
            }
            result = result && Command(device, AREA_END_WRITE, new[] { area }, timeout) != null;
            progress(result ? 100 : percent, operation + (result ? " Complete" : " Failed"));
            return result;
        }

        /// <summary>
        /// Reads the area in chunks, reporting progress before each; a cancel stops the transfer
        /// and gives no buffer.
        /// </summary>
        private static bool ReadArea(SytarexUsbDevice device, byte area, out byte[] buffer, int timeout, Action<int, string> progress, Func<bool> isCancelled, string operation)
        {
            byte[] size = Command(device, AREA_SIZE, new[] { area }, timeout);
            byte[] contents = size != null ? new byte[BitConverter.ToInt32(size, 0)] : null;
            bool result = contents != null;
            int percent = 0;
            for (int done = 0; result && done < contents.Length; done += CHUNK_SIZE)
            {
                percent = done * 100 / contents.Length;
                progress(percent, operation + "...");
                int chunkLength = Math.Min(CHUNK_SIZE, contents.Length - done);
                byte[] chunk = isCancelled() ? null : Command(device, AREA_READ, Pack(writer => { writer.Write(area); writer.Write(done); writer.Write((ushort)chunkLength); }), timeout);
                result = chunk != null;
                if (result)
                {
                    Array.Copy(chunk, 0, contents, done, chunkLength);
                }
            }
            progress(result ? 100 : percent, operation + (result ? " Complete" : " Failed"));
            buffer = result ? contents : null;
            return result;
        }
    }
}
