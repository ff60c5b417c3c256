/*
 * Keeps a static registry of supported products and of the devices that discovery currently
 * reports online, and raises DeviceAttached and DeviceDetached for callers. RegisterDevice merges
 * a product's interface masks into the registry and creates the IDP, USB or per-DLL custom
 * discoverers it needs. UnregisterDevice subtracts masks, drops attached records that no
 * registration covers and stops discoverers that no registered product uses. StartDiscovery
 * subscribes the two private handlers to each inactive discoverer and starts it; the handlers
 * match each report to an attached record, track interfaces lost during a reset and forward the
 * public events. Handler calls from any thread run one at a time, in arrival order, through a
 * queue of thread IDs guarded by a monitor.
 */
using System;
using System.Collections.Generic;
using SolbeVo.Device_Discoverers;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Threading;
using SolbeVo.Device_Discovery;

namespace SolbeVo
{
    public static class SytarexDeviceDiscovery
    {
        /// <summary>
        /// Registered products keyed by ProductId. Key 0 is a wildcard entry: the attach handler
        /// checks it before the product's own entry, so its masks apply to any product ID.
        /// </summary>
        private static Dictionary<uint, SytarexOnlineDevice> _registeredDevices;
        /// <summary>
        /// For each online device, the management interface that disappeared while a reset was
        /// pending. The attach handler uses it to recognize the device coming back on that
        /// interface. Entries are weak on the device, so a dropped record is not kept alive by this
        /// table.
        /// </summary>
        private static ConditionalWeakTable<SytarexOnlineDevice, Enum> _activeResettingInterfaces;
        /// <summary>
        /// Records currently online. The list itself is the lock object for every read and write;
        /// the handlers take it inside _eventSyncLock, and no shown code takes them in the opposite
        /// order.
        /// </summary>
        private static List<SytarexOnlineDevice> _attachedDevices;
        /// <summary>
        /// Discoverers in use: at most one IDP and one USB discoverer from RegisterDevice, plus one
        /// custom discoverer per distinct DLL name.
        /// </summary>
        private static List<IDeviceDiscoverer> _deviceDiscovererList;

        /// <summary>
        /// Guards writes to _registeredDevices and the handlers' reads of it, and is the monitor
        /// the handlers wait on for their turn in _eventSyncQueue.
        /// </summary>
        private static object _eventSyncLock;
        /// <summary>
        /// Managed thread IDs of handler calls in arrival order. Only the thread whose ID is at the
        /// head may run its handler body, and its ID stays there until that handler's finally block
        /// dequeues it.
        /// </summary>
        private static ConcurrentQueue<int> _eventSyncQueue;

        public static event SytarexDeviceDiscoveryEventHandler DeviceAttached;
        public static event SytarexDeviceDiscoveryEventHandler DeviceDetached;

        /// <summary>
        /// Set by StartDiscovery when any discoverer exists, and cleared by StopDiscovery or when
        /// UnregisterDevice removes the last discoverer. RegisterDevice reads it to start newly
        /// created discoverers at once.
        /// </summary>
        public static bool DiscoveryRunning;

        /// <summary>
        /// Discovery starts stopped, and no discoverer exists until RegisterDevice adds one.
        /// </summary>
        static SytarexDeviceDiscovery()
        {
            _registeredDevices = new Dictionary<uint, SytarexOnlineDevice>();
            _activeResettingInterfaces = new ConditionalWeakTable<SytarexOnlineDevice, Enum>();
            _attachedDevices = new List<SytarexOnlineDevice>();
            _deviceDiscovererList = new List<IDeviceDiscoverer>();
            _eventSyncLock = new object();
            _eventSyncQueue = new ConcurrentQueue<int>();
            DiscoveryRunning = false;
        }

        /// <summary>
        /// Adds or merges a product's supported interfaces, then makes sure a discoverer exists for
        /// each management channel the passed device asks for. Discoverers are chosen from the
        /// passed device's own management mask, not from the merged one.
        /// </summary>
        public static void RegisterDevice(SytarexOnlineDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device cannot be null");
            }

            // Registering a product that is already present merges its capabilities instead of
            // replacing them. Each interface mask is OR-ed into the existing entry, and a
            // non-empty DLL name replaces the stored one. For example, an existing management mask
            // of IDP combined with a new SYTAREX_USB gives IDP|SYTAREX_USB.
            // Written under the lock that the discovery event handlers hold while they read the
            // registered products.
            lock (_eventSyncLock)
            {
                // Both branches merge the same way; ProductId 0 is the wildcard entry that the
                // attach handler consults for every product.
                if (device.ProductId == 0u &&
                    _registeredDevices.ContainsKey(0u))
                {
                    _registeredDevices[0u] = new SytarexOnlineDevice(
                        _registeredDevices[0u].SupportedManagementInterfaces |
                            device.SupportedManagementInterfaces,
                        _registeredDevices[0u].SupportedDataInterfaces |
                            device.SupportedDataInterfaces,
                        _registeredDevices[0u].SupportedConfigurationInterfaces |
                            device.SupportedConfigurationInterfaces,
                        _registeredDevices[0u].SupportedFirmwareInterfaces |
                            device.SupportedFirmwareInterfaces,
                        string.IsNullOrEmpty(device.CustomInterfaceDllName) ? _registeredDevices[0u].CustomInterfaceDllName : device.CustomInterfaceDllName);
                }
                else if (_registeredDevices.ContainsKey(device.ProductId))
                {
                    _registeredDevices[device.ProductId] = new SytarexOnlineDevice(
                        _registeredDevices[device.ProductId].SupportedManagementInterfaces |
                            device.SupportedManagementInterfaces,
                        _registeredDevices[device.ProductId].SupportedDataInterfaces |
                            device.SupportedDataInterfaces,
                        _registeredDevices[device.ProductId].SupportedConfigurationInterfaces |
                            device.SupportedConfigurationInterfaces,
                        _registeredDevices[device.ProductId].SupportedFirmwareInterfaces |
                            device.SupportedFirmwareInterfaces,
                        string.IsNullOrEmpty(device.CustomInterfaceDllName) ? _registeredDevices[device.ProductId].CustomInterfaceDllName : device.CustomInterfaceDllName);
                }
                else
                {
                    // A new product stores the caller's own instance; later merges replace it with
                    // a freshly built record.
                    _registeredDevices.Add(device.ProductId, device);
                }
            }

            IDeviceDiscoverer newDiscoverer;
            // Custom discoverers are matched by DLL name, so two products that name different DLLs
            // each get their own, while a repeated name reuses the existing discoverer.
            if ((device.SupportedManagementInterfaces & CommunicationInterfaces.CUSTOM) != CommunicationInterfaces.NONE &&
                _deviceDiscovererList.Find(discoverer => ((discoverer.DiscoveryInterfaces & CommunicationInterfaces.CUSTOM) != CommunicationInterfaces.NONE &&
                    ((CustomDeviceDiscoverer)discoverer).CustomInterfaceDllName == device.CustomInterfaceDllName)) == null)
            {
                newDiscoverer = new CustomDeviceDiscoverer(device.CustomInterfaceDllName);
                _deviceDiscovererList.Add(newDiscoverer);

                // If discovery is already running, the new discoverer is hooked to the handlers
                // and started now; otherwise it stays inactive, and StartDiscovery hooks and
                // starts it later.
                if (DiscoveryRunning)
                {
                    newDiscoverer.DeviceAttached += HandleDeviceAttached;
                    newDiscoverer.DeviceDetached += HandleDeviceDetached;
                    newDiscoverer.StartDiscovery();
                }
            }

            // A single IDP discoverer serves every product that lists IDP.
            if ((device.SupportedManagementInterfaces & CommunicationInterfaces.IDP) != CommunicationInterfaces.NONE &&
                _deviceDiscovererList.Find(discoverer => (discoverer.DiscoveryInterfaces & CommunicationInterfaces.IDP) != CommunicationInterfaces.NONE) == null)
            {
                newDiscoverer = new IdpDeviceDiscoverer();
                _deviceDiscovererList.Add(newDiscoverer);

                if (DiscoveryRunning)
                {
                    newDiscoverer.DeviceAttached += HandleDeviceAttached;
                    newDiscoverer.DeviceDetached += HandleDeviceDetached;
                    newDiscoverer.StartDiscovery();
                }
            }

            // The USB discoverer counts as present only if a single discoverer covers both
            // SYTAREX_USB and ATMEL_DFU.
            if ((device.SupportedManagementInterfaces & (CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.ATMEL_DFU)) != CommunicationInterfaces.NONE &&
                _deviceDiscovererList.Find(discoverer => (discoverer.DiscoveryInterfaces & (CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.ATMEL_DFU)) == (CommunicationInterfaces.SYTAREX_USB | CommunicationInterfaces.ATMEL_DFU)) == null)
            {
                // Created when either USB bit is requested; this one discoverer serves both
                // SYTAREX_USB and ATMEL_DFU.
                newDiscoverer = new SytarexUsbDeviceDiscoverer();
                _deviceDiscovererList.Add(newDiscoverer);

                if (DiscoveryRunning)
                {
                    newDiscoverer.DeviceAttached += HandleDeviceAttached;
                    newDiscoverer.DeviceDetached += HandleDeviceDetached;
                    newDiscoverer.StartDiscovery();
                }
            }
        }

        /// <summary>
        /// Removes the given interfaces from a product's registration, drops attached records that
        /// no registration covers any more, and stops discoverers that no remaining product needs.
        /// For example, a stored IDP|SYTAREX_USB entry minus IDP leaves SYTAREX_USB, while passing
        /// exactly IDP|SYTAREX_USB removes the entry.
        /// </summary>
        public static void UnregisterDevice(SytarexOnlineDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device cannot be null");
            }

            List<IDeviceDiscoverer> discoverersToStop = new List<IDeviceDiscoverer>();
            List<SytarexOnlineDevice> devicesDetached = new List<SytarexOnlineDevice>();

            lock (_eventSyncLock)
            {
                // If any passed mask differs from the stored one, every bit set in the passed
                // masks is cleared from the entry. Stored IDP with passed IDP|FTP therefore leaves
                // an entry whose masks are all NONE. If all four masks are equal, or the product
                // is absent, Remove runs, and a missing key changes nothing. A non-empty passed
                // DLL name sets the stored name to null.
                if (device.ProductId == 0u &&
                    _registeredDevices.ContainsKey(0u) &&
                    (_registeredDevices[0u].SupportedManagementInterfaces != device.SupportedManagementInterfaces ||
                     _registeredDevices[0u].SupportedDataInterfaces != device.SupportedDataInterfaces ||
                     _registeredDevices[0u].SupportedConfigurationInterfaces != device.SupportedConfigurationInterfaces ||
                     _registeredDevices[0u].SupportedFirmwareInterfaces != device.SupportedFirmwareInterfaces))
                {
                    _registeredDevices[0u] = new SytarexOnlineDevice(
                        _registeredDevices[0u].SupportedManagementInterfaces & ~device.SupportedManagementInterfaces,
                        _registeredDevices[0u].SupportedDataInterfaces & ~device.SupportedDataInterfaces,
                        _registeredDevices[0u].SupportedConfigurationInterfaces & ~device.SupportedConfigurationInterfaces,
                        _registeredDevices[0u].SupportedFirmwareInterfaces & ~device.SupportedFirmwareInterfaces,
                        string.IsNullOrEmpty(device.CustomInterfaceDllName) ? _registeredDevices[0u].CustomInterfaceDllName : null);
                }
                else if (_registeredDevices.ContainsKey(device.ProductId) &&
                    (_registeredDevices[device.ProductId].SupportedManagementInterfaces != device.SupportedManagementInterfaces ||
                     _registeredDevices[device.ProductId].SupportedDataInterfaces != device.SupportedDataInterfaces ||
                     _registeredDevices[device.ProductId].SupportedConfigurationInterfaces != device.SupportedConfigurationInterfaces ||
                     _registeredDevices[device.ProductId].SupportedFirmwareInterfaces != device.SupportedFirmwareInterfaces))
                {
                    _registeredDevices[device.ProductId] = new SytarexOnlineDevice(
                        _registeredDevices[device.ProductId].SupportedManagementInterfaces & ~device.SupportedManagementInterfaces,
                        _registeredDevices[device.ProductId].SupportedDataInterfaces & ~device.SupportedDataInterfaces,
                        _registeredDevices[device.ProductId].SupportedConfigurationInterfaces & ~device.SupportedConfigurationInterfaces,
                        _registeredDevices[device.ProductId].SupportedFirmwareInterfaces & ~device.SupportedFirmwareInterfaces,
                        string.IsNullOrEmpty(device.CustomInterfaceDllName) ? _registeredDevices[device.ProductId].CustomInterfaceDllName : null);
                }
                else
                {
                    _registeredDevices.Remove(device.ProductId);
                }
            }

            // Detach reports are collected first and raised after the lock is released. The detach
            // handler takes _eventSyncLock before _attachedDevices and can remove from this list,
            // so calling it inside this loop would invert the lock order and change the list
            // during enumeration.
            lock (_attachedDevices)
            {
                foreach (SytarexOnlineDevice attachedDevice in _attachedDevices)
                {
                    // One report is made per connected interface bit. ALL is skipped, and NONE
                    // never passes the connected-mask test. An interface qualifies only if the
                    // product has no entry left and the wildcard entry, if there is one, does not
                    // cover it.
                    foreach (CommunicationInterfaces activeInterface in Enum.GetValues(typeof(CommunicationInterfaces)))
                    {
                        if (activeInterface != CommunicationInterfaces.ALL &&
                           (attachedDevice.ConnectedCommunicationInterfaces & activeInterface) != CommunicationInterfaces.NONE &&
                           !_registeredDevices.ContainsKey(attachedDevice.ProductId) &&
                           (!_registeredDevices.ContainsKey(0u) ||
                            ((~_registeredDevices[0u].SupportedManagementInterfaces & activeInterface) != CommunicationInterfaces.NONE)))
                        {
                            // Builds a record for just this interface from the attached record's
                            // active device and DLL name; the handler uses IsSameDevice to find
                            // the attached record it belongs to.
                            devicesDetached.Add(new SytarexOnlineDevice(attachedDevice.GetActiveDevice(activeInterface), activeInterface, attachedDevice.CustomInterfaceDllName));
                        }
                    }
                }
            }

            foreach (SytarexOnlineDevice detached in devicesDetached)
            {
                // Runs on the calling thread with a null sender, and waits in the queue like any
                // handler call coming from a discoverer.
                HandleDeviceDetached(null, new SytarexDeviceDiscoveryEventArgs(detached));
            }

            // A discoverer stays if any registered product's management mask shares a bit with its
            // discovery interfaces. Because the test is bitwise, any product that lists CUSTOM
            // keeps every custom discoverer, whatever DLL name each was created for.
            foreach (IDeviceDiscoverer discoverer in _deviceDiscovererList)
            {
                bool needed = false;
                foreach (SytarexOnlineDevice registeredProduct in _registeredDevices.Values)
                {
                    if ((discoverer.DiscoveryInterfaces & registeredProduct.SupportedManagementInterfaces) != CommunicationInterfaces.NONE)
                    {
                        needed = true;
                        break;
                    }
                }

                if (!needed)
                {
                    discoverersToStop.Add(discoverer);
                }
            }

            // Removal happens in a second pass because removing from _deviceDiscovererList while
            // enumerating it would throw.
            foreach (IDeviceDiscoverer discoverer in discoverersToStop)
            {
                discoverer.StopDiscovery();

                discoverer.DeviceAttached -= HandleDeviceAttached;
                discoverer.DeviceDetached -= HandleDeviceDetached;

                _deviceDiscovererList.Remove(discoverer);
            }

            // With no discoverers left, nothing can report devices, so the running flag is
            // cleared.
            if (_deviceDiscovererList.Count == 0)
            {
                DiscoveryRunning = false;
            }
        }

        /// <summary>
        /// Forwards to each discoverer whose interfaces overlap the mask; a discoverer that matches
        /// several bits is still called only once. With no overlap nothing happens.
        /// </summary>
        public static void ClearRemoteDevices(CommunicationInterfaces discoveryInterfaces)
        {
            foreach (IDeviceDiscoverer discoverer in _deviceDiscovererList)
            {
                if ((discoverer.DiscoveryInterfaces & discoveryInterfaces) != CommunicationInterfaces.NONE)
                {
                    discoverer.ClearRemoteDevices();
                }
            }
        }

        /// <summary>
        /// Uses the same routing as ClearRemoteDevices: every overlapping discoverer receives the
        /// same details, so a mask covering both IDP and CUSTOM reaches both kinds.
        /// </summary>
        public static void RegisterRemoteDevice(CommunicationInterfaces discoveryInterfaces, RemoteDeviceDetails details)
        {
            foreach (IDeviceDiscoverer discoverer in _deviceDiscovererList)
            {
                if ((discoverer.DiscoveryInterfaces & discoveryInterfaces) != CommunicationInterfaces.NONE)
                {
                    discoverer.RegisterRemoteDevice(details);
                }
            }
        }

        /// <summary>
        /// Emptying the list first means that devices reported by the discoverers are added and
        /// announced again instead of being matched to stale records.
        /// </summary>
        public static void StartDiscovery()
        {
            lock (_attachedDevices)
            {
                _attachedDevices.Clear();
            }

            // With no discoverers, DiscoveryRunning stays false, so later RegisterDevice calls do
            // not start their new discoverers until StartDiscovery runs again.
            if (_deviceDiscovererList.Count > 0)
            {
                DiscoveryRunning = true;
            }

            foreach (IDeviceDiscoverer discoverer in _deviceDiscovererList)
            {
                // Discoverers that are already active are skipped, so they are neither restarted
                // nor subscribed a second time.
                if (!discoverer.IsActive)
                {
                    discoverer.DeviceAttached += HandleDeviceAttached;
                    discoverer.DeviceDetached += HandleDeviceDetached;
                    discoverer.StartDiscovery();
                }
            }
        }

        /// <summary>
        /// Clears the attached list without raising DeviceDetached, then stops and unhooks each
        /// active discoverer. Inactive ones are left untouched, and every discoverer stays in the
        /// list for the next StartDiscovery.
        /// </summary>
        public static void StopDiscovery()
        {
            lock (_attachedDevices)
            {
                _attachedDevices.Clear();
            }

            foreach (IDeviceDiscoverer discoverer in _deviceDiscovererList)
            {
                if (discoverer.IsActive)
                {
                    discoverer.StopDiscovery();

                    discoverer.DeviceAttached -= HandleDeviceAttached;
                    discoverer.DeviceDetached -= HandleDeviceDetached;
                }
            }

            DiscoveryRunning = false;
        }

        /// <summary>
        /// Returns a copy made under the list lock. Callers can enumerate it while the handlers
        /// change the live list, but the device objects in it are the live records.
        /// </summary>
        public static List<SytarexOnlineDevice> GetAttachedDevices()
        {
            List<SytarexOnlineDevice> devices;
            lock (_attachedDevices)
            {
                devices = new List<SytarexOnlineDevice>(_attachedDevices);
            }

            return devices;
        }

        /// <summary>
        /// Maps an interface to the discovery channel that carries it. For example,
        /// USB_MASS_STORAGE maps to SYTAREX_USB, and FTP or XTPRO map to IDP. Any interface
        /// without a mapping gives NONE.
        /// </summary>
        public static CommunicationInterfaces GetConnectionInterface(CommunicationInterfaces ifc)
        {
            // The switch matches single values, so a combined mask such as IDP|FTP falls to the
            // default and gives NONE. ATMEL_DFU and CUSTOM each map to themselves.
            switch (ifc)
            {
                case CommunicationInterfaces.SYTAREX_USB:
                case CommunicationInterfaces.USB_MASS_STORAGE:
                    return CommunicationInterfaces.SYTAREX_USB;
                case CommunicationInterfaces.IDP:
                case CommunicationInterfaces.FTP:
                case CommunicationInterfaces.XTPRO:
                    return CommunicationInterfaces.IDP;
                case CommunicationInterfaces.ATMEL_DFU:
                    return CommunicationInterfaces.ATMEL_DFU;
                case CommunicationInterfaces.CUSTOM:
                    return CommunicationInterfaces.CUSTOM;
                default: return CommunicationInterfaces.NONE;
            }
        }

        /// <summary>
        /// Decides whether a discoverer report is a new device, a further interface of a known
        /// device, or a device returning after a reset. It raises DeviceAttached for the first and
        /// the last case, and a report that no registration covers raises nothing.
        /// </summary>
        private static void HandleDeviceAttached(object sender, SytarexDeviceDiscoveryEventArgs e)
        {
            if (e != null && e.Device != null)
            {
                // The thread ID is queued before the lock is taken, which fixes this call's turn
                // in arrival order; Monitor.Wait releases the lock so that earlier threads can
                // finish and pulse.
                _eventSyncQueue.Enqueue(Thread.CurrentThread.ManagedThreadId);
                int headThreadId;
                SytarexOnlineDevice onlineDevice;
                bool attachEvent = false, addActiveInterface = false;
                try
                {
                    lock (_eventSyncLock)
                    {
                        while (!_eventSyncQueue.TryPeek(out headThreadId) || headThreadId != Thread.CurrentThread.ManagedThreadId)
                        {
                            Monitor.Wait(_eventSyncLock);
                        }

                        lock (_attachedDevices)
                        {
                            // A record that is already online for this device is looked up first,
                            // so a second interface of the same device joins that record instead
                            // of creating another.
                            onlineDevice = _attachedDevices.Find(device => e.Device.IsSameDevice(device));
                        }

                        // Known device: a report on an interface the record supports is added to
                        // it. The device is announced again only when a reset is pending and this
                        // is the interface recorded as lost, which ends the reset.
                        if (onlineDevice != null && (onlineDevice.SupportedManagementInterfaces & e.Device.ActiveManagementInterface) != CommunicationInterfaces.NONE)
                        {
                            if (onlineDevice.ResetIssued &&
                                _activeResettingInterfaces.TryGetValue(onlineDevice, out Enum activeResetInterface) &&
                                activeResetInterface.Equals(e.Device.ActiveManagementInterface))
                            {
                                attachEvent = true;
                                _activeResettingInterfaces.Remove(onlineDevice);
                                onlineDevice.ResetIssued = false;
                            }

                            addActiveInterface = true;
                        }
                        else if (_registeredDevices.ContainsKey(0u) && (_registeredDevices[0u].SupportedManagementInterfaces & e.Device.ActiveManagementInterface) != CommunicationInterfaces.NONE)
                        {
                            // The wildcard entry is tried before the product's own entry, so when
                            // both cover the interface the new record takes the wildcard's masks.
                            onlineDevice = new SytarexOnlineDevice(_registeredDevices[0u], e.Device);
                            lock (_attachedDevices)
                            {
                                _attachedDevices.Add(onlineDevice);
                            }

                            attachEvent = true;
                        }
                        else if (_registeredDevices.ContainsKey(e.Device.ProductId) && (_registeredDevices[e.Device.ProductId].SupportedManagementInterfaces & e.Device.ActiveManagementInterface) != CommunicationInterfaces.NONE)
                        {
                            // Product-specific entry. A report that neither entry covers sets no
                            // flag, so nothing is added or raised.
                            onlineDevice = new SytarexOnlineDevice(_registeredDevices[e.Device.ProductId], e.Device);
                            lock (_attachedDevices)
                            {
                                _attachedDevices.Add(onlineDevice);
                            }

                            attachEvent = true;
                        }
                    }

                    // This thread's ID is still at the head of the queue, so no other handler call
                    // runs between the lookup and this update, even though the lock has been
                    // released.
                    if (addActiveInterface && onlineDevice != null)
                    {
                        onlineDevice.AddActiveDevice(e.Device);
                    }

                    // Subscribers run outside _eventSyncLock, so RegisterDevice and
                    // UnregisterDevice are not blocked while they run.
                    if (attachEvent && onlineDevice != null && DeviceAttached != null)
                    {
                        DeviceAttached(sender, new SytarexDeviceDiscoveryEventArgs(onlineDevice));
                    }
                }
                finally
                {
                    // The ID stays at the head of the queue while DeviceAttached runs outside the
                    // lock, so other handlers keep waiting until the subscribers return. It is
                    // dequeued only now, also when a subscriber throws, and PulseAll wakes every
                    // waiter so the next thread in line can check whether it is at the head.
                    lock (_eventSyncLock)
                    {
                        // This wait normally passes at once, because only the owning thread
                        // dequeues its ID and this ID has been at the head since the first wait.
                        while (!_eventSyncQueue.TryPeek(out headThreadId) || headThreadId != Thread.CurrentThread.ManagedThreadId)
                        {
                            Monitor.Wait(_eventSyncLock);
                        }

                        _eventSyncQueue.TryDequeue(out headThreadId);
                        Monitor.PulseAll(_eventSyncLock);
                    }
                }
            }
        }

        /// <summary>
        /// Removes an interface from an attached record and records which management interface
        /// drops during a pending reset. It raises DeviceDetached when the device goes offline or
        /// when the reset interface itself goes away.
        /// </summary>
        private static void HandleDeviceDetached(object sender, SytarexDeviceDiscoveryEventArgs e)
        {
            if (e != null && e.Device != null)
            {
                // Queued and ordered exactly like HandleDeviceAttached, so attach and detach
                // reports are processed one at a time in arrival order.
                _eventSyncQueue.Enqueue(Thread.CurrentThread.ManagedThreadId);
                int headThreadId;
                SytarexOnlineDevice onlineDevice;
                bool detachEvent = false;
                try
                {
                    lock (_eventSyncLock)
                    {
                        while (!_eventSyncQueue.TryPeek(out headThreadId) || headThreadId != Thread.CurrentThread.ManagedThreadId)
                        {
                            Monitor.Wait(_eventSyncLock);
                        }

                        lock (_attachedDevices)
                        {
                            onlineDevice = _attachedDevices.Find(device => e.Device.IsSameDevice(device));
                        }

                        if (onlineDevice != null && (onlineDevice.SupportedManagementInterfaces & e.Device.ActiveManagementInterface) != CommunicationInterfaces.NONE)
                        {
                            // The first loss of the record's active management interface while
                            // ResetIssued is set is stored as the resetting interface. The
                            // TryGetValue check keeps ConditionalWeakTable.Add from throwing on a
                            // key that is already present.
                            if (onlineDevice.ResetIssued && onlineDevice.ActiveManagementInterface.Equals(e.Device.ActiveManagementInterface) && !_activeResettingInterfaces.TryGetValue(onlineDevice, out Enum activeResetInterface))
                            {
                                _activeResettingInterfaces.Add(onlineDevice, onlineDevice.ActiveManagementInterface);
                            }

                            onlineDevice.RemoveActiveDevice(e.Device);

                            // Fully offline: DeviceDetached is raised only if a registration still
                            // covers this interface and no reset is pending on a different
                            // interface. The record and its reset state are discarded in either
                            // case.
                            if (!onlineDevice.IsOnline)
                            {
                                if (((_registeredDevices.ContainsKey(0u) && (_registeredDevices[0u].SupportedManagementInterfaces & e.Device.ActiveManagementInterface) != CommunicationInterfaces.NONE) ||
                                    (_registeredDevices.ContainsKey(e.Device.ProductId) && (_registeredDevices[e.Device.ProductId].SupportedManagementInterfaces & e.Device.ActiveManagementInterface) != CommunicationInterfaces.NONE)) &&
                                    (!onlineDevice.ResetIssued || !_activeResettingInterfaces.TryGetValue(onlineDevice, out activeResetInterface) || activeResetInterface.Equals(e.Device.ActiveManagementInterface)))
                                {
                                    detachEvent = true;
                                }

                                lock (_attachedDevices)
                                {
                                    _attachedDevices.Remove(onlineDevice);
                                }

                                _activeResettingInterfaces.Remove(onlineDevice);
                                onlineDevice.ResetIssued = false;
                            }
                            else if (onlineDevice.ResetIssued && _activeResettingInterfaces.TryGetValue(onlineDevice, out activeResetInterface) && activeResetInterface.Equals(e.Device.ActiveManagementInterface))
                            {
                                // The device is still online on other interfaces, but the
                                // resetting interface left. Example: a record online on IDP and
                                // SYTAREX_USB, with IDP active and a reset issued. The IDP report
                                // stores IDP, removes that interface and raises DeviceDetached.
                                // The next IDP attach matches the stored IDP, clears the reset
                                // state and raises DeviceAttached.
                                detachEvent = true;
                            }
                        }
                    }

                    if (detachEvent && onlineDevice != null && DeviceDetached != null)
                    {
                        DeviceDetached(sender, new SytarexDeviceDiscoveryEventArgs(onlineDevice));
                    }
                }
                finally
                {
                    // Dequeued also when a subscriber throws, so other handlers do not wait forever.
                    lock (_eventSyncLock)
                    {
                        // The same head check as in the attach handler; the ID is dequeued and all
                        // waiters are pulsed so the next thread in line can check whether it is at
                        // the head.
                        while (!_eventSyncQueue.TryPeek(out headThreadId) || headThreadId != Thread.CurrentThread.ManagedThreadId)
                        {
                            Monitor.Wait(_eventSyncLock);
                        }

                        _eventSyncQueue.TryDequeue(out headThreadId);
                        Monitor.PulseAll(_eventSyncLock);
                    }
                }
            }
        }
    }
}
