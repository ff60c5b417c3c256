using System;
using System.Collections.Generic;
using System.Linq;
using SolbeVo.Ethernet.IDP;
using System.Security.Authentication;
using System.Net;
using System.IO;
using System.Threading;

namespace SolbeVo.Device_Interfaces.Ethernet
{
    /// <summary>
    /// This class implements a configuration interface for SYTAREX IP Discovery firmware device over Ethernet using .NET FTP class
    /// </summary>
    public class FtpConfigurationInterface : BaseConfigurationInterface
    {
        #region Constants

        /// <summary>
        /// Relative path of network configuration parameters file
        /// </summary>
        protected const string NETWORK_CFG_PARAMS_FILE_PATH = "CFG/config.bin";

        #endregion

        #region Private Fields

        /// <summary>
        /// Device for which this interfaces has been created
        /// Free to use within the class instead of casting the _activeDevice each time
        /// </summary>
        protected IdpDevice _activeDevice;

        /// <summary>
        /// Timer to close ftp control connection
        /// </summary>
        private Timer _ftpControlConnectionTimer;

        #endregion

        #region BaseConfigurationInterface Overriden Properties

        /// <summary>
        /// Indicates whether this interface instance can perform actual operations or not
        /// </summary>
        public override bool CanDoInterfaceOperations
        {
            // Always true, so callers treat this interface as able to talk to the device without
            // any further capability check.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Always true, so configuration is exchanged as named files on the device's FTP root
        /// rather than as a raw buffer.
        /// </summary>
        public override bool SupportsFiles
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
        public FtpConfigurationInterface(IdpDevice activeDevice)
            : base(activeDevice)
        {
            // Kept as IdpDevice so the remote details, credentials and DeviceBusyLock can be
            // reached without casting the base class's device.
            _activeDevice = activeDevice;
            // Created with no due time, so it stays idle until an operation arms it. Each run
            // issues one PWD request with KeepAlive off, which drops the pooled control connection
            // left open by the last request.
            _ftpControlConnectionTimer = new Timer(CloseFtpControlConnection);
        }

        #endregion

        #region BaseConfigurationInterface Overriden Methods

        /// <summary>
        /// Writes file to target device configuration
        /// </summary>
        /// <param name="configFilePath">Path of configuration where file will be writen to, if null or empty or interface does not supports files, configBuf will be wrriten to target device instead</param>
        /// <param name="configBuf">Configuration buffer to be written to device, if null, configFilePath file will be deleted</param>
        /// <returns>Returns true if succeeds, else false</returns>
        public override bool WriteDeviceConfiguration(string configFilePath, byte[] configBuf)
        {
            // Starts false and becomes true only after a complete upload, a delete the device
            // answered, or a file-unavailable reply to a delete (treated as success). Every other
            // path returns false or throws.
            bool opStatus = false;
            FtpWebResponse connResp = null;
            Stream dataStream;
            string destFilePath;
            int progress, bytesWritten, chunkLen;
            bool sentServiceRequest;
            int sendServiceRequestCount = 0;
            bool createDirectoryStatus = true;
            bool connectionInitialized = false;
            bool authenticationError = false;

            // A null or empty path, or a connection that is not active, returns false without
            // taking the lock or reporting any progress.
            if (!string.IsNullOrEmpty(configFilePath) && GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                // FTP URIs use forward slashes, so a Windows-style relative path such as
                // "CFG\\a.bin" becomes "CFG/a.bin" before it is combined into the URI.
                configFilePath = configFilePath.Replace(@"\", "/");

                // Held for the whole operation, including retries, so the idle-close callback and
                // other operations on the same device cannot run a request in between.
                lock (_activeDevice.DeviceBusyLock)
                {
                    progress = 0;
                    ReportProgressChanged(progress, "Connecting to Device...");

                    // The address is chosen once before the retry loop. A remote device uses its
                    // remote IP address, and adds ConfigurationPort only behind NAT. A local
                    // device uses StaticIpAddress on the default FTP port.
                    IdpDevice.RemoteIdpDeviceDetails remoteDevDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;
                    IPAddress ipAddress = _activeDevice.StaticIpAddress;
                    int? devicePort = null;

                    if (_activeDevice.IsRemoteDevice && remoteDevDetails != null)
                    {
                        if (remoteDevDetails.UsesNAT)
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                            devicePort = remoteDevDetails.ConfigurationPort;
                        }
                        else
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                        }
                    }

                    // One pass per attempt. The loop repeats only after a "service not available"
                    // (421) reply. With the limit of 5 retries there are at most 6 attempts,
                    // spaced at least 100 ms apart.
                    do
                    {
                        // Reset on each attempt so a flag from the previous attempt cannot affect
                        // the result or the status message.
                        authenticationError = false;
                        sentServiceRequest = false;
                        // Stops any pending idle close so the timer cannot fire between this
                        // request and its response. The lock would make it wait, but the
                        // connection would still be closed straight after this operation.
                        _ftpControlConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        try
                        {
                            //If target directory does not exist then create before writing file
                            if (!string.IsNullOrEmpty(Path.GetDirectoryName(configFilePath)) && configBuf != null)
                            {
                                if (devicePort.HasValue)
                                {
                                    // If creation reports failure, the upload is skipped and the
                                    // method returns false with the generic failure message.
                                    createDirectoryStatus =
                                        EthernetInterfaceUtilities.CreateFtpDirectory(
                                            Path.Combine(string.Format("ftp://{0}:{1}/", ipAddress, devicePort.Value), Path.GetDirectoryName(configFilePath)),
                                            _activeDevice.AuthenticationUserName,
                                            _activeDevice.AuthenticationPassword);
                                }
                                else
                                {
                                    createDirectoryStatus =
                                        EthernetInterfaceUtilities.CreateFtpDirectory(
                                            Path.Combine(string.Format("ftp://{0}/", ipAddress), Path.GetDirectoryName(configFilePath)),
                                            _activeDevice.AuthenticationUserName,
                                            _activeDevice.AuthenticationPassword);
                                }
                            }

                            if (createDirectoryStatus)
                            {
                                if (devicePort.HasValue)
                                {
                                    destFilePath = Path.Combine(string.Format("ftp://{0}:{1}/", ipAddress, devicePort.Value), configFilePath);
                                }
                                else
                                {
                                    destFilePath = Path.Combine(string.Format("ftp://{0}/", ipAddress), configFilePath);
                                }


                                FtpWebRequest ftpReq = WebRequest.Create(destFilePath) as FtpWebRequest;

                                if (ftpReq != null)
                                {
                                    ftpReq.Proxy = null; //Needed due to .Net behviour of using INternet explorer's proxy if not set to null
                                    ftpReq.Credentials = new NetworkCredential(_activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword);

                                    // A null buffer means delete the file at configFilePath. An
                                    // empty buffer uploads a zero-length file.
                                    if (configBuf != null)
                                    {
                                        ftpReq.Method = WebRequestMethods.Ftp.UploadFile;
                                        // Set to the exact buffer length so the server receives a
                                        // known size. The loop below must write exactly this many
                                        // bytes for the upload to be reported as successful.
                                        ftpReq.ContentLength = configBuf.Length;


                                        // Checked before the data connection opens, so a cancelled
                                        // operation sends nothing. opStatus stays false, and the
                                        // failure message is reported.
                                        if (!CheckIsOperationCancelled())
                                        {
                                            dataStream = ftpReq.GetRequestStream();

                                            if (dataStream != null)
                                            {
                                                using (BinaryWriter bw = new BinaryWriter(dataStream))
                                                {
                                                    //Ftp conection to devices currently have tendency to fail after sending a few KBytes of data
                                                    //Hence it is better to write the file in chunks of 100 bytes
                                                    bytesWritten = 0;
                                                    // Writes 100-byte chunks and reports progress before
                                                    // each one. For a 250-byte buffer the chunks are
                                                    // 100, 100 and 50, and the progress values are 0,
                                                    // 40, 80, then 100 after the loop.
                                                    while (bytesWritten < configBuf.Length)
                                                    {
                                                        // Uses integer arithmetic, so the percentage rounds
                                                        // down. bytesWritten * 100 would overflow int for
                                                        // buffers above about 21 MB.
                                                        progress = (bytesWritten * 100)/ configBuf.Length;
                                                        ReportProgressChanged(progress, "Writing Configuration File...");

                                                        chunkLen = (configBuf.Length - bytesWritten) < 100 ? configBuf.Length-bytesWritten : 100;
                                                        bw.Write(configBuf, bytesWritten, chunkLen);

                                                        // Cancel is checked after a chunk is written but
                                                        // before it is counted. bytesWritten therefore stays
                                                        // below the length, and opStatus ends false even
                                                        // though that chunk was sent.
                                                        if(CheckIsOperationCancelled()) break;

                                                        bytesWritten += chunkLen; 
                                                    }

                                                    progress = (bytesWritten * 100) / configBuf.Length;
                                                    ReportProgressChanged(progress, "Writing Configuration File...");

                                                    // A cancelled upload is aborted, not closed, so the
                                                    // device does not complete a truncated file. The
                                                    // operation then ends as failed.
                                                    if (bytesWritten < configBuf.Length)
                                                    {
                                                        ftpReq.Abort();
                                                        throw new WebException("Operation cancelled", WebExceptionStatus.RequestCanceled);
                                                    }

                                                    // Closing the request stream completes the upload.
                                                    // GetResponse then waits for the server's final
                                                    // reply to the transfer.
                                                    dataStream.Close();

                                                    connResp = ftpReq.GetResponse() as FtpWebResponse;

                                                    if (connResp != null)
                                                    {
                                                        // A reply counts as success only if every byte was
                                                        // written.
                                                        opStatus = bytesWritten >= configBuf.Length;
                                                    }
                                                }

                                                connectionInitialized = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //*NOTE*: Current SYTAREX firmware have a bug, if a file is deleted, it invalidates the ftp connection and 
                                        //        throws an Exception upon file deletion's response reception

                                        progress = 20;
                                        // Deletion has no measurable progress, so fixed steps of
                                        // 20 and 100 are reported around the single request.
                                        ReportProgressChanged(progress, "Writing Configuration File...");

                                        ftpReq.Method = WebRequestMethods.Ftp.DeleteFile;
                                        // The device may reply with an exception here instead of a
                                        // response (see the note above). In that case the outer
                                        // catch decides the result from the reply code.
                                        connResp = ftpReq.GetResponse() as FtpWebResponse;

                                        if (connResp != null)
                                        {
                                            opStatus = true;
                                            connectionInitialized = true;
                                        }

                                        progress = 100;
                                        ReportProgressChanged(progress, "Writing Configuration File...");
                                    }
                                }
                                else
                                {
                                    // Reached only when WebRequest.Create does not produce an
                                    // FtpWebRequest. opStatus stays false.
                                    ReportProgressChanged(progress, "Connecting to Device Failed");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            opStatus = false;
                            // After any exception the control connection is treated as unusable,
                            // so the idle-close timer is not armed.
                            connectionInitialized = false;

                            //Check for Reply Codes and get Status against them
                            if (ex is WebException)
                            {
                                FtpWebResponse webResp = ((WebException)ex).Response as FtpWebResponse;

                                if (webResp != null)
                                {
                                    // Codes 550 and 450 mean the file is absent or unavailable.
                                    // For a delete this is treated as success, and the method
                                    // returns true. For an upload it is a failure, thrown below
                                    // with the server's status text.
                                    if (configBuf == null &&
                                        (webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable ||
                                         webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy))
                                    {
                                        progress = 100;
                                        ReportProgressChanged(progress, "Writing Configuration File...");

                                        //Reason: File does not exist at ftp server so we can pretend that operation succeeded
                                        //No need to delete something that does not exist
                                        opStatus = true;
                                    }
                                    else if (webResp.StatusCode == FtpStatusCode.NotLoggedIn)
                                    {
                                        // Set before the throw so the finally block reports
                                        // "Authentication Failed". The AuthenticationException
                                        // then leaves the method and replaces the WebException.
                                        authenticationError = true;
                                        throw new AuthenticationException();
                                    }
                                    //Device is busy reply, it means device is probably rebooting, hence re-try connecting after a short delay
                                    //Since FTP Server's Login is not tighty coupled with device operation, we donot need to worry about 
                                    //authentication error
                                    else if (webResp.StatusCode == FtpStatusCode.ServiceTemporarilyNotAvailable)
                                    {
                                        // Runs while the device lock is still held, so other
                                        // operations on the device wait through each retry delay.
                                        Thread.Sleep(100);

                                        sentServiceRequest = true;
                                        sendServiceRequestCount++;

                                        // The sixth busy reply ends the retries. The WebException
                                        // thrown here carries the server's status text to the
                                        // caller.
                                        if (sendServiceRequestCount > 5)
                                        {
                                            throw new WebException(webResp.StatusDescription);
                                        }
                                    }
                                    else
                                    {
                                        // Other FTP errors are rethrown. A non-empty server status
                                        // text is used as the exception message so the caller sees
                                        // the device's own reason.
                                        if (!string.IsNullOrEmpty(webResp.StatusDescription))
                                        {
                                            throw new WebException(webResp.StatusDescription);
                                        }
                                        else
                                        {
                                            // Rethrowing with "throw ex" resets the stack trace to
                                            // this line.
                                            throw ex;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Runs on every path, so a response from a failed or retried attempt
                            // is closed before the next attempt begins.
                            if (connResp != null) 
                                connResp.Close();

                            if (connectionInitialized)
                            {
                                //Close ftp connection, which is still open (for reuse), assuming no disconnection happened due to some reason
                                _ftpControlConnectionTimer.Change(1000, Timeout.Infinite);
                            }

                            // Status messages are suppressed during an attempt that will be
                            // retried. The final message is reported only once the loop is about
                            // to end.
                            if (sentServiceRequest == false || sendServiceRequestCount > 5)
                            {
                                if (opStatus)
                                {
                                    ReportProgressChanged(progress, "Writing Configuration File Complete");
                                }
                                else if (authenticationError)
                                {
                                    ReportProgressChanged(progress, "Writing Configuration File: Authentication Failed");
                                }
                                else
                                {
                                    ReportProgressChanged(progress, "Writing Configuration File Failed");
                                }
                            }
                        }
                    } while (sentServiceRequest && sendServiceRequestCount <= 5);
                }
            }

            // For a delete, or a file-unavailable reply to one, true does not mean any bytes were
            // transferred.
            return opStatus;
        }

        /// <summary>
        /// Reads file from target deivce configuration
        /// </summary>
        /// <param name="configFilePath">Path of configuration file to be read, if null or empty or interface does not supports files, configBuf will be read from target device instead</param>
        /// <param name="configBuf">Read configuration file contents will be copied in configBuf</param>
        /// <returns>Returns true if succeeds, else false</returns>
        public override bool ReadDeviceConfiguration(string configFilePath, out byte[] configBuf)
        {
            bool opStatus = false;
            FtpWebResponse connResp = null;
            Stream dataStream;
            string deviceFilePath;
            int progress = 0;
            bool sentServiceRequest;
            int sendServiceRequestCount = 0;
            bool connectionInitialized = false;
            bool authenticationError = false;

            configBuf = null;

            // A null or empty path, or a connection that is not active, returns false with
            // configBuf null.
            if (!string.IsNullOrEmpty(configFilePath) && GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                configFilePath = configFilePath.Replace(@"\", "/");

                lock (_activeDevice.DeviceBusyLock)
                {
                    progress = 0;
                    ReportProgressChanged(progress, "Connecting to Device...");

                    IdpDevice.RemoteIdpDeviceDetails remoteDevDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;
                    IPAddress ipAddress = _activeDevice.StaticIpAddress;
                    int? devicePort = null;

                    if (_activeDevice.IsRemoteDevice && remoteDevDetails != null)
                    {
                        if (remoteDevDetails.UsesNAT)
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                            devicePort = remoteDevDetails.ConfigurationPort;
                        }
                        else
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                        }
                    }

                    do
                    {
                        authenticationError = false;
                        sentServiceRequest = false;
                        // Cancels a pending idle close before this request, as in
                        // WriteDeviceConfiguration.
                        _ftpControlConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        try
                        {
                            if (devicePort.HasValue)
                            {
                                deviceFilePath = Path.Combine(string.Format("ftp://{0}:{1}/", ipAddress, devicePort.Value), configFilePath);
                            }
                            else
                            {
                                deviceFilePath = Path.Combine(string.Format("ftp://{0}/", ipAddress), configFilePath);
                            }


                            FtpWebRequest ftpReq = WebRequest.Create(deviceFilePath) as FtpWebRequest;

                            if (ftpReq != null)
                            {
                                ftpReq.Proxy = null; //Needed due to .Net behviour of using INternet explorer's proxy if not set to null
                                ftpReq.Credentials = new NetworkCredential(_activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword);
                                ftpReq.Method = WebRequestMethods.Ftp.DownloadFile;

                                // A cancel before the request leaves configBuf null and returns
                                // false.
                                if (!CheckIsOperationCancelled())
                                {
                                    connResp = ftpReq.GetResponse() as FtpWebResponse;

                                    if (connResp != null)
                                    {
                                        dataStream = connResp.GetResponseStream();

                                        if (dataStream != null)
                                        {
                                            using (MemoryStream fileData = new MemoryStream())
                                            {
                                                progress = 20;
                                                ReportProgressChanged(progress, "Reading Configuration File...");

                                                // Reads the whole file into memory with no size
                                                // limit and no progress between 20 and 100.
                                                dataStream.CopyTo(fileData);
                                                configBuf = fileData.ToArray();

                                                progress = 100;
                                                ReportProgressChanged(progress, "Reading Configuration File...");

                                                opStatus = true;
                                            }

                                            // Set only after the stream has been fully copied, so
                                            // a failed read never arms the idle close.
                                            connectionInitialized = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ReportProgressChanged(progress, "Connecting to Device Failed");
                            }
                        }
                        catch (Exception ex)
                        {
                            opStatus = false;
                            connectionInitialized = false;

                            //Check for Reply Codes and get Status against them
                            if (ex is WebException)
                            {
                                FtpWebResponse webResp = ((WebException)ex).Response as FtpWebResponse;

                                if (webResp != null)
                                {
                                    // A missing file (550 or 450) returns true with configBuf
                                    // still null, so callers must check for null as well as the
                                    // return value.
                                    if (webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable ||
                                        webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy)
                                    {
                                        progress = 100;
                                        ReportProgressChanged(progress, "Reading Configuration File...");

                                        //Reason: File does not exist at ftp server so we can pretend that operation succeeded
                                        opStatus = true;
                                    }
                                    else if (webResp.StatusCode == FtpStatusCode.NotLoggedIn)
                                    {
                                        // Reported as "Authentication Failed", then thrown to the
                                        // caller as an AuthenticationException.
                                        authenticationError = true;
                                        throw new AuthenticationException();
                                    }
                                    //Device is busy reply, it means device is probably rebooting, hence re-try connecting after a short delay
                                    //Since FTP Server's Login is not tighty coupled with device operation, we donot need to worry about 
                                    //authentication error
                                    else if (webResp.StatusCode == FtpStatusCode.ServiceTemporarilyNotAvailable)
                                    {
                                        // Busy reply: same retry policy as the write path, waiting
                                        // 100 ms with up to 5 retries.
                                        Thread.Sleep(100);

                                        sentServiceRequest = true;
                                        sendServiceRequestCount++;

                                        if (sendServiceRequestCount > 5)
                                        {
                                            throw new WebException(webResp.StatusDescription);
                                        }
                                    }
                                    else
                                    {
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
                            if (connResp != null)
                                connResp.Close();
                            
                            // Arms the 1000 ms one-shot close of the reused control connection
                            // after a successful read.
                            if (connectionInitialized)
                            {
                                //Close ftp connection, which is still open (for reuse), assuming no disconnection happened due to some reason
                                _ftpControlConnectionTimer.Change(1000, Timeout.Infinite);
                            }

                            if (sentServiceRequest == false || sendServiceRequestCount > 5)
                            {
                                if (opStatus)
                                {
                                    ReportProgressChanged(progress, "Reading Configuration File Complete");
                                }
                                else if (authenticationError)
                                {
                                    ReportProgressChanged(progress, "Reading Configuration File: Authentication Failed");
                                }
                                else
                                {
                                    ReportProgressChanged(progress, "Reading Configuration File Failed");
                                }
                            }
                        }
                    } while (sentServiceRequest && sendServiceRequestCount <= 5);
                }
            }

            return opStatus;
        }

        /// <summary>
        /// Invalidates Target device's network parameters
        /// </summary>
        /// <returns>Returns true if the network parameters were invalidates successfully, else false</returns>
        public override bool InvalidateNetworkParameters()
        {
            bool opStatus = false;
            FtpWebResponse connResp = null;
            string deviceFilePath;
            int progress = 0;
            bool sentServiceRequest;
            int sendServiceRequestCount = 0;
            bool connectionInitialized = false;
            bool authenticationError = false;

            // Deletes NETWORK_CFG_PARAMS_FILE_PATH. Removing this file is what invalidates the
            // network parameters. The only precondition is an active connection.
            if (GetConnectionStatus() == InterfaceConnectionStatus.ConnectionActive)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    progress = 0;
                    ReportProgressChanged(progress, "Connecting to Device...");

                    IdpDevice.RemoteIdpDeviceDetails remoteDevDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;
                    IPAddress ipAddress = _activeDevice.StaticIpAddress;
                    int? devicePort = null;

                    if (_activeDevice.IsRemoteDevice && remoteDevDetails != null)
                    {
                        if (remoteDevDetails.UsesNAT)
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                            devicePort = remoteDevDetails.ConfigurationPort;
                        }
                        else
                        {
                            ipAddress = remoteDevDetails.IpAddress;
                        }
                    }

                    do
                    {
                        authenticationError = false;
                        sentServiceRequest = false;
                        // Cancels a pending idle close before the delete request.
                        _ftpControlConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        try
                        {
                            progress = 0;
                            ReportProgressChanged(progress, "Invalidating Network Parameters...");

                            if (devicePort.HasValue)
                            {
                                deviceFilePath = Path.Combine(string.Format("ftp://{0}:{1}/", ipAddress, devicePort.Value), NETWORK_CFG_PARAMS_FILE_PATH);
                            }
                            else
                            {
                                deviceFilePath = Path.Combine(string.Format("ftp://{0}/", ipAddress), NETWORK_CFG_PARAMS_FILE_PATH);
                            }


                            FtpWebRequest ftpReq = WebRequest.Create(deviceFilePath) as FtpWebRequest;

                            if (ftpReq != null)
                            {
                                ftpReq.Proxy = null; //Needed due to .Net behviour of using INternet explorer's proxy if not set to null
                                ftpReq.Credentials = new NetworkCredential(_activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword);

                                //*NOTE*: Current SYTAREX firmware have a bug, if a file is deleted, it invalidates the ftp connection and 
                                //        throws an Exception upon file deletion's response reception

                                ftpReq.Method = WebRequestMethods.Ftp.DeleteFile;

                                // The inner catch handles 550 and 450 directly. A file that is
                                // already gone counts as invalidated, and opStatus is true.
                                try
                                {
                                    connResp = ftpReq.GetResponse() as FtpWebResponse;

                                    if (connResp != null)
                                    {
                                        opStatus = true;
                                        connectionInitialized = true;
                                    }
                                }
                                catch (WebException exc)
                                {
                                    FtpWebResponse webResp = exc.Response as FtpWebResponse;

                                    if (webResp != null &&
                                        (webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable ||
                                         webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy))
                                    {
                                        opStatus = true;
                                        // No control connection is known to be left open after a
                                        // 550 or 450 reply, so the idle close is not armed.
                                        connectionInitialized = false;
                                    }
                                    else
                                    {
                                        // All other WebExceptions, including 421 and 530, go to
                                        // the outer catch for the retry and authentication
                                        // handling.
                                        throw exc;
                                    }
                                }
                            }
                            else
                            {
                                ReportProgressChanged(progress, "Connecting to Device Failed");
                            }

                            // Reported after both success and the create-failure branch, so 100%
                            // here does not by itself mean success.
                            progress = 100;
                            ReportProgressChanged(progress, "Invalidating Network Parameters...");
                        }
                        catch (Exception ex)
                        {
                            opStatus = false;
                            connectionInitialized = false;

                            //Check for Reply Codes and get Status against them
                            if (ex is WebException)
                            {
                                FtpWebResponse webResp = ((WebException)ex).Response as FtpWebResponse;

                                if (webResp != null)
                                {
                                    // Rarely reached, because the inner catch already handles 550
                                    // and 450. It remains as a fallback with the same success
                                    // result.
                                    if (webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable ||
                                        webResp.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailableOrBusy)
                                    {
                                        progress = 100;
                                        ReportProgressChanged(progress, "Invalidating Network Parameters...");

                                        //Reason: File does not exist at ftp server so we can pretend that operation succeeded
                                        //No need to delete something that does not exist
                                        opStatus = true;
                                    }
                                    else if (webResp.StatusCode == FtpStatusCode.NotLoggedIn)
                                    {
                                        authenticationError = true;
                                        throw new AuthenticationException();
                                    }
                                    //Device is busy reply, it means device is probably rebooting, hence re-try connecting after a short delay
                                    //Since FTP Server's Login is not tighty coupled with device operation, we donot need to worry about 
                                    //authentication error
                                    else if (webResp.StatusCode == FtpStatusCode.ServiceTemporarilyNotAvailable)
                                    {
                                        // Busy reply: wait 100 ms and retry, up to 5 retries.
                                        Thread.Sleep(100);

                                        sentServiceRequest = true;
                                        sendServiceRequestCount++;

                                        if (sendServiceRequestCount > 5)
                                        {
                                            throw new WebException(webResp.StatusDescription);
                                        }
                                    }
                                    else
                                    {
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
                            if (connResp != null)
                                connResp.Close();
                            
                            // Arms the 1000 ms idle close only after the device actually answered
                            // the delete.
                            if (connectionInitialized)
                            {
                                //Close ftp connection, which is still open (for reuse), assuming no disconnection happened due to some reason
                                _ftpControlConnectionTimer.Change(1000, Timeout.Infinite);
                            }

                            if (sentServiceRequest == false || sendServiceRequestCount > 5)
                            {
                                if (opStatus)
                                {
                                    ReportProgressChanged(progress, "Invalidating Network Parameters Complete");
                                }
                                else if (authenticationError)
                                {
                                    ReportProgressChanged(progress, "Invalidating Network Parameters: Authentication Failed");
                                }
                                else
                                {
                                    ReportProgressChanged(progress, "Invalidating Network Parameters Failed");
                                }
                            }
                        }
                    } while (sentServiceRequest && sendServiceRequestCount <= 5);
                }
            }

            return opStatus;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Closes FTP control connection
        /// </summary>
        /// <param name="state"></param>
        private void CloseFtpControlConnection(object state)
        {
            // Timer callback that runs on a thread-pool thread. Every exception is swallowed
            // because there is no caller to report to.
            IdpDevice.RemoteIdpDeviceDetails remoteDevDetails;
            FtpWebRequest ftpReq;
            FtpWebResponse connResp = null;

            // Waits for any running operation to finish, so the close never interrupts a transfer.
            // An operation started meanwhile will already have cancelled the timer.
            lock (_activeDevice.DeviceBusyLock)
            {
                try
                {
                    remoteDevDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                    // The address and port are rebuilt here with the same rules as the operations,
                    // so the request reaches the same pooled connection.
                    if (_activeDevice.IsRemoteDevice && remoteDevDetails != null)
                    {
                        if (remoteDevDetails.UsesNAT)
                        {
                            //This command closes control connection
                            ftpReq = WebRequest.Create(string.Format("ftp://{0}:{1}/", remoteDevDetails.IpAddress, remoteDevDetails.ConfigurationPort)) as FtpWebRequest;
                        }
                        else
                        {
                            //This command closes control connection
                            ftpReq = WebRequest.Create(string.Format("ftp://{0}/", remoteDevDetails.IpAddress)) as FtpWebRequest;
                        }
                    }
                    else
                    {
                        //This command closes control connection
                        ftpReq = WebRequest.Create(string.Format("ftp://{0}/", _activeDevice.StaticIpAddress)) as FtpWebRequest;
                    }

                    if (ftpReq != null)
                    {
                        ftpReq.Proxy = null; //Needed due to .Net behviour of using INternet explorer's proxy if not set to null
                        ftpReq.Credentials = new NetworkCredential(_activeDevice.AuthenticationUserName, _activeDevice.AuthenticationPassword);

                        // PWD is a harmless command. With KeepAlive off, the control connection it
                        // uses is closed once the reply arrives.
                        ftpReq.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                        ftpReq.KeepAlive = false;

                        connResp = ftpReq.GetResponse() as FtpWebResponse;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (connResp != null)
                        connResp.Close();
                }
            }
        }
        #endregion
    }
}
