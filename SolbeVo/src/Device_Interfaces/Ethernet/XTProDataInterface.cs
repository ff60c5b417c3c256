/*
 * Exchanges raw device memory with a networked IdpDevice by sending null-terminated XML requests
 * over a TCP connection that is opened on demand and reused between calls. The constructor starts
 * a background probe that tries a test connection until one succeeds. Until it does,
 * GetConnectionStatus reports Busy instead of Ready, and WriteDeviceData and ReadDeviceData do
 * nothing and return false. Both data methods split a transfer into chunks of at most 50
 * registers, send one write_db or read_db request per chunk, and accept a reply only if it echoes
 * the chunk's ref and len. After each call a one-shot timer closes the socket once it has been
 * idle for one second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Xml.Linq;
using SolbeVo.Device_Discovery;
using SolbeVo.Ethernet.IDP;
using System.ComponentModel;
using System.Threading;

namespace SolbeVo.Device_Interfaces.Ethernet
{    
    /// <summary>
    /// Access to the socket fields and the timer is guarded by the device's DeviceBusyLock, taken
    /// by the data methods and again by OpenTcpConnection and CloseTcpConnection. Monitor locks are
    /// reentrant, so the nested locking on one thread does not deadlock.
    /// </summary>
    public class XTProDataInterface : BaseDataInterface
    {
        private const int XTPRO_DEFAULT_PORT = 843;        
        /// <summary>
        /// Size of the receive buffer for a single reply; each chunk's reply is read with one Read
        /// call into a zero-filled buffer of this length.
        /// </summary>
        private const int XTPRO_MAX_PACKET_LENGTH = 1460;

        protected IdpDevice _activeDevice;

        private TcpClient _tcpClient;
        private NetworkStream _connectionStream;
        /// <summary>
        /// One-shot idle timer whose callback is CloseTcpConnection. It is created without a due
        /// time, so it fires only after a data method re-arms it.
        /// </summary>
        private Timer _tcpConnectionTimer;
        /// <summary>
        /// Set only by the probe worker, and cleared when the device's reachability changes while
        /// no probe is running. GetConnectionStatus uses it to hold back Ready.
        /// </summary>
        private bool _interfaceReady;
        private BackgroundWorker _interfaceReadyWorker;

        public override bool CanDoInterfaceOperations
        {
            get { return true; }
        }

        /// <summary>
        /// Number of bytes packed into one register value: 1 for the three listed product ids, and
        /// 2 otherwise, including when no device is set. It converts byte lengths to register
        /// counts and sets the byte order used to pack and unpack values.
        /// </summary>
        private UInt32 DataElementSize
        {
            get
            {
                if (_activeDevice != null && (_activeDevice.ProductId == 0x3009 || _activeDevice.ProductId == 0x3011 || _activeDevice.ProductId == 0x3012))
                {
                    return 1;
                }
                else
                {
                    return 2;
                }
            }
        }

        public XTProDataInterface(IdpDevice activeDevice)
            : base(activeDevice)
        {
            _activeDevice = activeDevice;

            _tcpClient = null;
            _connectionStream = null;
            // The Timer(callback) constructor leaves the timer disabled until Change is called.
            _tcpConnectionTimer = new Timer(CloseTcpConnection);

            _interfaceReady = false;
            _interfaceReadyWorker = new BackgroundWorker();
            _interfaceReadyWorker.WorkerSupportsCancellation = true;
            _interfaceReadyWorker.DoWork += WaitForInterfaceReady;
            // The probe starts before the PropertyChanged subscription below. A reachability
            // change that arrives while the probe is still running is therefore ignored, because
            // the handler restarts the probe only when the worker is idle.
            _interfaceReadyWorker.RunWorkerAsync();

            if (_activeDevice != null)
            {
                _activeDevice.PropertyChanged += HandleActiveDevicePropertyChanged;
            }
        }

        /// <summary>
        /// Only asks the probe loop to stop; the loop checks CancellationPending at the start of
        /// each try, so it ends after its current attempt and sleep.
        /// </summary>
        ~XTProDataInterface()
        {
            if (_interfaceReadyWorker != null && _interfaceReadyWorker.IsBusy)
            {
                _interfaceReadyWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Takes the base status and turns Ready into Busy until a probe connection has succeeded,
        /// so callers see Ready only once the TCP endpoint has been shown to accept connections.
        /// </summary>
        public override InterfaceConnectionStatus GetConnectionStatus()
        {
            InterfaceConnectionStatus initStatus = base.GetConnectionStatus();
            if (initStatus == InterfaceConnectionStatus.Ready && !_interfaceReady)
            {
                initStatus = InterfaceConnectionStatus.Busy;
            }
            return initStatus;
        }

        /// <summary>
        /// Returns true only if every chunk is acknowledged. The offset is an address in registers,
        /// because ref advances by 50 per chunk, while length is in bytes. A length of zero sends
        /// nothing and returns false.
        /// </summary>
        public override bool WriteDeviceData(UInt32 offset, UInt32 length, Byte[] data)
        {
            bool didWrite = false;

            XDocument request;
            Byte[] buff;
            XElement xmlMessage, xmlResponse;

            // Rounds the byte count up to whole registers. With 2-byte registers, length 5 gives
            // (5 + 1) / 2 = 3 registers; with 1-byte registers it equals length.
            UInt32 numDataElements = (length + (DataElementSize - 1)) / DataElementSize;
            UInt32 n, val;
            UInt32 curLen;
            int k,l;

            if (GetConnectionStatus() == InterfaceConnectionStatus.Ready && data.Length >= length) {

                lock (_activeDevice.DeviceBusyLock)
                {
                    try
                    {
                        // stop the connection timer to prevent the connection
                        // from closing while in the middle of using it
                        _tcpConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        if (OpenTcpConnection())
                        {
                            // Chunks of 50 registers: 120 registers give three requests of 50, 50
                            // and 20, with ref equal to offset, offset + 50 and offset + 100.
                            for (n = 0; n * 50 < numDataElements; n++)
                            {
                                if (numDataElements - n * 50 > 50)
                                {
                                    curLen = 50;
                                }
                                else
                                {
                                    curLen = numDataElements - n * 50;
                                }

                                // Each chunk must succeed on its own. A failed chunk ends the
                                // write, and the method returns false.
                                didWrite = false;

                                if (_connectionStream != null)
                                {
                                    // Addresses and counts are sent as uppercase hex without a
                                    // prefix; for example, offset 256 is sent as "100".
                                    request = new XDocument(new XElement("xreq",
                                        new XElement("write_db",
                                            new XElement("ref", String.Format("{0:X}", n * 50 + offset)),
                                            new XElement("len", String.Format("{0:X}", curLen)))));
                                    xmlMessage = request.Root.Element("write_db");

                                    for (k = 0; k < curLen; k++)
                                    {
                                        val = 0;
                                        // Packs DataElementSize bytes little-endian into one
                                        // register value: bytes 0x34 then 0x12 give 0x1234, sent
                                        // as "1234". Bytes past the end of data count as zero, so
                                        // with length 5 the third register holds only data[4].
                                        for (l = 0; l < DataElementSize; l++)
                                        {
                                            if ((n * 50 + k) * DataElementSize + l < data.Length)
                                            {
                                                val += (UInt32)data[(n * 50 + k) * DataElementSize + l] << (8 * l);
                                            }
                                        }                                        
                                        xmlMessage.Add(new XElement("val", String.Format("{0:X}", val)));
                                    }

                                    // Each request is the serialized XML followed by a NUL byte.
                                    buff = Encoding.ASCII.GetBytes(request.ToString() + "\0");
                                    _connectionStream.Write(buff, 0, buff.Length);
                                    buff = new Byte[XTPRO_MAX_PACKET_LENGTH];
                                    _connectionStream.Read(buff, 0, buff.Length);

                                    // The receive buffer starts zero-filled, so trimming NULs
                                    // removes the terminator and the unused tail before parsing. A
                                    // malformed reply throws and is handled by the catch below.
                                    request = XDocument.Parse(Encoding.ASCII.GetString(buff).TrimEnd('\0'));
                                    // A reply counts as an acknowledgement only if its root is
                                    // xresp with child elements, its error element is missing or
                                    // reads "none", and its write_db element echoes the same ref
                                    // and len that were sent.
                                    if (request.Root != null && request.Root.Name == "xresp" && request.Root.HasElements)
                                    {
                                        xmlResponse = request.Root.Element("error");
                                        if (xmlResponse == null || xmlResponse.Value == "none")
                                        {
                                            xmlResponse = request.Root.Element("write_db");
                                            if (xmlResponse != null)
                                            {
                                                didWrite = true;

                                                xmlMessage = xmlResponse.Element("ref");
                                                if (xmlMessage == null || Convert.ToUInt32(xmlMessage.Value, 16) != n * 50 + offset)
                                                {
                                                    didWrite = false;
                                                }

                                                if (didWrite)
                                                {
                                                    xmlMessage = xmlResponse.Element("len");
                                                    if (xmlMessage == null || Convert.ToUInt32(xmlMessage.Value, 16) != curLen)
                                                    {
                                                        didWrite = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!didWrite)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any exception, including a socket timeout or an XML parse error, drops
                        // the connection so that the next call reconnects from scratch.
                        CloseTcpConnection(null);
                        didWrite = false;
                    }
                    finally
                    {
                        if (_tcpClient != null || _connectionStream != null)
                        {
                            // Re-arms the idle timer for one second; a call that starts within
                            // that second stops the timer and reuses the open socket.
                            _tcpConnectionTimer.Change(1000, Timeout.Infinite);
                        }                        
                    }                    
                }
            }

            return didWrite;
        }

        /// <summary>
        /// Returns true only if every chunk is read and checked. If the connection opens, data is
        /// allocated with length bytes and keeps any bytes already filled even when a later chunk
        /// fails, so callers must check the return value. If the connection cannot be opened, data
        /// stays null.
        /// </summary>
        public override bool ReadDeviceData(UInt32 offset, UInt32 length, out Byte[] data)
        {
            bool didRead = false;

            data = null;
                        
            XDocument request;
            Byte[] buff;
            IEnumerable<XElement> values;
            IEnumerator<XElement> valueEnum;
            XElement xmlMessage, xmlResponse;

            // Register count is rounded up exactly as in WriteDeviceData, so a length of zero
            // sends no requests and returns false with an empty array.
            UInt32 numDataElements = (length + (DataElementSize - 1)) / DataElementSize;
            UInt32 n, curLen;
            UInt32 val;
            int k,l;

            if (GetConnectionStatus() == InterfaceConnectionStatus.Ready)
            {
                lock (_activeDevice.DeviceBusyLock)
                {
                    try
                    {
                        // stop the connection timer to prevent the connection
                        // from closing while in the middle of using it
                        _tcpConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        if (OpenTcpConnection())
                        {
                            data = new Byte[length];

                            for (n = 0; n * 50 < numDataElements; n++)
                            {
                                if (numDataElements - n * 50 > 50)
                                {
                                    curLen = 50;
                                }
                                else
                                {
                                    curLen = numDataElements - n * 50;
                                }

                                // As in WriteDeviceData, a failed chunk ends the read with false.
                                didRead = false;

                                if (_connectionStream != null)
                                {
                                    request = new XDocument(new XElement("xreq",
                                            new XElement("read_db",
                                                new XElement("ref", String.Format("{0:X}", n * 50 + offset)),
                                                new XElement("len", String.Format("{0:X}", curLen)))));

                                    buff = Encoding.ASCII.GetBytes(request.ToString() + "\0");
                                    _connectionStream.Write(buff, 0, buff.Length);
                                    buff = new Byte[XTPRO_MAX_PACKET_LENGTH];
                                    _connectionStream.Read(buff, 0, buff.Length);

                                    // The reply is parsed and checked in the same way as in
                                    // WriteDeviceData, with read_db as the echoed element.
                                    request = XDocument.Parse(Encoding.ASCII.GetString(buff).TrimEnd('\0'));
                                    if (request.Root != null && request.Root.Name == "xresp" && request.Root.HasElements)
                                    {
                                        xmlResponse = request.Root.Element("error");
                                        if (xmlResponse == null || xmlResponse.Value == "none")
                                        {
                                            xmlResponse = request.Root.Element("read_db");
                                            if (xmlResponse != null)
                                            {
                                                didRead = true;

                                                xmlMessage = xmlResponse.Element("ref");
                                                if (xmlMessage == null || Convert.ToUInt32(xmlMessage.Value, 16) != n * 50 + offset)
                                                {
                                                    didRead = false;
                                                }

                                                if (didRead)
                                                {
                                                    xmlMessage = xmlResponse.Element("len");
                                                    if (xmlMessage == null || Convert.ToUInt32(xmlMessage.Value, 16) != curLen)
                                                    {
                                                        didRead = false;
                                                    }
                                                }

                                                if (didRead)
                                                {
                                                    values = xmlResponse.Elements("val");

                                                    // The reply must hold exactly one val element per
                                                    // requested register, or the read fails.
                                                    didRead = values != null && values.Count() == curLen;
                                                    if (didRead)
                                                    {
                                                        // MoveNext positions the enumerator on the first
                                                        // val. The Count check above ensures there are
                                                        // curLen values to walk.
                                                        valueEnum = values.GetEnumerator();
                                                        if (valueEnum != null)
                                                        {
                                                            valueEnum.MoveNext();                                                                                            
                                                            for (k = 0; k < curLen; k++)
                                                            {
                                                                if (valueEnum.Current != null)
                                                                {
                                                                    val = Convert.ToUInt32(valueEnum.Current.Value, 16);
                                                                    for (l = 0; l < DataElementSize; l++)
                                                                    {
                                                                        // Unpacks each value little-endian into data.
                                                                        // Because data is exactly length bytes long, the
                                                                        // high byte of a padded last register is dropped:
                                                                        // with length 5, a third value of 0x1234 stores only
                                                                        // 0x34 in data[4].
                                                                        if ((n * 50 + k) * DataElementSize + l < data.Length)
                                                                        {
                                                                            data[(n * 50 + k) * DataElementSize + l] = (Byte)((val >> (8 * l)) & 0xFF);
                                                                        }
                                                                    }

                                                                    valueEnum.MoveNext();
                                                                }
                                                                else
                                                                {
                                                                    didRead = false;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                if (!didRead)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch 
                    {
                        CloseTcpConnection(null);
                        didRead = false;
                    }
                    finally
                    {
                        if (_tcpClient != null || _connectionStream != null)
                        {
                            _tcpConnectionTimer.Change(1000, Timeout.Infinite);                            
                        }                        
                    }
                }
            }

            return didRead;
        }

        /// <summary>
        /// Reacts to any change of IsDeviceReachable, whichever way it changes. Clearing
        /// _interfaceReady makes GetConnectionStatus report Busy again until the restarted probe
        /// connects.
        /// </summary>
        private void HandleActiveDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender != null && sender is IdpDevice)
            {
                if (e != null && e.PropertyName == "IsDeviceReachable")
                {
                    // Update if the device became unreachable and stopped the interface,
                    // but then came back before the interface had a chance to stop
                    if (_interfaceReadyWorker != null && !_interfaceReadyWorker.IsBusy)
                    {
                        _interfaceReady = false;
                        _interfaceReadyWorker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Reconnects only when the client or the stream is missing, so an open connection is
        /// reused. Returns whether both are now set. A failed or slow connect leaves both null.
        /// </summary>
        private bool OpenTcpConnection()
        {
            IdpDevice.RemoteIdpDeviceDetails remoteDetails;
            IAsyncResult connection;
            bool inTime;

            lock (_activeDevice.DeviceBusyLock)
            {
                try
                {
                    if (_tcpClient == null || _connectionStream == null)
                    {                        
                        remoteDetails = _activeDevice.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails;

                        // Clears any half-open state, such as a client without a stream, before a
                        // new client is created.
                        CloseTcpConnection(null);

                        _tcpClient = new TcpClient();

                        // Remote devices behind NAT are reached on their DataPort; other remote
                        // devices use the default port at their remote address; local devices use
                        // StaticIpAddress with the default port.
                        if (_activeDevice.IsRemoteDevice && remoteDetails != null)
                        {
                            if (remoteDetails.UsesNAT)
                            {
                                connection = _tcpClient.BeginConnect(remoteDetails.IpAddress, remoteDetails.DataPort, null, null);        
                            }
                            else
                            {
                                connection = _tcpClient.BeginConnect(remoteDetails.IpAddress, XTPRO_DEFAULT_PORT, null, null);        
                            }
                            
                        }
                        else
                        {
                            connection = _tcpClient.BeginConnect(_activeDevice.StaticIpAddress, XTPRO_DEFAULT_PORT, null, null);
                        }

                        // Waits at most one second for the connect to finish; if it has not, the
                        // client is closed and the method returns false.
                        inTime = connection.AsyncWaitHandle.WaitOne(1000);

                        if (inTime)
                        {
                            // If we left the connection promptly, it's open, so finish it
                            _tcpClient.EndConnect(connection);                                                                        
                            _connectionStream = _tcpClient.GetStream();
                            // With these timeouts, a stalled Write or Read throws after one
                            // second, and the data methods' catch blocks close the connection.
                            _connectionStream.WriteTimeout = 1000;
                            _connectionStream.ReadTimeout = 1000;
                        }
                        else
                        {
                            CloseTcpConnection(null);
                        }
                    }
                }
                catch
                {
                    CloseTcpConnection(null);
                }
            }

            return _tcpClient != null && _connectionStream != null;
        }

        /// <summary>
        /// The Object parameter matches the TimerCallback signature so the idle timer can call this
        /// method directly; the other callers pass null. Errors from closing are ignored and both
        /// fields end up null, which forces the next OpenTcpConnection to reconnect.
        /// </summary>
        private void CloseTcpConnection(Object state)
        {
            lock (_activeDevice.DeviceBusyLock)
            {
                try
                {
                    if (_connectionStream != null)
                    {
                        _connectionStream.Close();
                        _connectionStream = null;
                    }
                    if (_tcpClient != null)
                    {
                        _tcpClient.Close();
                        _tcpClient = null;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Makes at most 15 connection attempts, sleeping two seconds after each failure. Each
        /// attempt can also spend up to one second connecting. An attempt is made only while
        /// IsDeviceReachable is true; otherwise the try just waits.
        /// </summary>
        private void WaitForInterfaceReady(Object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker; 
            int numTries = 0;        
           
            while(!_interfaceReady && worker != null && !worker.CancellationPending && numTries < 15)
            {
                numTries++;
                if (IsDeviceReachable)
                {
                    _interfaceReady = OpenTcpConnection();
                    if (_interfaceReady)
                    {
                        // The probe only shows that a connection can be made; closing it here
                        // means the first data call opens its own connection.
                        CloseTcpConnection(null);
                    }
                }
                if (!_interfaceReady)
                {
                    Thread.Sleep(2000);
                }
            }

            // Listeners are notified only on success; if all 15 tries fail, the status stays Busy
            // until a reachability change starts a new probe.
            if (_interfaceReady)
            {
                RaiseInterfaceUpdated();
            }
        }
    }
}
