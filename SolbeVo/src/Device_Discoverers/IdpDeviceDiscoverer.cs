/*
 * Runs background discovery of IDP devices on two threads and raises attach and detach events as
 * devices come and go. RunDiscovery probes each known local device directly and broadcasts when
 * needed. It merges those answers with the responses RunRemoteDiscovery collects from manually
 * registered remote devices, then decides which devices are new and which have gone silent. The
 * two threads share the registered device list, the latest remote responses and a per-device
 * missed-response count, all guarded by one lock. Each thread keeps looping only while it is still
 * the thread stored in its property, so clearing or replacing that property is how a thread is
 * told to stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;

using SolbeVo.Device_Discovery;
using SolbeVo.Device_Discoverers;
using SolbeVo.Ethernet.IDP;
using static SolbeVo.Ethernet.IDP.IdpDevice;

namespace SolbeVo.Device_Discoverers
{
    /// <summary>Discovers IDP network devices</summary>
    internal class IdpDeviceDiscoverer : IDeviceDiscoverer
    {
        #region Declarations
        /// <summary>The number of milliseconds between discover attempts</summary>
        private const int DISCOVERY_PERIOD = 2000;
        /// <summary>
        /// The number of milliseconds between using broadcast to initiate discovery. This is more 
        ///  browser-friendly, but less responsive.
        /// </summary>
        private const int DISCOVERY_BROADCAST_PERIOD = 10000;
        /// <summary>The number of milliseconds to wait for a response from a directed device discovery</summary>
        private const int DIRECTED_DEVICE_DISCOVERY_TIMEOUT = 500;
        /// <summary>The number of milliseconds to wait for a response from a broadcast device discovery</summary>
        private const int BROADCAST_DEVICE_DISCOVERY_TIMEOUT = 2000;
        /// <summary>
        /// Milliseconds the remote thread waits in Socket.Select for answers after sending one
        /// request to every remote device.
        /// </summary>
        private const int REMOTE_DEVICE_DISCOVERY_TIMEOUT = 2000;
        /// <summary>
        /// Milliseconds to wait for a device's busy lock before skipping it for this cycle rather
        /// than probing it or counting it as missing.
        /// </summary>
        private const int BUSY_DEVICE_WAIT_TIMEOUT = 500;
        /// <summary>
        /// A device is dropped only after its miss count goes above this value, so the third miss
        /// in a row drops it.
        /// </summary>
        private const int IDP_MISSED_RESPONSE_TOLERANCE = 2;
        /// <summary>
        /// Seconds a device that was seen to reset stays in the unknown-device list, which keeps
        /// broadcasts running while it comes back.
        /// </summary>
        private const int RESET_TIMEOUT = 60; // in seconds
        /// <summary>
        /// Unreachable local devices get a background reachability recheck at most once per this
        /// period.
        /// </summary>
        private const int UNREACHABLE_RETRY_PERIOD = 60000; // in milliseconds
        
        /// <summary>
        /// Counts, per online device, the discovery cycles in a row in which it was not reported.
        /// Both threads update it under _syncLock, and an entry above IDP_MISSED_RESPONSE_TOLERANCE
        /// makes the device detach.
        /// </summary>
        private Dictionary<SytarexOnlineDevice, int> _unresponsiveDevices;
        /// <summary>
        /// Remote devices registered through RegisterRemoteDevice; the remote thread copies this
        /// list at the start of every cycle.
        /// </summary>
        private List<IdpDevice.RemoteIdpDeviceDetails> _remoteDevices;
        /// <summary>
        /// Latest responses from remote devices, keyed by their details. The remote thread replaces
        /// the whole dictionary each cycle, and RunDiscovery reads it under the same lock.
        /// </summary>
        private Dictionary<IdpDevice.RemoteIdpDeviceDetails, idp_discover_response_type> _remoteDiscoverResponses;
        private readonly Object _syncLock;
        /// <summary>
        /// The thread in this field acts as the run flag: RunDiscovery exits once the field no
        /// longer holds the running thread.
        /// </summary>
        private Thread _discoverThread;
        /// <summary>
        /// Works like _discoverThread for RunRemoteDiscovery; null means no remote thread should be
        /// running.
        /// </summary>
        private Thread _remoteDiscoverThread;

        #region Events
        /// <summary>Indicated a device was attached</summary>
        public event SytarexDeviceDiscoveryEventHandler DeviceAttached;
        /// <summary>Indicates a device was detached</summary>
        public event SytarexDeviceDiscoveryEventHandler DeviceDetached;
        #endregion

        #endregion
        #region Parameters
        /// <summary>Gets or sets the active discovery thread</summary>
        private Thread DiscoverThread
        {
            get
            {
                Thread result;
                lock (_syncLock)
                {
                    result = _discoverThread;
                }
                return result;
            }
            set
            {
                lock (_syncLock)
                {
                    _discoverThread = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the remote discovery thread under _syncLock, so both workers and the public
        /// methods see the same value.
        /// </summary>
        private Thread RemoteDiscoverThread
        {
            get
            {
                Thread result;
                lock (_syncLock)
                {
                    result = _remoteDiscoverThread;
                }
                return result;
            }
            set
            {
                lock (_syncLock)
                {
                    _remoteDiscoverThread = value;
                }
            }
        }

        /// <summary>Gets a value indicating which communication interfaces can be discovered by this discoverer.</summary>
        public CommunicationInterfaces DiscoveryInterfaces { get; private set; }

        /// <summary>Gets a value indicating whether the device discoverer is active</summary>
        public bool IsActive { get; private set; }
        #endregion

        #region Constructors
        /// <summary>Initializes a new instance of the IDPDeviceDiscoverer</summary>
        public IdpDeviceDiscoverer()
        {
            // Both threads start null, so IsActive stays false and no work runs until
            // StartDiscovery.
            _unresponsiveDevices = new Dictionary<SytarexOnlineDevice, int>();
            _remoteDevices = new List<IdpDevice.RemoteIdpDeviceDetails>();
            _remoteDiscoverResponses = new Dictionary<IdpDevice.RemoteIdpDeviceDetails, idp_discover_response_type>();
            _syncLock = new Object();
            DiscoveryInterfaces = CommunicationInterfaces.IDP;
            DiscoverThread = null;
            RemoteDiscoverThread = null;
        }
        #endregion

        #region Methods
        /// <summary>Starts the active device discovery</summary>
        public void StartDiscovery()
        {
            IsActive = true;

            // A second call replaces the stored thread; the earlier RunDiscovery then sees it is
            // no longer current and leaves its loop.
            DiscoverThread = new Thread(RunDiscovery);
            DiscoverThread.IsBackground = true;
            DiscoverThread.Start();

            // The remote thread is only started when remote devices are already registered;
            // otherwise RegisterRemoteDevice starts it later.
            int remoteDeviceCount;
            lock (_syncLock)
            {
                remoteDeviceCount = _remoteDevices.Count;
            }
            if (remoteDeviceCount > 0)
            {
                RemoteDiscoverThread = new Thread(RunRemoteDiscovery);
                RemoteDiscoverThread.IsBackground = true;
                RemoteDiscoverThread.Start();
            }
        }

        /// <summary>Stops the device discover thread.</summary>
        public void StopDiscovery()
        {
            // No join is done; each worker notices the null at its next check, which can be up to
            // a sleep step, a socket wait or a directed probe later.
            DiscoverThread = null;
            RemoteDiscoverThread = null;
            IsActive = false;
        }

        public void ClearRemoteDevices()
        {
            lock (_syncLock)
            {
                _remoteDevices.Clear();
            }
            // Ending the remote thread makes it clear the published remote responses and close its
            // sockets on the way out.
            RemoteDiscoverThread = null;
        }

        public void RegisterRemoteDevice(RemoteDeviceDetails details)
        {
            if (details is IdpDevice.RemoteIdpDeviceDetails)
            {
                IdpDevice.RemoteIdpDeviceDetails remoteDev = details as IdpDevice.RemoteIdpDeviceDetails;
                lock (_syncLock)
                {
                    // A device that matches an existing entry by IsDiscoveryMatch is not added
                    // again, so registering the same device twice has no effect.
                    if (_remoteDevices.Find(match => match.IsDiscoveryMatch(remoteDev)) == null)
                    {
                        _remoteDevices.Add(remoteDev);
                    }
                }
                // Starts the remote thread only while discovery is active and no remote thread is
                // stored, so one registration after StartDiscovery is enough to begin remote
                // polling.
                if (IsActive && RemoteDiscoverThread == null)
                {
                    RemoteDiscoverThread = new Thread(RunRemoteDiscovery);
                    RemoteDiscoverThread.IsBackground = true;
                    RemoteDiscoverThread.Start();
                }
            }
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Runs the main discovery loop until DiscoverThread changes. Each cycle waits out the rate
        /// limit, probes each reachable local device directly, and broadcasts when needed. It then
        /// merges its own answers with the remote thread's responses, attaches new devices, and
        /// counts misses until silent devices are detached. Every exception inside a cycle is
        /// swallowed, and the loop goes on with the next cycle.
        /// </summary>
        private void RunDiscovery(Object state)
        {
            List<idp_discover_response_type> discoveredDevices, additionalDiscoveredDevices;
            List<SytarexOnlineDevice> reportedDevices, onlineDevices, deadDevices, devicesToCleanUp;
            List<string> duplicateAddresses;
            Dictionary<SytarexOnlineDevice, long> unknownDevices;
            Dictionary<SytarexOnlineDevice, int> busyDevices;
            IdpDevice idpDevice;
            idp_discover_response_type tempDiscoverResponse;
            Stopwatch discoverStopwatch, discoverDelayStopwatch, unreachableStopwatch;
            Boolean unreachableDevicePresent, shouldRetryUnreachable;
            long currentSeconds;
            SytarexOnlineDevice tempDevice;
            // onlineDevices, unknownDevices, busyDevices and duplicateAddresses keep their
            // contents across cycles; the other lists are cleared at the top of each cycle.
            discoveredDevices = new List<idp_discover_response_type>();
            additionalDiscoveredDevices = new List<idp_discover_response_type>();
            reportedDevices = new List<SytarexOnlineDevice>();
            onlineDevices = new List<SytarexOnlineDevice>();
            deadDevices = new List<SytarexOnlineDevice>();
            duplicateAddresses = new List<string>();
            unknownDevices = new Dictionary<SytarexOnlineDevice, long>();
            busyDevices = new Dictionary<SytarexOnlineDevice, int>();
            discoverStopwatch = new Stopwatch();
            discoverDelayStopwatch = new Stopwatch();
            unreachableStopwatch = new Stopwatch();

            // The equality test against DiscoverThread is the stop condition and is repeated after
            // every slow step.
            while (Thread.CurrentThread.Equals(DiscoverThread))
            {
                discoveredDevices.Clear();
                additionalDiscoveredDevices.Clear();
                deadDevices.Clear();
                reportedDevices.Clear();
                unreachableDevicePresent = false;
                shouldRetryUnreachable = false;
                try
                {
                    // Rate limiter
                    while (Thread.CurrentThread.Equals(DiscoverThread) && 
                           discoverDelayStopwatch.IsRunning && discoverDelayStopwatch.ElapsedMilliseconds < DISCOVERY_PERIOD)
                    {
                        // Sleeping in 100 ms steps lets a stop be noticed during the wait. For
                        // example, if the last cycle took 700 ms, about 13 steps pass before the
                        // 2000 ms period ends.
                        Thread.Sleep(100);
                    }

                    if (!Thread.CurrentThread.Equals(DiscoverThread))
                    {
                        break;
                    }

                    // The period runs from the start of one cycle to the start of the next, so
                    // time spent probing counts toward the 2000 ms.
                    discoverDelayStopwatch.Restart();

                    // A stopwatch that was never started reads 0, so the retry flag is set only
                    // after 60 s of a running unreachable timer, and then once per 60 s.
                    if (unreachableStopwatch.ElapsedMilliseconds >= UNREACHABLE_RETRY_PERIOD)
                    {
                        shouldRetryUnreachable = true;
                        unreachableStopwatch.Restart();
                    }

                    // Whole seconds from the DateTime ticks. A device recorded at second S is
                    // forgotten once the current second reaches S + 60.
                    currentSeconds = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
                    devicesToCleanUp = new List<SytarexOnlineDevice>();
                    foreach (KeyValuePair<SytarexOnlineDevice, long> unknownDeviceParameters in unknownDevices)
                    {
                        if (currentSeconds - unknownDeviceParameters.Value >= RESET_TIMEOUT)
                        {
                            devicesToCleanUp.Add(unknownDeviceParameters.Key);
                        }
                    }
                    foreach (SytarexOnlineDevice deviceToCleanUp in devicesToCleanUp)
                    {
                        unknownDevices.Remove(deviceToCleanUp);
                    }

                    /// Check which devices are attached and see which devices are not broken by a reset
                    List<SytarexOnlineDevice> attachedDevices = SytarexDeviceDiscovery.GetAttachedDevices();
                    // Online devices whose attached counterpart has a reset issued go into
                    // deadDevices for this cycle only; that forces a broadcast and affects which
                    // responses are reported.
                    foreach (SytarexOnlineDevice device in onlineDevices)
                    {
                        tempDevice = attachedDevices.Find(dev => device.UsesSameActiveDevice(dev, CommunicationInterfaces.IDP));
                        if (tempDevice != null && tempDevice.ResetIssued)
                        {
                            deadDevices.Add(device);
                        }
                    }
                    
                    // Check whether we have any reachable IDP devices
                    foreach (SytarexOnlineDevice device in onlineDevices)
                    {
                        // The match list includes the device itself, so a count above one means
                        // another local device shares its address. Remote devices always produce
                        // an empty list here.
                        List<SytarexOnlineDevice> duplicates = onlineDevices.FindAll(match => !match.IsRemoteDevice && !device.IsRemoteDevice && match.Address == device.Address);
                        if (duplicates != null && duplicates.Count > 1)
                        {
                            // Duplicate address, mark both as unreachable and initiate reset
                            if (!duplicateAddresses.Contains(device.Address))
                            {
                                duplicateAddresses.Add(device.Address);
                            }
                            foreach (SytarexOnlineDevice duplicate in duplicates)
                            {
                                // Mark as unreachable
                                // However, do not invalidate device reachability since that will start up another
                                // background reachability thread, which could start an infinite discover loop
                                idpDevice = device.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                                if (idpDevice != null)
                                {
                                    idpDevice.IsDeviceReachable = false;
                                }
                            }
                        }
                        else if (!device.IsRemoteDevice && duplicateAddresses.Contains(device.Address))
                        {
                            // Duplicate address is now resolved
                            // Recheck reachability
                            idpDevice = device.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                            if (idpDevice != null)
                            {
                                idpDevice.InvalidateDeviceReachability();
                                duplicateAddresses.Remove(device.Address);
                            }
                        }

                        // Only local devices are probed directly; remote devices are handled by
                        // the remote thread.
                        idpDevice = device.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                        if (idpDevice != null && !idpDevice.IsRemoteDevice)
                        {
                            if (idpDevice.IsDeviceReachable)
                            {
                                // A device whose busy lock is held elsewhere for 500 ms is skipped
                                // without counting a miss.
                                if (Monitor.TryEnter(idpDevice.DeviceBusyLock, BUSY_DEVICE_WAIT_TIMEOUT))
                                {
                                    // The directed probe goes to the device's static address with
                                    // a 500 ms timeout, and a reply clears its miss count.
                                    if (IdpClientDiscoverRequest(idpDevice.StaticIpAddress, IdpOptionType.IDP_OPTION_TYPE_DEV_INFO, DIRECTED_DEVICE_DISCOVERY_TIMEOUT, out tempDiscoverResponse))
                                    {
                                        discoveredDevices.Add(tempDiscoverResponse);
                                        busyDevices.Remove(device);
                                    }
                                    else
                                    {
                                        // We missed a discover response
                                        if (busyDevices.ContainsKey(device))
                                        {
                                            busyDevices[device]++;
                                        }
                                        else
                                        {
                                            busyDevices.Add(device, 1);
                                        }
                                        // The counter goes 1, 2, 3 on consecutive misses; on the
                                        // third (3 > 2) the device is marked unreachable, its
                                        // reachability is rechecked and the counter is removed.
                                        if (busyDevices[device] > IDP_MISSED_RESPONSE_TOLERANCE)
                                        {
                                            idpDevice.IsDeviceReachable = false;
                                            idpDevice.InvalidateDeviceReachability();
                                            busyDevices.Remove(device);
                                            unreachableDevicePresent = true;
                                        }

                                        // Taking too long to receive discover responses
                                        // Refresh the broadcast discover response data
                                        if (discoverDelayStopwatch.ElapsedMilliseconds >= DISCOVERY_BROADCAST_PERIOD)
                                        {
                                            Monitor.Exit(idpDevice.DeviceBusyLock);
                                            break;
                                        }
                                    }
                                    Monitor.Exit(idpDevice.DeviceBusyLock);
                                }
                            }
                            else
                            {
                                // Device has been marked as unreachable, start a timer if one is not already started
                                if (!unreachableStopwatch.IsRunning)
                                {
                                    unreachableStopwatch.Restart();
                                }
                                else if (shouldRetryUnreachable && !duplicateAddresses.Contains(device.Address))
                                {
                                    idpDevice.CheckIsDeviceReachableInBackground();
                                }
                                unreachableDevicePresent = true;
                            }
                        }

                        if (!Thread.CurrentThread.Equals(DiscoverThread))
                        {
                            break;
                        }
                    }

                    if (!Thread.CurrentThread.Equals(DiscoverThread))
                    {
                        break;
                    }

                    // Stopping the timer once no unreachable device remains lets the next
                    // unreachable device start a fresh 60 s wait.
                    if (unreachableStopwatch.IsRunning && !unreachableDevicePresent)
                    {
                        unreachableStopwatch.Stop();
                    }

                    /// If there are no online devices, there was a device reset, an unknown device is 
                    /// attempting to reset, or we have not done a broadcast discover within a few seconds, 
                    /// then do a broadcast discover
                    if (onlineDevices.Count == 0 || unreachableDevicePresent || deadDevices.Count > 0 ||
                        unknownDevices.Count > 0 || _unresponsiveDevices.Count > 0 ||
                        !discoverStopwatch.IsRunning || discoverStopwatch.ElapsedMilliseconds >= DISCOVERY_BROADCAST_PERIOD)
                    {
                        discoverStopwatch.Restart();
                        /// Do a broadcast discover, using the broadcast timeout for all devices
                        IdpClientDiscoverRequest(IdpOptionType.IDP_OPTION_TYPE_DEV_INFO, BROADCAST_DEVICE_DISCOVERY_TIMEOUT);
                        if (!Thread.CurrentThread.Equals(DiscoverThread))
                        {
                            break;
                        }
                        /// If a broadcast discover was done, grab the list of discovered devices
                        lock (IdpDiscoveryList)
                        {
                            additionalDiscoveredDevices = new List<idp_discover_response_type>(IdpDiscoveryList);
                        }
                    }
                    /// Update list of available devices
                    foreach (idp_discover_response_type discoverResponse in discoveredDevices.Union(additionalDiscoveredDevices))
                    {
                        tempDevice = new SytarexOnlineDevice(new IdpDevice(discoverResponse), CommunicationInterfaces.IDP);
                        /// Device is either not already online or it comes back with different information after  
                        /// being directly pinged, so update the discoveredDevices list
                        if (deadDevices.Find(match => match.IsDeviceReachable && match.IsSameDevice(tempDevice)) == null || 
                            (discoveredDevices.Contains(discoverResponse) && additionalDiscoveredDevices.Contains(discoverResponse)))
                        {
                            reportedDevices.Add(tempDevice);
                        }
                    }

                    // Everything below runs with _syncLock held, including the attach and detach
                    // handlers, which run on this discovery thread.
                    lock (_syncLock)
                    {
                        /// Check discover response from the devices that were manually registered
                        foreach (KeyValuePair<IdpDevice.RemoteIdpDeviceDetails, idp_discover_response_type> remoteDiscoverResponse in _remoteDiscoverResponses)
                        {
                            // A new device object is built from each remote response every cycle
                            // and is matched to the existing online device below.
                            tempDevice = new SytarexOnlineDevice(new IdpDevice(remoteDiscoverResponse.Value, remoteDiscoverResponse.Key), CommunicationInterfaces.IDP);
                            reportedDevices.Add(tempDevice);
                        }

                        /// Check for any device that are new or were previously offline
                        foreach (SytarexOnlineDevice device in reportedDevices)
                        {
                            idpDevice = device.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                            // When the reported device has no IDP active device, only IsSameDevice
                            // decides the match; otherwise the active devices must match too.
                            tempDevice = onlineDevices.Find(match => match.IsSameDevice(device) && (idpDevice == null || idpDevice.IsSameDevice(match.GetActiveDevice(CommunicationInterfaces.IDP))));
                            if (tempDevice == null)
                            {
                                /// This is a new device
                                if (idpDevice != null)
                                {
                                    // A remote device counts as reachable because its response
                                    // already arrived; a local one gets its reachability confirmed
                                    // on a background thread.
                                    if (idpDevice.IsRemoteDevice)
                                    {
                                        /// If this is a remote device, then we know it is reachable
                                        idpDevice.IsDeviceReachable = true;
                                    }
                                    else
                                    {
                                        /// Start a background thread to check that this device is reachable
                                        idpDevice.CheckIsDeviceReachableInBackground();
                                    }
                                }

                                /// Update the onlineDevices list and stop tracking this device as not responding
                                onlineDevices.Add(device);
                                // A device coming back after a reset leaves the unknown list, so
                                // it no longer forces broadcasts.
                                if (unknownDevices.Count > 0)
                                {
                                    tempDevice = unknownDevices.Keys.FirstOrDefault(match => match.IsSameDevice(device));
                                    if (tempDevice != null)
                                    {
                                        unknownDevices.Remove(tempDevice);
                                    }
                                }
                                /// Throw a device attached event
                                if (DeviceAttached != null)
                                {
                                    DeviceAttached(this, new SytarexDeviceDiscoveryEventArgs(device));
                                }
                            }
                            else
                            {
                                /// Update the list with the latest device status
                                IdpDevice tempIdpDevice = tempDevice.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                                // The status is copied onto the object already handed out in
                                // DeviceAttached, and the newly built device is discarded, so
                                // listeners keep one object per device.
                                if (tempIdpDevice != null && idpDevice != null)
                                {
                                    tempIdpDevice.DeviceStatus = idpDevice.DeviceStatus;
                                }
                                /// Device is responding to broadcast messages, so reset its responsiveness tracker
                                if (_unresponsiveDevices.ContainsKey(tempDevice))
                                {
                                    _unresponsiveDevices.Remove(tempDevice);
                                }
                                if (tempDevice.IsRemoteDevice)
                                {
                                    if (!tempDevice.IsDeviceReachable)
                                    {
                                        // This should never happen
                                        idpDevice = tempDevice.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                                        if (idpDevice != null && idpDevice.IsRemoteDevice)
                                        {
                                            idpDevice.IsDeviceReachable = true;
                                        }
                                    }
                                }
                            }
                        }

                        // Fetched again so that reset flags set during this cycle are seen.
                        attachedDevices = SytarexDeviceDiscovery.GetAttachedDevices();

                        /// Check for devices that have timed out (reset tolerance/missed responses)
                        foreach (SytarexOnlineDevice device in onlineDevices)
                        {
                            idpDevice = device.GetActiveDevice(CommunicationInterfaces.IDP) as IdpDevice;
                            if (idpDevice != null)
                            {
                                // Devices reported in this cycle are skipped, and so are devices
                                // whose busy lock cannot be taken in 500 ms, so a device in use is
                                // never counted as missing. When the lock is taken it is released
                                // at the end of this iteration.
                                if (reportedDevices.Find(match => match.IsSameDevice(device) && idpDevice.IsSameDevice(match.GetActiveDevice(CommunicationInterfaces.IDP))) != null || !Monitor.TryEnter(idpDevice.DeviceBusyLock, BUSY_DEVICE_WAIT_TIMEOUT))
                                {
                                    continue;
                                }
                            }
                            tempDevice = attachedDevices.Find(dev => device.UsesSameActiveDevice(dev, CommunicationInterfaces.IDP));
                            if (tempDevice != null && tempDevice.ResetIssued)
                            {
                                /// This device reset, so it will be out for longer than the reset tolerance
                                _unresponsiveDevices[device] = IDP_MISSED_RESPONSE_TOLERANCE + 1;
                                unknownDevices.Add(device, DateTime.Now.Ticks / TimeSpan.TicksPerSecond);
                            }
                            else if (_unresponsiveDevices.ContainsKey(device))
                            {
                                /// Increment responsiveness tracker for a local device, and for a remote one
                                /// once ClearRemoteDevices has ended the remote thread that counts its misses.
                                if (!device.IsRemoteDevice || RemoteDiscoverThread == null)
                                {
                                    _unresponsiveDevices[device]++;
                                }
                            }
                            else
                            {
                                // First missed cycle; with a tolerance of 2, a device silent for
                                // three cycles in a row is detached.
                                _unresponsiveDevices.Add(device, 1);
                            }
                            if (idpDevice != null)
                            {
                                Monitor.Exit(idpDevice.DeviceBusyLock);
                            }
                        }

                        /// Check for unresponsive devices and clean up the discovered sockets and list of online devices
                        deadDevices.Clear();
                        // Dead devices are collected first and removed afterwards, because the
                        // dictionary cannot change while it is being enumerated.
                        foreach (KeyValuePair<SytarexOnlineDevice, int> unresponsiveDevice in _unresponsiveDevices)
                        {
                            if (unresponsiveDevice.Value > IDP_MISSED_RESPONSE_TOLERANCE)
                            {
                                deadDevices.Add(unresponsiveDevice.Key);
                            }
                        }
                        foreach (SytarexOnlineDevice deadDevice in deadDevices)
                        {
                            onlineDevices.Remove(deadDevice);
                            busyDevices.Remove(deadDevice);
                            _unresponsiveDevices.Remove(deadDevice);
                            // Clearing IsPresent makes the remote thread space out its pings to
                            // this device again until it answers.
                            if (deadDevice.IsRemoteDevice && deadDevice.RemoteDetails != null && deadDevice.RemoteDetails is IdpDevice.RemoteIdpDeviceDetails)
                            {
                                ((IdpDevice.RemoteIdpDeviceDetails)deadDevice.RemoteDetails).IsPresent = false;
                            }
                                /// Throw a device detached event
                            if (DeviceDetached != null)
                            {
                                DeviceDetached(this, new SytarexDeviceDiscoveryEventArgs(deadDevice));
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Polls each registered remote device over UDP every 2 s until RemoteDiscoverThread
        /// changes. Each cycle sends one request per device, collects answers for up to 2000 ms
        /// with Socket.Select, and then publishes the answers. Remote devices that did not answer
        /// get a miss. Sockets persist across cycles and are closed only when the loop ends.
        /// </summary>
        private void RunRemoteDiscovery(Object state)
        {
            List<IdpDevice.RemoteIdpDeviceDetails> remoteDevices;
            // One socket per registered device, kept for the whole thread lifetime and keyed by
            // the details object.
            Dictionary<IdpDevice.RemoteIdpDeviceDetails, Socket> remoteSockets = new Dictionary<IdpDevice.RemoteIdpDeviceDetails, Socket>();
            Dictionary<IdpDevice.RemoteIdpDeviceDetails, idp_discover_response_type> discoverResponses = new Dictionary<IdpDevice.RemoteIdpDeviceDetails, idp_discover_response_type>();
            ArrayList checkReadArrayList;
            Stopwatch discoverSelectTimer = new Stopwatch();
            Stopwatch rateLimitStopwatch = new Stopwatch();
            while (Thread.CurrentThread.Equals(RemoteDiscoverThread))
            {
                discoverResponses.Clear();
                try
                {
                    // Rate limiter
                    while (Thread.CurrentThread.Equals(RemoteDiscoverThread) &&
                           rateLimitStopwatch.IsRunning && rateLimitStopwatch.ElapsedMilliseconds < DISCOVERY_PERIOD)
                    {
                        Thread.Sleep(100);
                    }

                    if (!Thread.CurrentThread.Equals(RemoteDiscoverThread))
                    {
                        break;
                    }

                    rateLimitStopwatch.Restart();

                    lock (_syncLock)
                    {
                        // The list is copied under the lock so RegisterRemoteDevice and
                        // ClearRemoteDevices can change it while this cycle runs.
                        remoteDevices = new List<IdpDevice.RemoteIdpDeviceDetails>(_remoteDevices);
                    }
                    foreach (IdpDevice.RemoteIdpDeviceDetails remoteDevice in remoteDevices)
                    {
                        try
                        {
                            // A socket is created once per device; if creation fails or returns
                            // null, nothing is stored and creation is tried again next cycle.
                            if (!remoteSockets.ContainsKey(remoteDevice))
                            {
                                Socket remoteSocket = CreateRemoteDiscoverSocket();
                                if (remoteSocket != null)
                                {
                                    remoteSockets.Add(remoteDevice, remoteSocket);
                                }
                            }
                        }
                        catch { }
                    }
                    foreach (KeyValuePair<IdpDevice.RemoteIdpDeviceDetails, Socket> remote in remoteSockets)
                    {
                        // Devices behind NAT are addressed on their management port; the others
                        // use the call's default port.
                        if (remote.Key.UsesNAT)
                        {
                            SendRemoteDiscoverRequest(remote.Value, remote.Key.IpAddress, IdpOptionType.IDP_OPTION_TYPE_DEV_INFO, remote.Key.ManagementPort);
                        }
                        else
                        {
                            SendRemoteDiscoverRequest(remote.Value, remote.Key.IpAddress, IdpOptionType.IDP_OPTION_TYPE_DEV_INFO);
                        }
                        if (!remote.Key.IsPresent)
                        {
                            // This is a device that has not yet responded, so 
                            //sleep for 10 ms before pinging the next device in order to disperse the response times
                            Thread.Sleep(10);
                        }
                    }

                    // Sockets from all cycles are waited on together, so one 2000 ms window covers
                    // every device.
                    List<Socket> remoteSocketList = remoteSockets.Values.ToList();
                    if (remoteSocketList.Count > 0)
                    {
                        // Wait for responses for REMOTE_DEVICE_DISCOVERY_TIMEOUT
                        discoverSelectTimer.Reset();
                        discoverSelectTimer.Start();
                        while (discoverSelectTimer.ElapsedMilliseconds < REMOTE_DEVICE_DISCOVERY_TIMEOUT)
                        {
                            checkReadArrayList = new ArrayList(remoteSocketList);
                            // Select takes microseconds and is given only the time left; for
                            // example, 350 ms into the window it waits up to 1650 × 1000 =
                            // 1,650,000 µs.
                            Socket.Select(checkReadArrayList, null, null, (int)((REMOTE_DEVICE_DISCOVERY_TIMEOUT - discoverSelectTimer.ElapsedMilliseconds) * 1000));
                            foreach (Socket socket in checkReadArrayList)
                            {
                                // FirstOrDefault returns a default pair when no entry matches,
                                // which the next line checks for.
                                KeyValuePair<IdpDevice.RemoteIdpDeviceDetails, Socket> remote = remoteSockets.FirstOrDefault(match => match.Value == socket);
                                if (!remote.Equals(new KeyValuePair<IdpDevice.RemoteIdpDeviceDetails, Socket>()))
                                {
                                    idp_discover_response_type discoverResponse;
                                    // Only a response that is received and accepted marks the
                                    // device present and is kept for publishing.
                                    if (ReceiveRemoteDiscoverResponse(remote.Value, remote.Key.IpAddress, IdpOptionType.IDP_OPTION_TYPE_DEV_INFO, out discoverResponse))
                                    {
                                        remote.Key.IsPresent = true;
                                        // A device that answers twice within the window keeps
                                        // its latest response.
                                        discoverResponses[remote.Key] = discoverResponse;
                                    }
                                }
                            }
                        }
                        discoverSelectTimer.Stop();
                    }

                    lock(_syncLock)
                    {
                        // The published dictionary is replaced, not modified, so RunDiscovery
                        // reading under the lock always sees one whole cycle's answers.
                        _remoteDiscoverResponses = new Dictionary<IdpDevice.RemoteIdpDeviceDetails, idp_discover_response_type>(discoverResponses);

                        /// Check for devices that are not receiving responses
                        /// Increment the devices that are missing responses
                        foreach (KeyValuePair<SytarexOnlineDevice, int> unresponsiveDevice in _unresponsiveDevices.ToList())
                        {
                            if (unresponsiveDevice.Key.IsRemoteDevice && !discoverResponses.ContainsKey(unresponsiveDevice.Key.RemoteDetails as IdpDevice.RemoteIdpDeviceDetails))
                            {
                                _unresponsiveDevices[unresponsiveDevice.Key]++;
                            }
                        }
                    }
                }
                catch
                {
                    // A failed cycle only resets the select timer; the loop tries again after the
                    // rate limit.
                    discoverSelectTimer.Stop();
                }
            }
            /// Clean up all remote sockets when the discovery thread is canceled
            lock (_syncLock)
            {
                // Clearing the published responses stops RunDiscovery from reporting remote
                // devices once this thread has ended.
                _remoteDiscoverResponses.Clear();
            }
            foreach (Socket remoteSocket in remoteSockets.Values)
            {
                remoteSocket.Close();
            }
        }
        #endregion
    }
}
