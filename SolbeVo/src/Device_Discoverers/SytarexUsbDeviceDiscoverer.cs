/*
 * Reports SYTAREX USB hardware to listeners as SytarexOnlineDevice events. StartDiscovery hooks
 * four SytarexUsb events (device and bootloader, each attach and detach) once per active period.
 * Each call also runs a background scan that reports already connected bootloaders, then normal
 * devices, as attachments. Every path ends in HandleDeviceAttached or HandleDeviceDetached, which
 * drop null arguments and wrap the device with its interface tag. StopDiscovery removes the
 * subscriptions and stops SytarexUsb, and IsActive is the only state linking the two.
 */
using SolbeVo.Usb;
using System.Collections.Generic;
using System.ComponentModel;

namespace SolbeVo.Device_Discoverers
{
    /// <summary>
    /// Reports both normal units and bootloaders. A bootloader is tagged ATMEL_DFU when SytarexUsb
    /// recognises it as an Atmel bootloader, otherwise SYTAREX_USB.
    /// </summary>
    internal class SytarexUsbDeviceDiscoverer : IDeviceDiscoverer
    {
        /// <summary>
        /// Nothing in SytarexUsb is initialised or hooked here; that waits for StartDiscovery.
        /// </summary>
        public SytarexUsbDeviceDiscoverer()
        {
            // The two flags are OR-ed, so this one discoverer claims both interfaces, and a
            // bitwise test for either flag finds it.
            this.DiscoveryInterfaces = SolbeVo.CommunicationInterfaces.SYTAREX_USB | SolbeVo.CommunicationInterfaces.ATMEL_DFU;
            this.IsActive = false;
        }

        public event SytarexDeviceDiscoveryEventHandler DeviceAttached;
        public event SytarexDeviceDiscoveryEventHandler DeviceDetached;
               
        public CommunicationInterfaces DiscoveryInterfaces { get; private set; }

        /// <summary>
        /// Set only after Initialize and the subscriptions succeed, and cleared first thing in
        /// StopDiscovery; it keeps StartDiscovery from subscribing twice.
        /// </summary>
        public bool IsActive { get; private set; }

        public void StartDiscovery()
        {
            // Search for already connected SYTAREX USB devices.
            BackgroundWorker worker = new BackgroundWorker();
            // DoWork runs on a thread-pool thread, so attachments found by this scan reach
            // listeners off the caller's thread, and handlers that touch controls must marshal
            // back.
            worker.DoWork += delegate(object obj, DoWorkEventArgs workArgs)
            {
                List<SytarexUsb.SytarexUsbDevice> usbDeviceList;
                CommunicationInterfaces managementInterfaces;

                // Bootloaders are scanned first, so listeners see every connected bootloader
                // before any normal unit; a null list is skipped, not treated as an error.
                usbDeviceList = SytarexUsb.GetConnectedBootloaders();

                if (usbDeviceList != null)
                {
                    foreach (SytarexUsb.SytarexUsbDevice device in usbDeviceList)
                    {
                        if (SytarexUsb.IsDeviceAtmelBootloader(device))
                        {
                            managementInterfaces = CommunicationInterfaces.ATMEL_DFU;
                        }
                        else
                        {
                            managementInterfaces = CommunicationInterfaces.SYTAREX_USB;
                        }

                        this.HandleDeviceAttached(this, new SytarexUsb.SytarexUsbEventArgs(device), managementInterfaces);
                    }
                }

                // Unlike the live DeviceAttached path, normal devices found by the scan still go
                // through the Atmel check below.
                usbDeviceList = SytarexUsb.GetConnectedDevices();

                if (usbDeviceList != null)
                {
                    foreach(SytarexUsb.SytarexUsbDevice device in usbDeviceList)
                    {
                        if (SytarexUsb.IsDeviceAtmelBootloader(device))
                        {
                            managementInterfaces = CommunicationInterfaces.ATMEL_DFU;
                        }
                        else
                        {
                            managementInterfaces = CommunicationInterfaces.SYTAREX_USB;
                        }

                        this.HandleDeviceAttached(this, new SytarexUsb.SytarexUsbEventArgs(device), managementInterfaces);
                    }
                }                
            };

            // Only attempt to discover new devices if the discovery process is not already active.
            if (!this.IsActive)
            {
                // Initialize the SYTAREX USB device.
                SytarexUsb.Initialize();

                // Start the discovery process.
                SytarexUsb.DeviceAttached += new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbDeviceAttached);
                // Device handlers use a fixed tag, while bootloader handlers run the Atmel check
                // on each event.
                SytarexUsb.DeviceDetached += new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbDeviceDetached);
                SytarexUsb.BootloaderAttached += new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbBootloaderAttached);
                SytarexUsb.BootloaderDetached += new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbBootloaderDetached);

                // A second StartDiscovery while active skips this block, so handlers are never
                // doubled, but the worker below still runs and reports every connected device as
                // attached again.
                this.IsActive = true;
            }

            // Start looking for active devices.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// IsActive is not checked, so the handlers are removed and Stop is called on every call;
        /// removing a handler that is not subscribed leaves the event unchanged.
        /// </summary>
        public void StopDiscovery()
        {
            // Mark that the device discoverer is inactive.
            this.IsActive = false;

            // Stop the discovery process.
            SytarexUsb.DeviceAttached -= new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbDeviceAttached);
            // These new delegates compare equal to the ones added in StartDiscovery because they
            // share the same target and method, which is why removal works without keeping the
            // originals.
            SytarexUsb.DeviceDetached -= new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbDeviceDetached);
            SytarexUsb.BootloaderAttached -= new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbBootloaderAttached);
            SytarexUsb.BootloaderDetached -= new SytarexUsb.SytarexUsbEventHandler(this.SytarexUsbBootloaderDetached);
            SytarexUsb.Stop();
        }

        /// <summary>
        /// USB devices come only from SytarexUsb, so this method and RegisterRemoteDevice are left
        /// empty and calls do nothing.
        /// </summary>
        public void ClearRemoteDevices()
        {
        }

        public void RegisterRemoteDevice(SolbeVo.Device_Discovery.RemoteDeviceDetails details)
        {
        }

        private void SytarexUsbBootloaderAttached(object sender, SytarexUsb.SytarexUsbEventArgs e)
        {
            if ((e != null) && (e.Device != null))
            {
                CommunicationInterfaces managementInterfaces;
                // For example, a bootloader that the check accepts is tagged ATMEL_DFU, and any
                // other bootloader is tagged SYTAREX_USB.
                if (SytarexUsb.IsDeviceAtmelBootloader(e.Device))
                {
                    managementInterfaces = CommunicationInterfaces.ATMEL_DFU;
                }
                else
                {
                    managementInterfaces = CommunicationInterfaces.SYTAREX_USB;
                }

                this.HandleDeviceAttached(sender, e, managementInterfaces);
            }
        }

        private void SytarexUsbBootloaderDetached(object sender, SytarexUsb.SytarexUsbEventArgs e)
        {
            if ((e != null) && (e.Device != null))
            {
                CommunicationInterfaces managementInterfaces;
                // The same rule as on attach, so a bootloader leaves with the tag it arrived with
                // as long as the check gives the same answer.
                if (SytarexUsb.IsDeviceAtmelBootloader(e.Device))
                {
                    managementInterfaces = CommunicationInterfaces.ATMEL_DFU;
                }
                else
                {
                    managementInterfaces = CommunicationInterfaces.SYTAREX_USB;
                }

                this.HandleDeviceDetached(sender, e, managementInterfaces);
            }
        }

        /// <summary>
        /// Live device events are always tagged SYTAREX_USB without the Atmel check; only
        /// bootloader events and the startup scan run that check.
        /// </summary>
        private void SytarexUsbDeviceAttached(object sender, SytarexUsb.SytarexUsbEventArgs e)
        {            
            if ((e != null) && (e.Device != null))
            {
                this.HandleDeviceAttached(sender, e, CommunicationInterfaces.SYTAREX_USB);
            }
        }

        private void SytarexUsbDeviceDetached(object sender, SytarexUsb.SytarexUsbEventArgs e)
        {            
            if ((e != null) && (e.Device != null))
            {
                this.HandleDeviceDetached(sender, e, CommunicationInterfaces.SYTAREX_USB);
            }
        }

        /// <summary>
        /// The sender argument is not used. Listeners always receive this discoverer as the sender,
        /// whether the event came from the scan or from SytarexUsb.
        /// </summary>
        private void HandleDeviceAttached(object sender, SytarexUsb.SytarexUsbEventArgs e, CommunicationInterfaces managementInterfaces)
        {
            // The check repeats the callers' test because the startup scan calls this method
            // directly.
            if ((e != null) && (e.Device != null))
            {
                // With no listener the event is dropped and no SytarexOnlineDevice is built.
                if (this.DeviceAttached != null)
                {
                    this.DeviceAttached(this, new SytarexDeviceDiscoveryEventArgs(new SytarexOnlineDevice(e.Device, managementInterfaces)));
                }
            }
        }

        private void HandleDeviceDetached(object sender, SytarexUsb.SytarexUsbEventArgs e, CommunicationInterfaces managementInterfaces)
        {
            if ((e != null) && (e.Device != null))
            {
                if (this.DeviceDetached != null)
                {
                    // A fresh SytarexOnlineDevice is built, not the instance sent on attach, so a
                    // listener pairing attach and detach cannot rely on reference identity.
                    this.DeviceDetached(this, new SytarexDeviceDiscoveryEventArgs(new SytarexOnlineDevice(e.Device, managementInterfaces)));
                }
            }
        }
    }
}
