using System;
using System.IO;
using SolbeVo.Usb;

namespace SolbeVo.Device_Interfaces.USB
{
    /// <summary>
    /// Configuration as files on the mass-storage drive of a SYTAREX USB device, in the form the
    /// FTP configuration interface uses: paths are relative to the drive root, a null buffer
    /// deletes the file, a file that is not there counts as deleted and reads as a null buffer.
    /// </summary>
    public class UsbMassStorageConfigurationInterface : BaseConfigurationInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;

        public UsbMassStorageConfigurationInterface(SytarexUsb.SytarexUsbDevice activeDevice) : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Only a device whose drive is there can do operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return UsbMassStorage.HasDrive(_activeDevice); } }

        public override bool SupportsFiles { get { return true; } }

        /// <summary>
        /// Writes configBuf to the file, creating its folders, or deletes the file when configBuf
        /// is null.
        /// </summary>
        public override bool WriteDeviceConfiguration(string configFilePath, byte[] configBuf)
        {
            bool opStatus = false;
            if (!string.IsNullOrEmpty(configFilePath) && GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    ReportProgressChanged(0, "Connecting to Device...");
                    string filePath = UsbMassStorage.GetDrivePath(_activeDevice, configFilePath);
                    try
                    {
                        if (configBuf == null)
                        {
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                            opStatus = true;
                        }
                        else
                        {
                            opStatus = UsbMassStorage.WriteFile(filePath, configBuf, ReportProgressChanged, CheckIsOperationCancelled, "Writing Configuration File...");
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        opStatus = false;
                    }
                    ReportProgressChanged(opStatus ? 100 : 0, opStatus ? "Writing Configuration File Complete" : "Writing Configuration File Failed");
                }
            }
            return opStatus;
        }

        /// <summary>
        /// Reads the file; a file that is not there gives true with configBuf null, as over FTP.
        /// </summary>
        public override bool ReadDeviceConfiguration(string configFilePath, out byte[] configBuf)
        {
            bool opStatus = false;
            configBuf = null;
            if (!string.IsNullOrEmpty(configFilePath) && GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    ReportProgressChanged(0, "Connecting to Device...");
                    string filePath = UsbMassStorage.GetDrivePath(_activeDevice, configFilePath);
                    try
                    {
                        if (!CheckIsOperationCancelled())
                        {
                            configBuf = File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
                            opStatus = true;
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        opStatus = false;
                    }
                    ReportProgressChanged(opStatus ? 100 : 0, opStatus ? "Reading Configuration File Complete" : "Reading Configuration File Failed");
                }
            }
            return opStatus;
        }
    }

    /// <summary>
    /// Firmware copied as a file onto the mass-storage drive of a SYTAREX USB device, in the form
    /// the FTP firmware interface uses: the destination is relative to the drive root.
    /// </summary>
    public class UsbMassStorageFirmwareInterface : BaseFirmwareInterface
    {
        protected SytarexUsb.SytarexUsbDevice _activeDevice;

        public UsbMassStorageFirmwareInterface(SytarexUsb.SytarexUsbDevice activeDevice) : base(activeDevice)
        {
            _activeDevice = activeDevice;
        }

        /// <summary>
        /// Only a device whose drive is there can do operations.
        /// </summary>
        public override bool CanDoInterfaceOperations { get { return UsbMassStorage.HasDrive(_activeDevice); } }

        public override bool SupportsDestinationFiles { get { return true; } }

        /// <summary>
        /// Copies the source file to destFwFilePath on the drive, creating its folders.
        /// </summary>
        public override bool UpdateDeviceFirmware(string destFwFilePath, string srcFwFilePath, SytarexFirmwareTypes fwType)
        {
            bool opStatus = false;
            if (!string.IsNullOrEmpty(srcFwFilePath) && !string.IsNullOrEmpty(destFwFilePath) && GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    ReportProgressChanged(0, "Loading Firmware File...");
                    try
                    {
                        byte[] fileData = File.ReadAllBytes(srcFwFilePath);
                        opStatus = UsbMassStorage.WriteFile(UsbMassStorage.GetDrivePath(_activeDevice, destFwFilePath), fileData, ReportProgressChanged, CheckIsOperationCancelled, "Writing Firmware...");
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        opStatus = false;
                    }
                    ReportProgressChanged(opStatus ? 100 : 0, opStatus ? "Updating Firmware Complete" : "Updating Firmware Failed");
                }
            }
            return opStatus;
        }
    }

    /// <summary>
    /// Files on a device's mass-storage drive.
    /// </summary>
    internal static class UsbMassStorage
    {
        /// <summary>
        /// Bytes written between progress reports and cancel checks.
        /// </summary>
        private const int CHUNK_SIZE = 1000;

        internal static bool HasDrive(SytarexUsb.SytarexUsbDevice device)
        {
            return device != null && !string.IsNullOrEmpty(device.MassStorageDrive) && Directory.Exists(device.MassStorageDrive);
        }

        /// <summary>
        /// Full path of a path relative to the drive root, with either separator.
        /// </summary>
        internal static string GetDrivePath(SytarexUsb.SytarexUsbDevice device, string relativePath)
        {
            return Path.Combine(device.MassStorageDrive, relativePath.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Writes data in chunks, reporting progress before each; false when cancelled. The chunks
        /// go to a part file that replaces the file only when complete, so a cancel keeps the old
        /// file.
        /// </summary>
        internal static bool WriteFile(string filePath, byte[] data, Action<int, string> progress, Func<bool> isCancelled, string message)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            string partPath = filePath + ".part";
            using (FileStream stream = File.Create(partPath))
            {
                for (int done = 0; done < data.Length; done += CHUNK_SIZE)
                {
                    progress(done * 100 / data.Length, message);
                    if (isCancelled())
                    {
                        stream.Close();
                        File.Delete(partPath);
                        return false;
                    }
                    stream.Write(data, done, Math.Min(CHUNK_SIZE, data.Length - done));
                }
            }
            File.Delete(filePath);
            File.Move(partPath, filePath);
            return true;
        }
    }
}
