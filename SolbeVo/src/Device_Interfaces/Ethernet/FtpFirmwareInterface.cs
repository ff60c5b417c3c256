/*
 * Uploads a firmware image, read from a local file, to an IP device over FTP while holding the
 * device's busy lock for the whole transfer. The one method picks the target address and creates
 * any missing destination directory. It then writes the image in 1000-byte chunks with progress
 * reports, aborting if cancelled, and reads the server's reply. A service-temporarily-unavailable
 * reply causes a 100 ms pause and another attempt, with at most five retries. A not-logged-in
 * reply becomes an AuthenticationException, and other FTP replies are rethrown with the server's
 * status text.
 */
using System;
using SolbeVo.Ethernet.IDP;
using System.Security.Authentication;
using System.Net;
using System.IO;
using System.Threading;

namespace SolbeVo.Device_Interfaces.Ethernet
{
    /// <summary>
    /// This class implements a firmware interface for SYTAREX IP Discovery firmware device over Ethernet using FTP
    /// </summary>
    public class FtpFirmwareInterface : BaseFirmwareInterface
    {
        #region Private Fields

        /// <summary>
        /// Device for which this interfaces has been created
        /// Free to use within the class instead of casting the _activeDevice each time
        /// </summary>
        protected IdpDevice _activeDevice;

        #endregion
        #region BaseFirmwareInterface OVerriden Properties

        /// <summary>
        /// Indicates whether this interface instance can perform actual operations or not
        /// </summary>
        public override bool CanDoInterfaceOperations
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Tells callers that a destination path inside the device's file tree is accepted;
        /// UpdateDeviceFirmware uses destFwFilePath that way and falls back to the source file
        /// name.
        /// </summary>
        public override bool SupportsDestinationFiles
        {
            get
            {
                return true;
            }
        }

        #endregion
        #region Construtor(s)

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="activeDevice"></param>
        public FtpFirmwareInterface(IdpDevice activeDevice)
            : base(activeDevice)
        {
            // Kept typed as IdpDevice so the upload can read remote details, credentials and the
            // busy lock without casting.
            _activeDevice = activeDevice;
        }

        #endregion
        #region BaseFirmwareInterface Overriden Methods

        /// <summary>
        /// Updates devce firmware
        /// </summary>
        /// <param name="destFwFilePath">Relative path of firmawre file in device (Path is relative to File Transfer Interface's root directory)</param>
        /// <param name="srcFwFilePath">Source firmware file path</param>
        /// <param name="fwType">Type of firmware file</param>
        /// <returns>Returns true if update progress established, else false</returns>
        public override bool UpdateDeviceFirmware(string destFwFilePath, string srcFwFilePath, SytarexFirmwareTypes fwType)
        {
            // Becomes true only when a server reply arrives after every byte was written; every
            // other path leaves it false or throws.
            bool opStatus = false;
            FtpWebResponse connResp = null;
            Stream dataStream;
            // Filled from disk again on every attempt, so a retry re-reads the source file.
            byte[] fileData = null;
            string deviceFilePath;
            int bytesWritten, chunkLen;
            int progress = 0;
            // Set only by a 421 (service not available) reply and cleared at the start of each
            // attempt; it decides whether the do-while runs again.
            bool sentServiceRequest;
            // Counts retries across all attempts and is never reset. The sixth 421 reply throws
            // instead of retrying, so there are at most six attempts in all.
            int sendServiceRequestCount = 0;
            // Starts true so a destination with no directory part goes straight to the upload; a
            // failed directory creation leaves it false, skips the upload, and the method returns
            // false.
            bool createDirectoryStatus = true;
            bool authenticationError = false;

            // An empty source path or a connection that is not active returns false at once, with
            // no progress report.
            if (!string.IsNullOrEmpty(srcFwFilePath) && GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                // The lock is held across every attempt, including the 100 ms retry sleeps, so
                // other operations taking the same lock wait until the whole update ends.
                lock (_activeDevice.DeviceBusyLock)
                {
                    IdpDevice.RemoteIdpDeviceDetails remoteDevDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;
                    IPAddress ipAddress = _activeDevice.StaticIpAddress;
                    int? devicePort = null;

                    if (_activeDevice.IsRemoteDevice && remoteDevDetails != null)
                    {
                        if (remoteDevDetails.UsesNAT)
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                            devicePort = remoteDevDetails.FirmwarePort;
                        }
                        else
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                        }
                    }

                    // Repeats only after a 421 reply, and only while no more than five retries
                    // have been made.
                    do
                    {
                        // Reset on each pass so the finally block's status message reflects only
                        // the current attempt.
                        authenticationError = false;
                        sentServiceRequest = false;

                        try
                        {
                            ReportProgressChanged(progress, "Loading Firmware File...");

                            // A missing or unreadable file throws a non-web exception. The catch
                            // below swallows it, and the method reports "Updating Firmware Failed"
                            // and returns false.
                            fileData = File.ReadAllBytes(srcFwFilePath);

                            if (fileData != null)
                            {
                                ReportProgressChanged(progress, "Connecting to Device...");

                                //When dest path is invalid, default dest path to source path
                                if (string.IsNullOrEmpty(destFwFilePath))
                                {
                                    // For example a source of C:\fw\app.bin gives app.bin, which
                                    // is uploaded to the FTP root. The parameter itself is
                                    // overwritten, so later attempts keep this value.
                                    destFwFilePath = Path.GetFileName(srcFwFilePath);
                                }

                                //If target directory does not exist then create before writing file
                                if (!string.IsNullOrEmpty(Path.GetDirectoryName(destFwFilePath)))
                                {
                                    // Backslashes become slashes only when a directory part
                                    // exists, e.g. fw\app.bin becomes fw/app.bin; a bare file name
                                    // needs no change.
                                    destFwFilePath = destFwFilePath.Replace(@"\", "/");

                                    if (devicePort.HasValue)
                                    {
                                        createDirectoryStatus =
                                            EthernetInterfaceUtilities.CreateFtpDirectory(
                                                Path.Combine(string.Format("ftp://{0}:{1}/", ipAddress, devicePort.Value), Path.GetDirectoryName(destFwFilePath)),
                                                _activeDevice.AuthenticationUserName,
                                                _activeDevice.AuthenticationPassword);
                                    }
                                    else
                                    {
                                        createDirectoryStatus =
                                            EthernetInterfaceUtilities.CreateFtpDirectory(
                                                Path.Combine(string.Format("ftp://{0}/", ipAddress), Path.GetDirectoryName(destFwFilePath)),
                                                _activeDevice.AuthenticationUserName,
                                                _activeDevice.AuthenticationPassword);
                                    }
                                }

                                if (createDirectoryStatus)
                                {
                                    if (devicePort.HasValue)
                                    {
                                        deviceFilePath = Path.Combine(string.Format("ftp://{0}:{1}/", ipAddress, devicePort.Value), destFwFilePath);
                                    }
                                    else
                                    {
                                        deviceFilePath = Path.Combine(string.Format("ftp://{0}/", ipAddress), destFwFilePath);
                                    }


                                    FtpWebRequest ftpReq = WebRequest.Create(deviceFilePath) as FtpWebRequest;

                                    if (ftpReq != null)
                                    {
                                        ftpReq.Proxy = null; //Needed due to .Net behviour of using INternet explorer's proxy if not set to null
                                        ftpReq.Credentials = new NetworkCredential(_activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword);
                                        ftpReq.Method = WebRequestMethods.Ftp.UploadFile;
                                        ftpReq.KeepAlive = false; //We do not want Ftp Control Connection to stay open in case firmware is replaced 
                                        // The declared length must match the bytes written; a
                                        // cancelled transfer is caught below before the stream is
                                        // closed.
                                        ftpReq.ContentLength = fileData.Length;

                                        // A cancel seen here sends no data; opStatus stays false
                                        // and the method reports failure.
                                        if (!CheckIsOperationCancelled())
                                        {
                                            dataStream = ftpReq.GetRequestStream();

                                            if (dataStream != null)
                                            {
                                                using (BinaryWriter bw = new BinaryWriter(dataStream))
                                                {
                                                    //Ftp conection to devices currently have tendency to fail after sending a few KBytes of data
                                                    //Hence it is better to write the file in chunks of 1000 bytes
                                                    bytesWritten = 0;
                                                    // Progress is scaled to 0–75 before each chunk. For
                                                    // a 2500-byte file the chunks are 1000, 1000 and 500
                                                    // bytes, with progress 0, 30 and 60 reported before
                                                    // them and 75 after the loop.
                                                    while (bytesWritten < fileData.Length)
                                                    {
                                                        //Upload percentage is mapped to 75% of total progress
                                                        progress = (int)(75f * (bytesWritten / (float)fileData.Length) + 0.5);
                                                        ReportProgressChanged(progress, "Writing Firmware...");

                                                        // Takes a full 1000 bytes unless fewer remain; at
                                                        // 2000 of 2500 bytes written it takes the last 500.
                                                        chunkLen = (fileData.Length - bytesWritten) < 1000 ? fileData.Length - bytesWritten : 1000;
                                                        bw.Write(fileData, bytesWritten, chunkLen);

                                                        // After a cancel the partial chunk count leaves
                                                        // bytesWritten below the length, so the upload is
                                                        // aborted below.
                                                        if (CheckIsOperationCancelled()) break;

                                                        // Counted only after the cancel check, so a cancel
                                                        // during the last chunk still leaves bytesWritten
                                                        // below the length and the upload is aborted.
                                                        bytesWritten += chunkLen;
                                                    }

                                                    progress = (int)(75f * (bytesWritten / (float)fileData.Length) + 0.5);
                                                    ReportProgressChanged(progress, "Programming...");

                                                    // A cancelled upload is aborted, not closed, so the
                                                    // device does not complete a truncated file. The
                                                    // update then ends as failed.
                                                    if (bytesWritten < fileData.Length)
                                                    {
                                                        ftpReq.Abort();
                                                        throw new WebException("Operation cancelled", WebExceptionStatus.RequestCanceled);
                                                    }

                                                    // Closing the request stream ends the data transfer;
                                                    // the server's reply can be read only after that.
                                                    dataStream.Close();

                                                    // 100 % and "Programming Complete" are reported
                                                    // before the server's reply is read, so they appear
                                                    // even if GetResponse then throws.
                                                    progress = 100;
                                                    ReportProgressChanged(progress, "Programming Complete");

                                                    connResp = ftpReq.GetResponse() as FtpWebResponse;

                                                    if (connResp != null)
                                                    {
                                                        // The byte check repeats the guarantee above: a
                                                        // reply counts as success only when the whole image
                                                        // was sent.
                                                        opStatus = bytesWritten >= fileData.Length;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ReportProgressChanged(progress, "Connecting to Device Failed");
                                    }
                                }

                            }
                            else
                            {
                                ReportProgressChanged(progress, "Loading Firmware File Failed");
                            }

                        }
                        catch (Exception ex)
                        {
                            // Exceptions that are not WebExceptions, or that carry no FTP
                            // response, end here with false and are not rethrown.
                            opStatus = false;

                            //Check for Reply Codes and get Status against them
                            if (ex is WebException)
                            {
                                FtpWebResponse webResp = ((WebException)ex).Response as FtpWebResponse;

                                if (webResp != null)
                                {
                                    // A 530 reply marks an authentication error before throwing,
                                    // so the finally block reports "Authentication Failed" while
                                    // the exception still propagates.
                                    if (webResp.StatusCode == FtpStatusCode.NotLoggedIn)
                                    {
                                        authenticationError = true;
                                        throw new AuthenticationException();
                                    }
                                    //Device is busy reply, it means device is probably rebooting, hence re-try connecting after a short delay
                                    //Since FTP Server's Login is not tighty coupled with device operation, we donot need to worry about 
                                    //authentication error
                                    else if (webResp.StatusCode == FtpStatusCode.ServiceTemporarilyNotAvailable)
                                    {
                                        // Waits 100 ms before the next attempt; the lock is still
                                        // held during the sleep.
                                        Thread.Sleep(100);

                                        sentServiceRequest = true;
                                        sendServiceRequestCount++;

                                        if (sendServiceRequestCount > 5)
                                        {
                                            // The sixth 421 reply stops the retries and raises the
                                            // server's status text; since the count now exceeds
                                            // five, the finally block reports failure.
                                            throw new WebException(webResp.StatusDescription);
                                        }
                                    }
                                    else
                                    {
                                        // Any other FTP reply is rethrown as a WebException
                                        // carrying the server's status text when there is one,
                                        // otherwise the original exception.
                                        if (!string.IsNullOrEmpty(webResp.StatusDescription))
                                        {
                                            throw new WebException(webResp.StatusDescription);
                                        }
                                        else
                                        {
                                            throw ex;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Closes the reply on every path, including after exceptions, so the
                            // underlying connection is released.
                            if (connResp != null) connResp.Close();

                            // No status message is sent on a pass that is about to retry; only the
                            // final pass reports completion or failure.
                            if (sentServiceRequest == false || sendServiceRequestCount > 5)
                            {
                                if (opStatus)
                                {
                                    ReportProgressChanged(progress, "Updating Firmware Complete");
                                }
                                else if (authenticationError)
                                {
                                    ReportProgressChanged(progress, "Updating Firmware: Authentication Failed");
                                }
                                else
                                {
                                    ReportProgressChanged(progress, "Updating Firmware Failed");
                                }
                            }
                        }
                    } while (sentServiceRequest && sendServiceRequestCount <= 5);
                }
            }

            // False also covers a cancelled upload, a failed directory creation and an unreadable
            // source file; none of these throw to the caller.
            return opStatus;
        }
        #endregion
    }
}
