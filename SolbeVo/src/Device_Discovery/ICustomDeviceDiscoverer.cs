using System;

namespace SolbeVo.Device_Discovery
{
	public delegate void CustomDeviceDiscoveryEventHandler(object sender, CustomDeviceDiscoveryEventArgs e);

	/// <summary>
	/// Carries the device that a custom discovery plug-in found or lost.
	/// </summary>
	public class CustomDeviceDiscoveryEventArgs : EventArgs
	{
		public IActiveDevice Device { get; private set; }

		public CustomDeviceDiscoveryEventArgs(IActiveDevice device)
		{
			Device = device;
		}
	}

	/// <summary>
	/// Implemented by the first exported type of a custom plug-in DLL that CustomDeviceDiscoverer
	/// loads from the application folder.
	/// </summary>
	public interface ICustomDeviceDiscoverer
	{
		event CustomDeviceDiscoveryEventHandler DeviceAttached;
		event CustomDeviceDiscoveryEventHandler DeviceDetached;
		void StartDiscovery();
		void StopDiscovery();
		void ClearRemoteDevices();
		void RegisterRemoteDevice(RemoteDeviceDetails details);
	}
}
