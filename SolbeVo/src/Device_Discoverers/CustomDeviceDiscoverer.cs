using SolbeVo.Device_Discovery;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SolbeVo.Device_Discoverers
{
    /// <summary>
    /// Wraps an optional plugin assembly loaded from the application folder. If loading fails or no
    /// exported type implements ICustomDeviceDiscoverer, every public method does nothing and
    /// IsActive stays false.
    /// </summary>
    internal class CustomDeviceDiscoverer : IDeviceDiscoverer
    {
        private ICustomDeviceDiscoverer _customDeviceDiscoverer;

        public CustomDeviceDiscoverer(String customInterfaceDllName)
        {
            _customDeviceDiscoverer = null;
            this.CustomInterfaceDllName = customInterfaceDllName;
            this.DiscoveryInterfaces = CommunicationInterfaces.CUSTOM;
            this.IsActive = false;

            // Try and load the specified custom device discovery plugin.
            try
            {
                // A missing file, a bad image or a failing plugin constructor all land in the
                // catch below, so construction never throws.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(Application.StartupPath, this.CustomInterfaceDllName));

                if (assembly != null)
                {
                    // Search through all of the exported types to find one that implements 
                    // the ICustomDeviceDiscoverer interface.
                    foreach (Type type in assembly.GetExportedTypes())
                    {
                        // Only the first matching exported type is used; any further
                        // implementations in the same assembly are ignored. An interface or
                        // abstract type would make CreateInstance throw and leave no plugin.
                        if (typeof(ICustomDeviceDiscoverer).IsAssignableFrom(type))
                        {
                            // Create an instance of the custom device discovery type.
                            _customDeviceDiscoverer = (ICustomDeviceDiscoverer)Activator.CreateInstance(type);
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Reset in case the failure came after a partial assignment, so the null checks
                // elsewhere stay the single test for "plugin loaded".
                _customDeviceDiscoverer = null;
            }
        }

        public event SytarexDeviceDiscoveryEventHandler DeviceAttached;

        public event SytarexDeviceDiscoveryEventHandler DeviceDetached;

        public string CustomInterfaceDllName { get; private set; }

        public CommunicationInterfaces DiscoveryInterfaces { get; private set; }

        public bool IsActive { get; private set; }

        /// <summary>
        /// Stopping first removes any earlier handlers, so calling this twice does not subscribe
        /// twice and raise each event twice.
        /// </summary>
        public void StartDiscovery()
        {
            // Confirm that a custom device discovery plugin has been loaded.
            if (_customDeviceDiscoverer != null)
            {
                // Stop any existing device discovery.
                this.StopDiscovery();

                // Mark that the device discoverer is active.
                this.IsActive = true;

                // Register to the plugin's device attached and device detached events.
                _customDeviceDiscoverer.DeviceAttached += new CustomDeviceDiscoveryEventHandler(this.HandleDeviceAttached);
                _customDeviceDiscoverer.DeviceDetached += new CustomDeviceDiscoveryEventHandler(this.HandleDeviceDetached);

                // Start the discovery process.
                _customDeviceDiscoverer.StartDiscovery();
            }
        }

        public void StopDiscovery()
        {
            // Confirm that a custom device discovery plugin has been loaded.
            if (_customDeviceDiscoverer != null)
            {
                // Stop the discovery of devices.
                _customDeviceDiscoverer.StopDiscovery();

                // Remove the event handling.
                _customDeviceDiscoverer.DeviceAttached -= new CustomDeviceDiscoveryEventHandler(this.HandleDeviceAttached);
                // Removal works with a new delegate instance because delegate equality compares
                // target and method.
                _customDeviceDiscoverer.DeviceDetached -= new CustomDeviceDiscoveryEventHandler(this.HandleDeviceDetached);

                // Mark that the device discoverer is inactive.
                this.IsActive = false;
            }
        }

        public void ClearRemoteDevices()
        {
            // Confirm that a custom device discovery plugin has been loaded.
            if (_customDeviceDiscoverer != null)
            {
                _customDeviceDiscoverer.ClearRemoteDevices();
            }
        }

        public void RegisterRemoteDevice(RemoteDeviceDetails details)
        {
            // Confirm that a custom device discovery plugin has been loaded.
            if (_customDeviceDiscoverer != null)
            {
                _customDeviceDiscoverer.RegisterRemoteDevice(details);
            }
        }

        private void HandleDeviceAttached(object sender, CustomDeviceDiscoveryEventArgs e)
        {
            // Events from the plugin without a device are dropped rather than passed on to
            // listeners.
            if ((e != null) && (e.Device != null))
            {
                if (this.DeviceAttached != null)
                {
                    // The sender given by the plugin is forwarded unchanged, unlike the USB
                    // discoverer, which always reports itself.
                    this.DeviceAttached(sender, new SytarexDeviceDiscoveryEventArgs(new SytarexOnlineDevice(e.Device, CommunicationInterfaces.CUSTOM, this.CustomInterfaceDllName)));
                }
            }
        }

        private void HandleDeviceDetached(object sender, CustomDeviceDiscoveryEventArgs e)
        {
            if ((e != null) && (e.Device != null))
            {
                if (this.DeviceDetached != null)
                {
                    this.DeviceDetached(sender, new SytarexDeviceDiscoveryEventArgs(new SytarexOnlineDevice(e.Device, CommunicationInterfaces.CUSTOM, this.CustomInterfaceDllName)));
                }
            }
        }
    }
}
