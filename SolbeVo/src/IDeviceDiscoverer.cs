using System;
using System.Linq;

namespace SolbeVo
{
	/// <summary>
	/// Handler shape shared by DeviceAttached and DeviceDetached on every IDeviceDiscoverer, so a
	/// caller can attach one method to both events and tell them apart only by which event fired.
	/// </summary>
	public delegate void SytarexDeviceDiscoveryEventHandler(object sender, SytarexDeviceDiscoveryEventArgs e);

	/// <summary>
	/// Members are single bits so a device or discoverer can report several interfaces at once,
	/// e.g. SYTAREX_USB | FTP == 17. CUSTOM takes the top bit to stay clear of new low bits, and
	/// ALL sets every bit, including CUSTOM and values not yet named. Test membership with (value
	/// &amp; flag) != 0 rather than equality, since NONE == 0 matches nothing that way.
	/// </summary>
	[Flags]
	public enum CommunicationInterfaces : UInt32
	{
		/// <summary>
		/// eic_NONE device has no comm interfaces.
		/// </summary>
		NONE = 0,
		/// <summary>
		/// eic_SYTAREX_USB == SYTAREX USB driver supported.
		/// </summary>
		SYTAREX_USB = 1,
		/// <summary>
		/// eic_IDP == Intelligent Device Protocol supported.
		/// </summary>
		IDP = 2,
		/// <summary>
		/// eic_ATMEL_DFU == Atmel DFU driver supported.
		/// </summary>
		ATMEL_DFU = 4,
		/// <summary>
		/// eic_USB_MASS_STORAGE == USB Mass Storage Class Driver supported.
		/// </summary>
		USB_MASS_STORAGE = 8,
		/// <summary>
		/// eic_FTP == File Transfer Protocol supported.
		/// </summary>
		FTP = 16,
		/// <summary>
		/// eic_proprietary_1 == Superfast Bus Interface supported.
		/// </summary>
		XTPRO = 32,
		/// <summary>
		/// eic_MAX_VALUE == Custom implementation (example: JtagLock). 
		/// To highlight custom implementations in the ModemInterfaceSupported property.
		/// </summary>
		CUSTOM = 0x80000000,
		/// <summary>
		/// eic_Any == Full mask for device command interface.
		/// </summary>
		ALL = 0xFFFFFFFF
	}
}

namespace SolbeVo.Device_Discoverers
{
	/// <summary>
	/// IDeviceDiscoverer defines functionality to discover remote and locally 
	/// connected devices.
	/// </summary>
	public interface IDeviceDiscoverer
	{
		/// <summary>
		/// DeviceAttached event signals when device becomes available through 
		/// this actuator.
		/// </summary>
		event SytarexDeviceDiscoveryEventHandler DeviceAttached;
		/// <summary>
		/// DeviceDetached event signals when previously attached device becomes 
		/// unreachable through this actuator.
		/// </summary>
		event SytarexDeviceDiscoveryEventHandler DeviceDetached;

		/// <summary>
		/// Lists device commandset interfaces supported by this actuator.
		/// </summary>
		CommunicationInterfaces DiscoveryInterfaces { get; }

		/// <summary>
		/// Starts the discovery process.
		/// </summary>
		void StartDiscovery();

		/// <summary>
		/// Stops the discovery process.
		/// </summary>
		void StopDiscovery();

		/// <summary>
		/// Clears all previously registered remote devices.
		/// </summary>
		void ClearRemoteDevices();

		/// <summary>
		/// Registers a device from the user controlled 
		/// CustomDevices file
		/// </summary>
		/// <param name="details">a class that has had its fields programmed</param>
		void RegisterRemoteDevice(SolbeVo.Device_Discovery.RemoteDeviceDetails details);

		/// <summary>
		/// Indicates whether the discoverer is currently searching for devices.
		/// </summary>
		bool IsActive { get; }
	}
}
