using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SolbeVo.Device_Discovery
{
	/// <summary>
	/// One path to a device, as a discoverer found it (a USB unit, an IDP network device or a
	/// plug-in's device). SytarexOnlineDevice keeps these paths and reads its identity,
	/// revisions and credentials through the current management path.
	/// </summary>
	public interface IActiveDevice : INotifyPropertyChanged
	{
		/// <summary>
		/// Orders the paths of one kind, best first.
		/// </summary>
		IComparer<IActiveDevice> PriorityComparer { get; }
		/// <summary>
		/// Serialises the operations on this device.
		/// </summary>
		object DeviceBusyLock { get; }
		string Name { get; }
		string Address { get; }
		byte FirmwareId1 { get; }
		byte FirmwareId2 { get; }
		byte MajorRevision { get; }
		byte MinorRevision { get; }
		byte BuildRevision { get; }
		byte CustomRevision { get; }
		byte BootloaderMajorRevision { get; }
		byte BootloaderMinorRevision { get; }
		byte BootloaderBuildRevision { get; }
		string FirmwareName { get; }
		string FirmwareRevision { get; }
		string BootloaderFirmwareRevision { get; }
		uint ProductId { get; }
		byte[] DeviceId { get; }
		uint CompatibleId { get; }
		byte[] SerialNumber { get; }
		byte[] HardwareId { get; }
		string AuthenticationUserName { get; set; }
		string AuthenticationPassword { get; set; }
		bool IsDeviceReachable { get; }
		SytarexDeviceEndianness DeviceEndianness { get; }
		bool IsRemoteDevice { get; }
		RemoteDeviceDetails RemoteDetails { get; }
		/// <summary>
		/// Raised when this path's place in PriorityComparer's order may have changed.
		/// </summary>
		event EventHandler PriorityChanged;
		bool IsSameDevice(IActiveDevice activeDevice);
	}

	/// <summary>
	/// Details of a device that a caller registers because discovery cannot find it on the local
	/// network. Each discoverer takes the kind it knows.
	/// </summary>
	public abstract class RemoteDeviceDetails
	{
	}

	/// <summary>
	/// Status of a device as the management interfaces report it.
	/// </summary>
	public enum SytarexDeviceStatus
	{
		UNKNOWN = 0,
		INVALID,
		OK,
		NORMAL,
		IDLE,
		BUSY,
		RECORDING,
		UPDATE,
		RESTARTING,
		ATTENTION,
		ERROR,
		INITIALIZATION_ERROR,
		INTEGRITY_ERROR,
		PROTOCOL_ERROR,
		PASSTHROUGH_MODE,
		INVALID_CONFIG,
		COMUNICATION_ERROR,
		UNAUTHORIZED_EXECUTION_ERROR
	}

	/// <summary>
	/// Byte order of a device's data.
	/// </summary>
	public enum SytarexDeviceEndianness
	{
		ENDIAN_UNKNOWN = 0,
		ENDIAN_LITTLE,
		ENDIAN_BIG
	}
}
