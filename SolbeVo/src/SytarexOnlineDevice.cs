/*
 * Combines every known communication path to one physical device into a single object that reports
 * identity, revisions and reachability and hands out management, data, configuration and firmware
 * interface objects. Paths are held per CommunicationInterfaces key in lists kept sorted by a
 * priority comparer. AddActiveDevice and RemoveActiveDevice merge paths in from, or drop paths
 * named by, another instance of this class, and each such change runs UpdateActiveInterfaces. That
 * method walks four priority lists to pick an interface object per role and then refreshes the
 * cached identity from the chosen management path. Events from paths (property or priority
 * changes) and from interface objects (InterfaceUpdated) feed back into that reselection. Every
 * access to the path dictionary locks on the dictionary itself.
 */
using SolbeVo;
using SolbeVo.Device_Discovery;
using SolbeVo.Device_Interfaces;
using SolbeVo.Device_Interfaces.Custom;
using SolbeVo.Device_Interfaces.Ethernet;
using SolbeVo.Device_Interfaces.USB;
using SolbeVo.Ethernet.IDP;
using static SolbeVo.Usb.SytarexUsb;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace SolbeVo
{
	public class SytarexOnlineDevice : IActiveDevice, INotifyPropertyChanged
	{
		/// <summary>
		/// Byte-sized protocol ids. Singles run 1–12, 20–21 and 30–33, and combined pairs run
		/// 50–56. GetMSFirmwareProtocolString relies on every combined id being 50 or more.
		/// </summary>
		public enum MSFirmwareIds : byte
		{
			MODBUS_FIRMWARE = 1,
			BACNET_FIRMWARE,
			METASYS_FIRMWARE,
			TOSHIBA_FIRMWARE,
			SULLAIR_FIRMWARE,
			CHILLGARD_FIRMWARE,
			FLN_FIRMWARE,
			BASYS_FIRMWARE,
			DMX512_FIRMWARE,
			PROFIBUS_FIRMWARE,
			DEVICENET_FIRMWARE,
			ETHERCAT_FIRMWARE,
			ETHERNET_FIRMWARE = 20,
			WIFI_FIRMWARE,
			MBUS_FIRMWARE = 30,
			AIN_FIRMWARE,
			PDNP_FIRMWARE,
			GS_FIRMWARE,
			MODBUS_BACNET_FIRMWARE = 50,
			METASYS_TOSHIBA_FIRMWARE,
			SULLAIR_CHILLGARD_FIRMWARE,
			FLN_BASYS_FIRMWARE,
			DMX512_MBUS_FIRMWARE,
			AIN_PDNP_FIRMWARE,
			GS_OTHER_FIRMWARE
		}
		/// <summary>
		/// Signature of ActiveDeviceAdded and ActiveDeviceRemoved; the args name the dictionary key
		/// and the path involved.
		/// </summary>
		public delegate void ActiveDeviceEventHandler(object sender, ActiveDeviceEventArgs e);
		/// <summary>
		/// Carries the key the path was stored under and the path itself. The setters are private,
		/// so handlers cannot change either value.
		/// </summary>
		public class ActiveDeviceEventArgs : EventArgs
		{
			public CommunicationInterfaces ActiveManagementInterface
			{
				get;
				private set;
			}
			public IActiveDevice ActiveDevice
			{
				get;
				private set;
			}
			public ActiveDeviceEventArgs(CommunicationInterfaces managementInterface, IActiveDevice activeDev)
			{
				ActiveManagementInterface = managementInterface;
				ActiveDevice = activeDev;
			}
		}
		/// <summary>
		/// List of paths for one key, re-sorted by PriorityComparer after every Add, AddRange,
		/// Insert or InsertRange made through this type. That keeps index 0 the preferred path,
		/// which GetActiveDevice and UpdateActiveInterfaces read. These methods hide rather than
		/// override the List members, so calls made through a List&lt;IActiveDevice&gt; reference
		/// reach the base methods and skip the sort.
		/// </summary>
		public class ActiveDeviceList : List<IActiveDevice>
		{
			/// <summary>
			/// May be null at construction, but then any sorting member throws
			/// InvalidOperationException.
			/// </summary>
			public IComparer<IActiveDevice> PriorityComparer;
			public ActiveDeviceList(IComparer<IActiveDevice> priorityComparer)
			{
				PriorityComparer = priorityComparer;
			}
			/// <summary>
			/// Copies the given items in their current order without sorting them.
			/// </summary>
			public ActiveDeviceList(IComparer<IActiveDevice> priorityComparer, IEnumerable<IActiveDevice> collection) : base(collection)
			{
				PriorityComparer = priorityComparer;
			}
			public ActiveDeviceList(IComparer<IActiveDevice> priorityComparer, int capacity) : base(capacity)
			{
				PriorityComparer = priorityComparer;
			}
			/// <summary>
			/// Copies the path references and shares the comparer, so the copy starts in the same
			/// order as the source and needs no re-sort.
			/// </summary>
			public ActiveDeviceList(ActiveDeviceList collection) : base(collection)
			{
				PriorityComparer = collection.PriorityComparer;
			}
			/// <summary>
			/// The item is appended before Sort runs, so with a null comparer it stays in the list
			/// even though the call throws.
			/// </summary>
			public new void Add(IActiveDevice item)
			{
				base.Add(item);
				Sort();
			}

			public new void AddRange(IEnumerable<IActiveDevice> collection)
			{
				base.AddRange(collection);
				Sort();
			}

			/// <summary>
			/// The index is ignored; the comparer alone decides where the item ends up.
			/// </summary>
			public new void Insert(int index, IActiveDevice item)
			{
				Add(item);
			}

			public new void InsertRange(int index, IEnumerable<IActiveDevice> collection)
			{
				AddRange(collection);
			}

			/// <summary>
			/// List.Sort is not stable, so paths the comparer rates equal may swap places on any
			/// re-sort.
			/// </summary>
			public new void Sort()
			{
				if (PriorityComparer == null)
				{
					throw new InvalidOperationException("The priority comparer is not implemented");
				}
				base.Sort(PriorityComparer);
			}
		}
		/// <summary>
		/// Bit flags selecting which roles UpdateActiveInterfaces recomputes. ALL_INTERFACES is 15,
		/// the OR of 1, 2, 4 and 8. HandleInterfaceUpdated passes a single bit.
		/// </summary>
		[Flags]
		protected enum DeviceInterfaceTypes
		{
			NO_INTERFACE = 0,
			ALL_INTERFACES = 15,
			MANAGEMENT_INTERFACE = 1,
			DATA_INTERFACE = 2,
			CONFIGURATION_INTERFACE = 4,
			FIRMWARE_INTERFACE = 8
		}
		/// <summary>
		/// Zero acts as a wildcard: an instance created with it matches any non-null device in
		/// IsMatchingDevice.
		/// </summary>
		public const uint PRODUCT_ID_ANY = 0u;
		/// <summary>
		/// Path lists keyed by the CommunicationInterfaces value they were added under. The
		/// dictionary doubles as the lock object for every read or write of it.
		/// </summary>
		private Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList> _activeDevices;
		/// <summary>
		/// Front path of the list stored under ActiveManagementInterface, chosen at the end of
		/// UpdateActiveInterfaces. While it is null every forwarding property returns null, zero or
		/// the unknown value.
		/// </summary>
		private IActiveDevice _activeManagementDevice;
		private string _authenticationUserName;
		private string _authenticationPassword;
		/// <summary>
		/// Created fresh by every constructor, so copies never share it. It is handed out through
		/// DeviceBusyLock and never locked by this class's own code.
		/// </summary>
		private readonly object _deviceBusyLock;
		public IComparer<IActiveDevice> PriorityComparer
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.PriorityComparer;
				}
				return null;
			}
		}
		public object DeviceBusyLock
		{
			get
			{
				return _deviceBusyLock;
			}
		}
		/// <summary>
		/// Like the other forwarding getters, this reads live from the current management path on
		/// every call rather than caching a value.
		/// </summary>
		public string Name
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.Name;
				}
				return null;
			}
		}
		public string Address
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.Address;
				}
				return null;
			}
		}
		public byte FirmwareId1
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.FirmwareId1;
				}
				return 0;
			}
		}
		public byte FirmwareId2
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.FirmwareId2;
				}
				return 0;
			}
		}
		public byte MajorRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.MajorRevision;
				}
				return 0;
			}
		}
		public byte MinorRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.MinorRevision;
				}
				return 0;
			}
		}
		public byte BuildRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.BuildRevision;
				}
				return 0;
			}
		}
		public byte CustomRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.CustomRevision;
				}
				return 0;
			}
		}
		public byte BootloaderMajorRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.BootloaderMajorRevision;
				}
				return 0;
			}
		}
		public byte BootloaderMinorRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.BootloaderMinorRevision;
				}
				return 0;
			}
		}
		public byte BootloaderBuildRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.BootloaderBuildRevision;
				}
				return 0;
			}
		}
		public string FirmwareName
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.FirmwareName;
				}
				return null;
			}
		}
		public string FirmwareRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.FirmwareRevision;
				}
				return null;
			}
		}
		public string BootloaderFirmwareRevision
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.BootloaderFirmwareRevision;
				}
				return null;
			}
		}
		/// <summary>
		/// Set only by constructors. Unlike DeviceId, CompatibleId, SerialNumber and HardwareId, it
		/// is not refreshed when the management path changes.
		/// </summary>
		public uint ProductId
		{
			get;
			private set;
		}
		public byte[] DeviceId
		{
			get;
			private set;
		}
		public uint CompatibleId
		{
			get;
			private set;
		}
		public byte[] SerialNumber
		{
			get;
			private set;
		}
		public byte[] HardwareId
		{
			get;
			private set;
		}
		public string AuthenticationUserName
		{
			get
			{
				return _authenticationUserName;
			}
			// Stores the name and pushes it to every path under every key, so all paths present
			// the same user name.
			set
			{
				_authenticationUserName = value;
				lock (_activeDevices)
				{
					foreach (ActiveDeviceList paths in _activeDevices.Values)
					{
						foreach (IActiveDevice path in paths)
						{
							path.AuthenticationUserName = value;
						}
					}
				}
			}
		}
		public string AuthenticationPassword
		{
			get
			{
				return _authenticationPassword;
			}
			// A null or empty value falls back to the ASCII text of a DeviceId. This object uses
			// its own DeviceId, while each path below uses that path's DeviceId; for example,
			// bytes 0x31 0x32 0x33 give "123". If DeviceId is null, the empty or null value is
			// stored as given.
			set
			{
				if (string.IsNullOrEmpty(value) && DeviceId != null)
				{
					_authenticationPassword = Encoding.ASCII.GetString(DeviceId);
				}
				else
				{
					_authenticationPassword = value;
				}
				lock (_activeDevices)
				{
					foreach (ActiveDeviceList paths in _activeDevices.Values)
					{
						foreach (IActiveDevice path in paths)
						{
							// The test reads the incoming value, not the derived one, so each path
							// derives its own fallback from its own DeviceId.
							if (string.IsNullOrEmpty(value) && path.DeviceId != null)
							{
								path.AuthenticationPassword = Encoding.ASCII.GetString(path.DeviceId);
							}
							else
							{
								path.AuthenticationPassword = value;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// False whenever no management path is selected, without asking any path.
		/// </summary>
		public bool IsDeviceReachable
		{
			get
			{
				return _activeManagementDevice != null && _activeManagementDevice.IsDeviceReachable;
			}
		}
		public SytarexDeviceEndianness DeviceEndianness
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.DeviceEndianness;
				}
				return SytarexDeviceEndianness.ENDIAN_UNKNOWN;
			}
		}
		public bool IsRemoteDevice
		{
			get
			{
				return _activeManagementDevice != null && _activeManagementDevice.IsRemoteDevice;
			}
		}
		public RemoteDeviceDetails RemoteDetails
		{
			get
			{
				if (_activeManagementDevice != null)
				{
					return _activeManagementDevice.RemoteDetails;
				}
				return null;
			}
		}
		/// <summary>
		/// Returns a new dictionary with new lists, built under the lock. Adding or removing
		/// entries in the result leaves this device untouched, but the IActiveDevice objects inside
		/// are the same live instances.
		/// </summary>
		public Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList> ActiveDevices
		{
			get
			{
				Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList> snapshot = new Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList>();
				lock (_activeDevices)
				{
					foreach (KeyValuePair<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList> entry in _activeDevices)
					{
						snapshot.Add(entry.Key, new SytarexOnlineDevice.ActiveDeviceList(entry.Value));
					}
				}
				return snapshot;
			}
		}
		public string CustomInterfaceDllName
		{
			get;
			private set;
		}
		/// <summary>
		/// Starts as a BaseManagementInterface(null) placeholder and is replaced only by
		/// UpdateActiveInterfaces. The other three roles follow the same pattern.
		/// </summary>
		public BaseManagementInterface ManagementInterface
		{
			get;
			private set;
		}
		public BaseDataInterface DataInterface
		{
			get;
			private set;
		}
		public BaseConfigurationInterface ConfigurationInterface
		{
			get;
			private set;
		}
		public BaseFirmwareInterface FirmwareInterface
		{
			get;
			private set;
		}
		/// <summary>
		/// A candidate interface is considered for a role only if its bit is set in that role's
		/// supported set.
		/// </summary>
		public CommunicationInterfaces SupportedManagementInterfaces
		{
			get;
			private set;
		}
		public CommunicationInterfaces SupportedDataInterfaces
		{
			get;
			private set;
		}
		public CommunicationInterfaces SupportedConfigurationInterfaces
		{
			get;
			private set;
		}
		public CommunicationInterfaces SupportedFirmwareInterfaces
		{
			get;
			private set;
		}
		/// <summary>
		/// OR-ed with an incoming device's connected flags in AddActiveDevice, and a bit is cleared
		/// in RemoveActiveDevice when a key's last path goes. IsOnline is derived from it.
		/// </summary>
		public CommunicationInterfaces ConnectedCommunicationInterfaces
		{
			get;
			private set;
		}
		public CommunicationInterfaces ActiveManagementInterface
		{
			get;
			private set;
		}
		public CommunicationInterfaces ActiveDataInterface
		{
			get;
			private set;
		}
		public CommunicationInterfaces ActiveConfigurationInterface
		{
			get;
			private set;
		}
		public CommunicationInterfaces ActiveFirmwareInterface
		{
			get;
			private set;
		}
		/// <summary>
		/// Order in which UpdateActiveInterfaces tries candidates for each role. These lists are
		/// publicly replaceable; NONE is appended if missing so every walk ends on a fallback.
		/// </summary>
		public List<CommunicationInterfaces> ManagementInterfacePriority
		{
			get;
			set;
		}
		public List<CommunicationInterfaces> DataInterfacePriority
		{
			get;
			set;
		}
		public List<CommunicationInterfaces> ConfigurationInterfacePriority
		{
			get;
			set;
		}
		public List<CommunicationInterfaces> FirmwareInterfacePriority
		{
			get;
			set;
		}
		public bool IsOnline
		{
			get
			{
				return this.ConnectedCommunicationInterfaces != CommunicationInterfaces.NONE;
			}
		}
		/// <summary>
		/// Every constructor sets this to false; nothing else in this class changes it.
		/// </summary>
		public bool ResetIssued
		{
			get;
			set;
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler PriorityChanged;
		public event SytarexOnlineDevice.ActiveDeviceEventHandler ActiveDeviceAdded;
		public event SytarexOnlineDevice.ActiveDeviceEventHandler ActiveDeviceRemoved;
		public event EventHandler ActiveInterfacesUpdated;
		/// <summary>
		/// The public overloads all funnel into the eight-argument constructor below, filling in
		/// PRODUCT_ID_ANY and null for the DLL name or credentials they omit.
		/// </summary>
		public SytarexOnlineDevice(CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces) : this(PRODUCT_ID_ANY, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, null)
		{
		}
		public SytarexOnlineDevice(CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces, string authenticationUserName, string authenticationPassword) : this(PRODUCT_ID_ANY, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, null, authenticationUserName, authenticationPassword)
		{
		}
		public SytarexOnlineDevice(CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces, string customInterfaceDllName) : this(PRODUCT_ID_ANY, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, customInterfaceDllName)
		{
		}
		public SytarexOnlineDevice(CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces, string customInterfaceDllName, string authenticationUserName, string authenticationPassword) : this(PRODUCT_ID_ANY, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, customInterfaceDllName, authenticationUserName, authenticationPassword)
		{
		}
		public SytarexOnlineDevice(uint productId, CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces) : this(productId, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, null)
		{
		}
		public SytarexOnlineDevice(uint productId, CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces, string authenticationUserName, string authenticationPassword) : this(productId, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, null, authenticationUserName, authenticationPassword)
		{
		}
		public SytarexOnlineDevice(uint productId, CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces, string customInterfaceDllName) : this(productId, supportedManagementInterfaces, supportedDataInterfaces, supportedConfigurationInterfaces, supportedFirmwareInterfaces, customInterfaceDllName, null, null)
		{
		}
		/// <summary>
		/// Builds an offline device with no paths and placeholder interface objects. No reselection
		/// runs here, because nothing is connected yet.
		/// </summary>
		public SytarexOnlineDevice(uint productId, CommunicationInterfaces supportedManagementInterfaces, CommunicationInterfaces supportedDataInterfaces, CommunicationInterfaces supportedConfigurationInterfaces, CommunicationInterfaces supportedFirmwareInterfaces, string customInterfaceDllName, string authenticationUserName, string authenticationPassword)
		{
			// Any CUSTOM bit in any of the four supported sets requires a DLL name. The check runs
			// before any field is set, so a failing call leaves no half-built object.
			if (string.IsNullOrEmpty(customInterfaceDllName) && ((supportedManagementInterfaces & CommunicationInterfaces.CUSTOM) != 0 || (supportedDataInterfaces & CommunicationInterfaces.CUSTOM) != 0 || (supportedConfigurationInterfaces & CommunicationInterfaces.CUSTOM) != 0 || (supportedFirmwareInterfaces & CommunicationInterfaces.CUSTOM) != 0))
			{
				throw new ArgumentException("A Custom Interface DLL must be provided if the device supports a custom interface");
			}
			this._activeDevices = new Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList>();
			this._activeManagementDevice = null;
			this._deviceBusyLock = new object();
			this._authenticationUserName = authenticationUserName;
			this._authenticationPassword = authenticationPassword;
			this.ManagementInterface = new BaseManagementInterface(null);
			this.DataInterface = new BaseDataInterface(null);
			this.ConfigurationInterface = new BaseConfigurationInterface(null);
			this.FirmwareInterface = new BaseFirmwareInterface(null);
			this.ProductId = productId;
			this.DeviceId = null;
			this.CompatibleId = 0u;
			this.SerialNumber = null;
			this.HardwareId = null;
			this.CustomInterfaceDllName = customInterfaceDllName;
			this.SupportedManagementInterfaces = supportedManagementInterfaces;
			this.SupportedDataInterfaces = supportedDataInterfaces;
			this.SupportedConfigurationInterfaces = supportedConfigurationInterfaces;
			this.SupportedFirmwareInterfaces = supportedFirmwareInterfaces;
			this.ConnectedCommunicationInterfaces = CommunicationInterfaces.NONE;
			this.ActiveManagementInterface = CommunicationInterfaces.NONE;
			this.ActiveDataInterface = CommunicationInterfaces.NONE;
			this.ActiveConfigurationInterface = CommunicationInterfaces.NONE;
			this.ActiveFirmwareInterface = CommunicationInterfaces.NONE;
			this.ManagementInterfacePriority = new List<CommunicationInterfaces>();
			this.DataInterfacePriority = new List<CommunicationInterfaces>();
			this.ConfigurationInterfacePriority = new List<CommunicationInterfaces>();
			this.FirmwareInterfacePriority = new List<CommunicationInterfaces>();
			this.ResetIssued = false;
			// Default preference per role: CUSTOM first, then the vendor USB path, with NONE last
			// as the fallback. Each role gets its own order, and only some roles list FTP, mass
			// storage, DFU or XTPRO.
			this.ManagementInterfacePriority.Add(CommunicationInterfaces.CUSTOM);
			this.ManagementInterfacePriority.Add(CommunicationInterfaces.SYTAREX_USB);
			this.ManagementInterfacePriority.Add(CommunicationInterfaces.ATMEL_DFU);
			this.ManagementInterfacePriority.Add(CommunicationInterfaces.IDP);
			this.ManagementInterfacePriority.Add(CommunicationInterfaces.NONE);
			this.DataInterfacePriority.Add(CommunicationInterfaces.CUSTOM);
			this.DataInterfacePriority.Add(CommunicationInterfaces.SYTAREX_USB);
			this.DataInterfacePriority.Add(CommunicationInterfaces.IDP);
			this.DataInterfacePriority.Add(CommunicationInterfaces.XTPRO);
			this.DataInterfacePriority.Add(CommunicationInterfaces.NONE);
			this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.CUSTOM);
			this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.SYTAREX_USB);
			this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.USB_MASS_STORAGE);
			this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.IDP);
			this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.FTP);
			this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.NONE);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.CUSTOM);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.SYTAREX_USB);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.USB_MASS_STORAGE);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.ATMEL_DFU);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.IDP);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.FTP);
			this.FirmwareInterfacePriority.Add(CommunicationInterfaces.NONE);
		}
		/// <summary>
		/// Wraps a single discovered path. Only the given interface is supported, and the other
		/// three roles get NONE, so they stay on their placeholders. Passing CUSTOM without a DLL
		/// name makes the chained constructor throw.
		/// </summary>
		internal SytarexOnlineDevice(IActiveDevice device, CommunicationInterfaces activeManagementInterfaces, string customInterfaceDllName = null) : this(device.ProductId, activeManagementInterfaces, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, CommunicationInterfaces.NONE, customInterfaceDllName)
		{
			// Replaces the empty dictionary from the chained constructor. The collection
			// initializer calls ActiveDeviceList.Add, so the path is inserted through the sorting
			// Add.
			this._activeDevices = new Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList>();
			this._activeDevices.Add(activeManagementInterfaces, new SytarexOnlineDevice.ActiveDeviceList(device.PriorityComparer)
			{
				device
			});
			// Subscribes so the path's property and priority changes reach this object.
			// RemoveActiveDevice detaches these handlers later.
			device.PropertyChanged += new PropertyChangedEventHandler(this.HandleActiveDevicePropertyChanged);
			device.PriorityChanged += new EventHandler(this.HandleActiveDevicePriorityChanged);
			this._activeManagementDevice = device;
			this._deviceBusyLock = new object();
			this._authenticationUserName = device.AuthenticationUserName;
			this._authenticationPassword = device.AuthenticationPassword;
			this.ProductId = device.ProductId;
			this.DeviceId = device.DeviceId;
			this.CompatibleId = device.CompatibleId;
			this.SerialNumber = device.SerialNumber;
			this.HardwareId = device.HardwareId;
			// Connected flags come from the connection interface that discovery maps the
			// management interface to.
			this.ConnectedCommunicationInterfaces = SytarexDeviceDiscovery.GetConnectionInterface(activeManagementInterfaces);
			this.ResetIssued = false;
			// Selects interface objects around the single path and sets _activeManagementDevice
			// again from the dictionary.
			this.UpdateActiveInterfaces(false, SytarexOnlineDevice.DeviceInterfaceTypes.ALL_INTERFACES);
		}
		/// <summary>
		/// Copy that shares path objects and interface objects with the source. Both instances
		/// subscribe to the same path events, so both react to changes. Only the byte arrays and
		/// priority lists are duplicated, and no reselection runs, so the active choices mirror the
		/// source.
		/// </summary>
		public SytarexOnlineDevice(SytarexOnlineDevice device)
		{
			this._activeDevices = new Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList>();
			// Locks the source dictionary so its lists cannot change while they are being copied.
			lock (device._activeDevices)
			{
				foreach (CommunicationInterfaces ifc in device._activeDevices.Keys)
				{
					this._activeDevices.Add(ifc, new SytarexOnlineDevice.ActiveDeviceList(device._activeDevices[ifc].PriorityComparer));
					foreach (IActiveDevice path in device._activeDevices[ifc])
					{
						// Goes through the sorting Add once per path. The result equals the source
						// order only up to ties in the comparer.
						this._activeDevices[ifc].Add(path);
						path.PropertyChanged += new PropertyChangedEventHandler(this.HandleActiveDevicePropertyChanged);
						path.PriorityChanged += new EventHandler(this.HandleActiveDevicePriorityChanged);
					}
				}
			}
			this._activeManagementDevice = device._activeManagementDevice;
			this._deviceBusyLock = new object();
			this._authenticationUserName = device.AuthenticationUserName;
			this._authenticationPassword = device.AuthenticationPassword;
			this.ManagementInterface = device.ManagementInterface;
			this.DataInterface = device.DataInterface;
			this.ConfigurationInterface = device.ConfigurationInterface;
			this.FirmwareInterface = device.FirmwareInterface;
			this.ProductId = device.ProductId;
			this.CompatibleId = device.CompatibleId;
			// Byte arrays are cloned so that a later change to one instance's identity bytes does
			// not show through in the other.
			if (device.DeviceId != null)
			{
				this.DeviceId = new byte[device.DeviceId.Length];
				Array.Copy(device.DeviceId, this.DeviceId, this.DeviceId.Length);
			}
			else
			{
				this.DeviceId = null;
			}
			if (device.SerialNumber != null)
			{
				this.SerialNumber = new byte[device.SerialNumber.Length];
				Array.Copy(device.SerialNumber, this.SerialNumber, this.SerialNumber.Length);
			}
			else
			{
				this.SerialNumber = null;
			}
			if (device.HardwareId != null)
			{
				this.HardwareId = new byte[device.HardwareId.Length];
				Array.Copy(device.HardwareId, this.HardwareId, this.HardwareId.Length);
			}
			else
			{
				this.HardwareId = null;
			}
			this.CustomInterfaceDllName = device.CustomInterfaceDllName;
			this.SupportedManagementInterfaces = device.SupportedManagementInterfaces;
			this.SupportedDataInterfaces = device.SupportedDataInterfaces;
			this.SupportedConfigurationInterfaces = device.SupportedConfigurationInterfaces;
			this.SupportedFirmwareInterfaces = device.SupportedFirmwareInterfaces;
			this.ConnectedCommunicationInterfaces = device.ConnectedCommunicationInterfaces;
			this.ActiveManagementInterface = device.ActiveManagementInterface;
			this.ActiveDataInterface = device.ActiveDataInterface;
			this.ActiveConfigurationInterface = device.ActiveConfigurationInterface;
			this.ActiveFirmwareInterface = device.ActiveFirmwareInterface;
			this.ManagementInterfacePriority = new List<CommunicationInterfaces>(device.ManagementInterfacePriority);
			this.DataInterfacePriority = new List<CommunicationInterfaces>(device.DataInterfacePriority);
			this.ConfigurationInterfacePriority = new List<CommunicationInterfaces>(device.ConfigurationInterfacePriority);
			this.FirmwareInterfacePriority = new List<CommunicationInterfaces>(device.FirmwareInterfacePriority);
			this.ResetIssued = false;
		}
		/// <summary>
		/// Merge constructor. Paths, interface objects, identity and connection state come from
		/// activeDevice; credentials, DLL name, supported sets and priority lists come from
		/// discoverableDevice. The selection is then recomputed under those settings.
		/// </summary>
		internal SytarexOnlineDevice(SytarexOnlineDevice discoverableDevice, SytarexOnlineDevice activeDevice)
		{
			this._activeDevices = new Dictionary<CommunicationInterfaces, SytarexOnlineDevice.ActiveDeviceList>();
			lock (activeDevice._activeDevices)
			{
				foreach (CommunicationInterfaces ifc in activeDevice._activeDevices.Keys)
				{
					this._activeDevices.Add(ifc, new SytarexOnlineDevice.ActiveDeviceList(activeDevice._activeDevices[ifc].PriorityComparer));
					foreach (IActiveDevice path in activeDevice._activeDevices[ifc])
					{
						this._activeDevices[ifc].Add(path);
						path.PropertyChanged += new PropertyChangedEventHandler(this.HandleActiveDevicePropertyChanged);
						path.PriorityChanged += new EventHandler(this.HandleActiveDevicePriorityChanged);
					}
				}
			}
			this._activeManagementDevice = activeDevice._activeManagementDevice;
			this._deviceBusyLock = new object();
			this.ManagementInterface = activeDevice.ManagementInterface;
			this.DataInterface = activeDevice.DataInterface;
			this.ConfigurationInterface = activeDevice.ConfigurationInterface;
			this.FirmwareInterface = activeDevice.FirmwareInterface;
			this.ProductId = activeDevice.ProductId;
			this.DeviceId = activeDevice.DeviceId;
			this.CompatibleId = activeDevice.CompatibleId;
			this.SerialNumber = activeDevice.SerialNumber;
			this.HardwareId = activeDevice.HardwareId;
			this.AuthenticationUserName = discoverableDevice.AuthenticationUserName;
			this.AuthenticationPassword = discoverableDevice.AuthenticationPassword;
			this.CustomInterfaceDllName = discoverableDevice.CustomInterfaceDllName;
			this.SupportedManagementInterfaces = discoverableDevice.SupportedManagementInterfaces;
			this.SupportedDataInterfaces = discoverableDevice.SupportedDataInterfaces;
			this.SupportedConfigurationInterfaces = discoverableDevice.SupportedConfigurationInterfaces;
			this.SupportedFirmwareInterfaces = discoverableDevice.SupportedFirmwareInterfaces;
			this.ConnectedCommunicationInterfaces = activeDevice.ConnectedCommunicationInterfaces;
			this.ActiveManagementInterface = activeDevice.ActiveManagementInterface;
			this.ActiveDataInterface = activeDevice.ActiveDataInterface;
			this.ActiveConfigurationInterface = activeDevice.ActiveConfigurationInterface;
			this.ActiveFirmwareInterface = activeDevice.ActiveFirmwareInterface;
			this.ManagementInterfacePriority = new List<CommunicationInterfaces>(discoverableDevice.ManagementInterfacePriority);
			this.DataInterfacePriority = new List<CommunicationInterfaces>(discoverableDevice.DataInterfacePriority);
			this.ConfigurationInterfacePriority = new List<CommunicationInterfaces>(discoverableDevice.ConfigurationInterfacePriority);
			this.FirmwareInterfacePriority = new List<CommunicationInterfaces>(discoverableDevice.FirmwareInterfacePriority);
			this.ResetIssued = false;
			// The supported sets and priorities may differ from activeDevice's, so the copied
			// active choices are re-evaluated here.
			this.UpdateActiveInterfaces(false, SytarexOnlineDevice.DeviceInterfaceTypes.ALL_INTERFACES);
		}
		/// <summary>
		/// Names both ids, but returns only protocol2's name when protocol2 is a combined id of 50
		/// or more. For example, 1 and 2 give "Modbus - BACnet"; 9 and 54 give "DMX-512 - M-Bus"
		/// with protocol1 ignored; 1 and 99 give "Unknown" alone, because 99 is at least 50.
		/// </summary>
		public static string GetMSFirmwareProtocolString(byte protocol1, byte protocol2)
		{
			string protocol1Name = SytarexOnlineDevice.GetMSFirmwareProtocolName((SytarexOnlineDevice.MSFirmwareIds)protocol1);
			string protocol2Name = SytarexOnlineDevice.GetMSFirmwareProtocolName((SytarexOnlineDevice.MSFirmwareIds)protocol2);
			if (protocol2 >= (byte)SytarexOnlineDevice.MSFirmwareIds.MODBUS_BACNET_FIRMWARE)
			{
				return protocol2Name;
			}
			return string.Format("{0} - {1}", protocol1Name, protocol2Name);
		}
		/// <summary>
		/// Both GS_FIRMWARE and GS_OTHER_FIRMWARE read "Generic Serial". Any byte not listed, such
		/// as 0, 13 or 22, falls to "Unknown". The cast from a byte never fails, so the default
		/// branch is the only guard.
		/// </summary>
		public static string GetMSFirmwareProtocolName(SytarexOnlineDevice.MSFirmwareIds firmware)
		{
			switch (firmware)
			{
			case SytarexOnlineDevice.MSFirmwareIds.MODBUS_FIRMWARE:
				return "Modbus";
			case SytarexOnlineDevice.MSFirmwareIds.BACNET_FIRMWARE:
				return "BACnet";
			case SytarexOnlineDevice.MSFirmwareIds.METASYS_FIRMWARE:
				return "Metasys";
			case SytarexOnlineDevice.MSFirmwareIds.TOSHIBA_FIRMWARE:
				return "Toshiba";
			case SytarexOnlineDevice.MSFirmwareIds.SULLAIR_FIRMWARE:
				return "Sullair";
			case SytarexOnlineDevice.MSFirmwareIds.CHILLGARD_FIRMWARE:
				return "Chillgard";
			case SytarexOnlineDevice.MSFirmwareIds.FLN_FIRMWARE:
				return "FLN";
			case SytarexOnlineDevice.MSFirmwareIds.BASYS_FIRMWARE:
				return "Basys";
			case SytarexOnlineDevice.MSFirmwareIds.DMX512_FIRMWARE:
				return "DMX-512";
			case SytarexOnlineDevice.MSFirmwareIds.MBUS_FIRMWARE:
				return "M-Bus";
			case SytarexOnlineDevice.MSFirmwareIds.AIN_FIRMWARE:
				return "AIN";
			case SytarexOnlineDevice.MSFirmwareIds.PDNP_FIRMWARE:
				return "PDNP";
			case SytarexOnlineDevice.MSFirmwareIds.GS_FIRMWARE:
				return "Generic Serial";
			case SytarexOnlineDevice.MSFirmwareIds.PROFIBUS_FIRMWARE:
				return "PROFIBUS";
			case SytarexOnlineDevice.MSFirmwareIds.DEVICENET_FIRMWARE:
				return "DeviceNet";
			case SytarexOnlineDevice.MSFirmwareIds.ETHERCAT_FIRMWARE:
				return "EtherCAT";
			case SytarexOnlineDevice.MSFirmwareIds.ETHERNET_FIRMWARE:
				return "Ethernet";
			case SytarexOnlineDevice.MSFirmwareIds.WIFI_FIRMWARE:
				return "Wireless";
			case SytarexOnlineDevice.MSFirmwareIds.MODBUS_BACNET_FIRMWARE:
				return "Modbus - BACnet";
			case SytarexOnlineDevice.MSFirmwareIds.METASYS_TOSHIBA_FIRMWARE:
				return "Metasys - Toshiba";
			case SytarexOnlineDevice.MSFirmwareIds.SULLAIR_CHILLGARD_FIRMWARE:
				return "Sullair - Chillgard";
			case SytarexOnlineDevice.MSFirmwareIds.FLN_BASYS_FIRMWARE:
				return "FLN - Basys";
			case SytarexOnlineDevice.MSFirmwareIds.DMX512_MBUS_FIRMWARE:
				return "DMX-512 - M-Bus";
			case SytarexOnlineDevice.MSFirmwareIds.AIN_PDNP_FIRMWARE:
				return "AIN - PDNP";
			case SytarexOnlineDevice.MSFirmwareIds.GS_OTHER_FIRMWARE:
				return "Generic Serial";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Minor is zero-padded to three digits: 2 and 5 give "V2.005".
		/// </summary>
		public static string GetFirmwareRevisionString(byte majorRev, byte minorRev)
		{
			return string.Format("V{0}.{1:D3}", majorRev, minorRev);
		}
		/// <summary>
		/// No padding: 2 and 5 give "2.5".
		/// </summary>
		public static string GetDottedFirmwareRevisionString(byte majorRev, byte minorRev)
		{
			return string.Format("{0}.{1}", majorRev, minorRev);
		}
		/// <summary>
		/// Minor is written unpadded, directly followed by a two-digit build: 1, 2, 3 give
		/// "V1.203", but 1, 12, 3 give "V1.1203".
		/// </summary>
		public static string GetFirmwareRevisionString(byte majorRev, byte minorRev, byte buildRev)
		{
			return string.Format("V{0}.{1}{2:D2}", majorRev, minorRev, buildRev);
		}
		public static string GetDottedFirmwareRevisionString(byte majorRev, byte minorRev, byte buildRev)
		{
			return string.Format("{0}.{1}.{2}", majorRev, minorRev, buildRev);
		}
		/// <summary>
		/// A zero custom revision drops the fourth part: 1, 2, 3, 0 give "V1.203"; 1, 2, 3, 4 give
		/// "V1.203.4".
		/// </summary>
		public static string GetFirmwareRevisionString(byte majorRev, byte minorRev, byte buildRev, byte customRev)
		{
			if (customRev == 0)
			{
				return GetFirmwareRevisionString(majorRev, minorRev, buildRev);
			}
			return string.Format("V{0}.{1}{2:D2}.{3}", majorRev, minorRev, buildRev, customRev);
		}
		public static string GetDottedFirmwareRevisionString(byte majorRev, byte minorRev, byte buildRev, byte customRev)
		{
			if (customRev == 0)
			{
				return GetDottedFirmwareRevisionString(majorRev, minorRev, buildRev);
			}
			return string.Format("{0}.{1}.{2}.{3}", majorRev, minorRev, buildRev, customRev);
		}
		/// <summary>
		/// Treats this instance as a filter. A null device never matches, and PRODUCT_ID_ANY
		/// matches any non-null device.
		/// </summary>
		public bool IsMatchingDevice(SytarexOnlineDevice device)
		{
			return device != null && (this.ProductId == PRODUCT_ID_ANY || this.ProductId == device.ProductId);
		}
		/// <summary>
		/// Only another SytarexOnlineDevice can match. ProductId must be equal and DeviceId equal
		/// byte for byte. Two null DeviceIds count as the same; one null does not.
		/// </summary>
		public bool IsSameDevice(IActiveDevice activeDevice)
		{
			SytarexOnlineDevice sytarexOnlineDevice = activeDevice as SytarexOnlineDevice;
			return sytarexOnlineDevice != null && this.ProductId == sytarexOnlineDevice.ProductId && ((this.DeviceId == null && sytarexOnlineDevice.DeviceId == null) || (this.DeviceId != null && sytarexOnlineDevice.DeviceId != null && this.DeviceId.SequenceEqual(sytarexOnlineDevice.DeviceId)));
		}
		/// <summary>
		/// Product ids match directly or through either side's CompatibleId. The test reads the
		/// same in both directions, but two devices sharing only a CompatibleId do not match.
		/// HardwareId is compared byte for byte, with two nulls counting as equal.
		/// </summary>
		public bool IsSameHardware(IActiveDevice activeDevice)
		{
			SytarexOnlineDevice sytarexOnlineDevice = activeDevice as SytarexOnlineDevice;
			return sytarexOnlineDevice != null && (this.ProductId == sytarexOnlineDevice.ProductId || this.ProductId == sytarexOnlineDevice.CompatibleId || this.CompatibleId == sytarexOnlineDevice.ProductId) && ((this.HardwareId == null && sytarexOnlineDevice.HardwareId == null) || (this.HardwareId != null && sytarexOnlineDevice.HardwareId != null && this.HardwareId.SequenceEqual(sytarexOnlineDevice.HardwareId)));
		}
		/// <summary>
		/// Compares the front paths by reference. If neither device has a path under ifc, both
		/// sides are null and the result is true, as long as device is not null.
		/// </summary>
		public bool UsesSameActiveDevice(SytarexOnlineDevice device, CommunicationInterfaces ifc)
		{
			return device != null && device.GetActiveDevice(ifc) == this.GetActiveDevice(ifc);
		}
		/// <summary>
		/// Index 0 is the highest-priority path because the list stays sorted. The result is null
		/// when the key is absent or its list is empty.
		/// </summary>
		public IActiveDevice GetActiveDevice(CommunicationInterfaces ifc)
		{
			IActiveDevice result = null;
			lock (this._activeDevices)
			{
				if (this._activeDevices.ContainsKey(ifc) && this._activeDevices[ifc].Count > 0)
				{
					result = this._activeDevices[ifc][0];
				}
			}
			return result;
		}
		/// <summary>
		/// Merges the paths that onlineDevice holds under its own ActiveManagementInterface.
		/// Nothing happens if onlineDevice is null or holds no such key. The reselection runs after
		/// the lock is released, using value as the flag.
		/// </summary>
		internal void AddActiveDevice(SytarexOnlineDevice onlineDevice)
		{
			bool value = false;
			lock (this._activeDevices)
			{
				if (onlineDevice != null && onlineDevice._activeDevices.ContainsKey(onlineDevice.ActiveManagementInterface))
				{
					// This device's credentials are pushed onto the incoming device first, which
					// passes them to its paths before they are adopted here.
					onlineDevice.AuthenticationUserName = this.AuthenticationUserName;
					onlineDevice.AuthenticationPassword = this.AuthenticationPassword;
					if (!this._activeDevices.ContainsKey(onlineDevice.ActiveManagementInterface))
					{
						// The online state is captured before the flags are OR-ed in, so IsOnline
						// is raised only on an offline-to-online transition.
						value = this.IsOnline;
						this.ConnectedCommunicationInterfaces |= onlineDevice.ConnectedCommunicationInterfaces;
						this._activeDevices.Add(onlineDevice.ActiveManagementInterface, new SytarexOnlineDevice.ActiveDeviceList(onlineDevice._activeDevices[onlineDevice.ActiveManagementInterface].PriorityComparer));
						if (!value && this.IsOnline && this.PropertyChanged != null)
						{
							this.PropertyChanged(this, new PropertyChangedEventArgs("IsOnline"));
						}
					}
					// Paths are appended without checking whether an equal one is already stored.
					// Each append re-sorts, and ActiveDeviceAdded handlers run while the
					// dictionary lock is held.
					foreach (IActiveDevice path in onlineDevice._activeDevices[onlineDevice.ActiveManagementInterface])
					{
						this._activeDevices[onlineDevice.ActiveManagementInterface].Add(path);
						path.PropertyChanged += new PropertyChangedEventHandler(this.HandleActiveDevicePropertyChanged);
						path.PriorityChanged += new EventHandler(this.HandleActiveDevicePriorityChanged);
						if (this.ActiveDeviceAdded != null)
						{
							this.ActiveDeviceAdded(this, new SytarexOnlineDevice.ActiveDeviceEventArgs(onlineDevice.ActiveManagementInterface, path));
						}
					}
					// The same variable now signals that a merge happened, so the reselection
					// below runs whether or not the key was new.
					value = true;
				}
			}
			if (value)
			{
				this.UpdateActiveInterfaces(false, SytarexOnlineDevice.DeviceInterfaceTypes.ALL_INTERFACES);
			}
		}
		/// <summary>
		/// Drops the paths onlineDevice holds under its ActiveManagementInterface. Paths are
		/// matched with IsSameDevice rather than by reference, so a freshly discovered object for
		/// the same device removes the stored one.
		/// </summary>
		internal void RemoveActiveDevice(SytarexOnlineDevice onlineDevice)
		{
			bool removed = false;
			lock (this._activeDevices)
			{
				if (onlineDevice != null && onlineDevice._activeDevices.ContainsKey(onlineDevice.ActiveManagementInterface) && this._activeDevices.ContainsKey(onlineDevice.ActiveManagementInterface))
				{
					foreach (IActiveDevice path in onlineDevice._activeDevices[onlineDevice.ActiveManagementInterface])
					{
						// Find returns only the first match, so each incoming path removes at most
						// one stored path.
						IActiveDevice storedPath = this._activeDevices[onlineDevice.ActiveManagementInterface].Find((IActiveDevice match) => match.IsSameDevice(path));
						if (storedPath != null)
						{
							// Unsubscribing with a new delegate instance works because delegates
							// compare equal on target and method.
							storedPath.PropertyChanged -= new PropertyChangedEventHandler(this.HandleActiveDevicePropertyChanged);
							storedPath.PriorityChanged -= new EventHandler(this.HandleActiveDevicePriorityChanged);
							this._activeDevices[onlineDevice.ActiveManagementInterface].Remove(storedPath);
							if (this.ActiveDeviceRemoved != null)
							{
								this.ActiveDeviceRemoved(this, new SytarexOnlineDevice.ActiveDeviceEventArgs(onlineDevice.ActiveManagementInterface, storedPath));
							}
						}
					}
					// An emptied list is removed entirely, so ContainsKey elsewhere implies the
					// key once had a path. The key's bit is then cleared from the connected flags.
					if (this._activeDevices[onlineDevice.ActiveManagementInterface].Count == 0)
					{
						this._activeDevices.Remove(onlineDevice.ActiveManagementInterface);
						this.ConnectedCommunicationInterfaces &= ~onlineDevice.ActiveManagementInterface;
						if (!this.IsOnline && this.PropertyChanged != null)
						{
							this.PropertyChanged(this, new PropertyChangedEventArgs("IsOnline"));
						}
					}
					removed = true;
				}
			}
			if (removed)
			{
				this.UpdateActiveInterfaces(false, SytarexOnlineDevice.DeviceInterfaceTypes.ALL_INTERFACES);
			}
		}
		/// <summary>
		/// Recomputes the interface object for each role selected by the flags. Each role block
		/// follows the same pattern. The walk stops at the first installed object that reports
		/// ONLINE. The first qualifying candidate is installed even when offline. A later candidate
		/// replaces it only if that later one reports ONLINE. Runs under the dictionary lock; the
		/// ActiveInterfacesUpdated event is raised after the lock is released.
		/// </summary>
		private void UpdateActiveInterfaces(bool activeInterfaceChanged = false, SytarexOnlineDevice.DeviceInterfaceTypes interfacesToUpdate = SytarexOnlineDevice.DeviceInterfaceTypes.ALL_INTERFACES)
		{
			lock (this._activeDevices)
			{
				if ((interfacesToUpdate & SytarexOnlineDevice.DeviceInterfaceTypes.MANAGEMENT_INTERFACE) != SytarexOnlineDevice.DeviceInterfaceTypes.NO_INTERFACE)
				{
					// Guarantees a final fallback candidate even if a caller replaced the priority
					// list without NONE.
					if (!this.ManagementInterfacePriority.Contains(CommunicationInterfaces.NONE))
					{
						this.ManagementInterfacePriority.Add(CommunicationInterfaces.NONE);
					}
					bool laterCandidate = false;
					this.ManagementInterface.InterfaceUpdated -= new EventHandler(this.HandleInterfaceUpdated);
					foreach (CommunicationInterfaces candidate in this.ManagementInterfacePriority)
					{
						CommunicationInterfaces connectionInterface = SytarexDeviceDiscovery.GetConnectionInterface(candidate);
						// The candidate's own bit is tested against the supported set. The
						// connected-bit test and the path lookup use its connection interface
						// from SytarexDeviceDiscovery.GetConnectionInterface.
						if (candidate == CommunicationInterfaces.NONE || ((this.SupportedManagementInterfaces & candidate) != 0 && (this.ConnectedCommunicationInterfaces & connectionInterface) != 0 && this._activeDevices.ContainsKey(connectionInterface) && this._activeDevices[connectionInterface].Count > 0))
						{
							// An object is rebuilt when the candidate differs from the active one,
							// or when its front path is no longer the management path. A candidate
							// that is already active on the same path is kept as is. NONE never
							// triggers a rebuild once active.
							if (this.ActiveManagementInterface != candidate || (candidate != CommunicationInterfaces.NONE && this._activeManagementDevice != this._activeDevices[connectionInterface][0]))
							{
								BaseManagementInterface candidateInterface;
								// The default label sits between cases. C# matches by label, so
								// its position has no effect.
								switch (candidate)
								{
								case CommunicationInterfaces.CUSTOM:
									candidateInterface = CustomDeviceInterfaceCreator.CreateManagementInterface(this._activeDevices[connectionInterface][0], this.CustomInterfaceDllName);
									break;
								default:
									candidateInterface = new BaseManagementInterface(null);
									break;
								case CommunicationInterfaces.IDP:
									candidateInterface = new IdpManagementInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									break;
								case CommunicationInterfaces.SYTAREX_USB:
									candidateInterface = new SytarexUsbManagementInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								case CommunicationInterfaces.ATMEL_DFU:
									candidateInterface = new AtmelDfuManagementInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								}
								// laterCandidate is false only for the first qualifying candidate, so
								// that one is installed unconditionally. Later candidates must
								// report ONLINE to take over.
								if (!laterCandidate || candidateInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
								{
									this.ManagementInterface = candidateInterface;
									this.ActiveManagementInterface = candidate;
									activeInterfaceChanged = true;
								}
							}
							// With priorities CUSTOM, SYTAREX_USB, ATMEL_DFU, IDP, NONE and
							// support for SYTAREX_USB and IDP: CUSTOM is skipped and SYTAREX_USB
							// is installed. If it is ONLINE the walk stops; otherwise IDP replaces
							// it only if IDP reports ONLINE.
							if (this.ManagementInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
							{
								break;
							}
							// Set only after a qualifying candidate, so unsupported or unconnected
							// entries never count as the first one.
							laterCandidate = true;
						}
					}
					this.ManagementInterface.InterfaceUpdated += new EventHandler(this.HandleInterfaceUpdated);
				}
				if ((interfacesToUpdate & SytarexOnlineDevice.DeviceInterfaceTypes.DATA_INTERFACE) != SytarexOnlineDevice.DeviceInterfaceTypes.NO_INTERFACE)
				{
					if (!this.DataInterfacePriority.Contains(CommunicationInterfaces.NONE))
					{
						this.DataInterfacePriority.Add(CommunicationInterfaces.NONE);
					}
					bool laterCandidate = false;
					this.DataInterface.InterfaceUpdated -= new EventHandler(this.HandleInterfaceUpdated);
					foreach (CommunicationInterfaces candidate in this.DataInterfacePriority)
					{
						CommunicationInterfaces connectionInterface = SytarexDeviceDiscovery.GetConnectionInterface(candidate);
						if (candidate == CommunicationInterfaces.NONE || ((this.SupportedDataInterfaces & candidate) != 0 && (this.ConnectedCommunicationInterfaces & connectionInterface) != 0 && this._activeDevices.ContainsKey(connectionInterface) && this._activeDevices[connectionInterface].Count > 0))
						{
							// Uses the same rebuild test as the management role, comparing the
							// front path with _activeManagementDevice.
							if (this.ActiveDataInterface != candidate || (candidate != CommunicationInterfaces.NONE && this._activeManagementDevice != this._activeDevices[connectionInterface][0]))
							{
								BaseDataInterface candidateInterface;
								switch (candidate)
								{
								case CommunicationInterfaces.IDP:
									candidateInterface = new IdpDataInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									break;
								case CommunicationInterfaces.SYTAREX_USB:
									candidateInterface = new SytarexUsbDataInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								case CommunicationInterfaces.XTPRO:
									candidateInterface = new XTProDataInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									break;
								// CUSTOM is handled inside the default branch; every other
								// unlisted value gets a placeholder with no path.
								default:
									if (candidate == CommunicationInterfaces.CUSTOM)
									{
										candidateInterface = CustomDeviceInterfaceCreator.CreateDataInterface(this._activeDevices[connectionInterface][0], this.CustomInterfaceDllName);
									}
									else
									{
										candidateInterface = new BaseDataInterface(null);
									}
									break;
								}
								// The same first-wins, later-must-be-ONLINE rule as for
								// management.
								if (!laterCandidate || candidateInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
								{
									this.DataInterface = candidateInterface;
									this.ActiveDataInterface = candidate;
									activeInterfaceChanged = true;
								}
							}
							if (this.DataInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
							{
								break;
							}
							laterCandidate = true;
						}
					}
					this.DataInterface.InterfaceUpdated += new EventHandler(this.HandleInterfaceUpdated);
				}
				if ((interfacesToUpdate & SytarexOnlineDevice.DeviceInterfaceTypes.CONFIGURATION_INTERFACE) != SytarexOnlineDevice.DeviceInterfaceTypes.NO_INTERFACE)
				{
					if (!this.ConfigurationInterfacePriority.Contains(CommunicationInterfaces.NONE))
					{
						this.ConfigurationInterfacePriority.Add(CommunicationInterfaces.NONE);
					}
					bool laterCandidate = false;
					this.ConfigurationInterface.InterfaceUpdated -= new EventHandler(this.HandleInterfaceUpdated);
					foreach (CommunicationInterfaces candidate in this.ConfigurationInterfacePriority)
					{
						CommunicationInterfaces connectionInterface = SytarexDeviceDiscovery.GetConnectionInterface(candidate);
						if (candidate == CommunicationInterfaces.NONE || ((this.SupportedConfigurationInterfaces & candidate) != 0 && (this.ConnectedCommunicationInterfaces & connectionInterface) != 0 && this._activeDevices.ContainsKey(connectionInterface) && this._activeDevices[connectionInterface].Count > 0))
						{
							if (this.ActiveConfigurationInterface != candidate || (candidate != CommunicationInterfaces.NONE && this._activeManagementDevice != this._activeDevices[connectionInterface][0]))
							{
								BaseConfigurationInterface candidateInterface;
								switch (candidate)
								{
								case CommunicationInterfaces.SYTAREX_USB:
									candidateInterface = new SytarexUsbConfigurationInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								case CommunicationInterfaces.IDP:
									candidateInterface = new IdpConfigurationInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									break;
								case CommunicationInterfaces.USB_MASS_STORAGE:
									candidateInterface = new UsbMassStorageConfigurationInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								// FTP and CUSTOM are resolved here; anything else, including NONE,
								// becomes a BaseConfigurationInterface(null) placeholder.
								default:
									if (candidate == CommunicationInterfaces.FTP)
									{
										candidateInterface = new FtpConfigurationInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									}
									else if (candidate == CommunicationInterfaces.CUSTOM)
									{
										candidateInterface = CustomDeviceInterfaceCreator.CreateConfigurationInterface(this._activeDevices[connectionInterface][0], this.CustomInterfaceDllName);
									}
									else
									{
										candidateInterface = new BaseConfigurationInterface(null);
									}
									break;
								}
								if (!laterCandidate || candidateInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
								{
									this.ConfigurationInterface = candidateInterface;
									this.ActiveConfigurationInterface = candidate;
									activeInterfaceChanged = true;
								}
							}
							if (this.ConfigurationInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
							{
								break;
							}
							laterCandidate = true;
						}
					}
					this.ConfigurationInterface.InterfaceUpdated += new EventHandler(this.HandleInterfaceUpdated);
				}
				if ((interfacesToUpdate & SytarexOnlineDevice.DeviceInterfaceTypes.FIRMWARE_INTERFACE) != SytarexOnlineDevice.DeviceInterfaceTypes.NO_INTERFACE)
				{
					if (!this.FirmwareInterfacePriority.Contains(CommunicationInterfaces.NONE))
					{
						this.FirmwareInterfacePriority.Add(CommunicationInterfaces.NONE);
					}
					bool laterCandidate = false;
					this.FirmwareInterface.InterfaceUpdated -= new EventHandler(this.HandleInterfaceUpdated);
					foreach (CommunicationInterfaces candidate in this.FirmwareInterfacePriority)
					{
						CommunicationInterfaces connectionInterface = SytarexDeviceDiscovery.GetConnectionInterface(candidate);
						if (candidate == CommunicationInterfaces.NONE || ((this.SupportedFirmwareInterfaces & candidate) != 0 && (this.ConnectedCommunicationInterfaces & connectionInterface) != 0 && this._activeDevices.ContainsKey(connectionInterface) && this._activeDevices[connectionInterface].Count > 0))
						{
							if (this.ActiveFirmwareInterface != candidate || (candidate != CommunicationInterfaces.NONE && this._activeManagementDevice != this._activeDevices[connectionInterface][0]))
							{
								BaseFirmwareInterface candidateInterface;
								switch (candidate)
								{
								case CommunicationInterfaces.IDP:
									candidateInterface = new IdpFirmwareInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									break;
								case CommunicationInterfaces.SYTAREX_USB:
									candidateInterface = new SytarexUsbFirmwareInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								case CommunicationInterfaces.USB_MASS_STORAGE:
									candidateInterface = new UsbMassStorageFirmwareInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								case CommunicationInterfaces.ATMEL_DFU:
									candidateInterface = new AtmelDfuFirmwareInterface(this._activeDevices[connectionInterface][0] as SytarexUsbDevice);
									break;
								// FTP and CUSTOM are resolved here; any other candidate, NONE
								// included, gets a BaseFirmwareInterface(null) placeholder.
								default:
									if (candidate == CommunicationInterfaces.FTP)
									{
										candidateInterface = new FtpFirmwareInterface(this._activeDevices[connectionInterface][0] as IdpDevice);
									}
									else if (candidate == CommunicationInterfaces.CUSTOM)
									{
										candidateInterface = CustomDeviceInterfaceCreator.CreateFirmwareInterface(this._activeDevices[connectionInterface][0], this.CustomInterfaceDllName);
									}
									else
									{
										candidateInterface = new BaseFirmwareInterface(null);
									}
									break;
								}
								if (!laterCandidate || candidateInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
								{
									this.FirmwareInterface = candidateInterface;
									this.ActiveFirmwareInterface = candidate;
									activeInterfaceChanged = true;
								}
							}
							if (this.FirmwareInterface.GetConnectionStatus() == InterfaceConnectionStatus.ONLINE)
							{
								break;
							}
							laterCandidate = true;
						}
					}
					this.FirmwareInterface.InterfaceUpdated += new EventHandler(this.HandleInterfaceUpdated);
				}
				// Runs after all four roles, so identity refreshes only when the management role
				// was part of this update.
				if ((interfacesToUpdate & SytarexOnlineDevice.DeviceInterfaceTypes.MANAGEMENT_INTERFACE) != SytarexOnlineDevice.DeviceInterfaceTypes.NO_INTERFACE)
				{
					// Looks up by ActiveManagementInterface rather than by its connection
					// interface. The chosen path becomes the source for every forwarding property.
					if (this._activeDevices.ContainsKey(this.ActiveManagementInterface))
					{
						this._activeManagementDevice = this._activeDevices[this.ActiveManagementInterface][0];
					}
					else
					{
						this._activeManagementDevice = null;
					}
					// With no management path, the previous DeviceId, SerialNumber and HardwareId
					// values stay in place. ProductId is never refreshed here.
					if (this._activeManagementDevice != null)
					{
						this.DeviceId = this._activeManagementDevice.DeviceId;
						this.CompatibleId = this._activeManagementDevice.CompatibleId;
						this.SerialNumber = this._activeManagementDevice.SerialNumber;
						this.HardwareId = this._activeManagementDevice.HardwareId;
					}
				}
			}
			// HandleInterfaceUpdated passes true, so interface-driven updates always raise this
			// event even when no object was swapped.
			if (activeInterfaceChanged && this.ActiveInterfacesUpdated != null)
			{
				this.ActiveInterfacesUpdated(this, new EventArgs());
			}
		}
		/// <summary>
		/// Forwards only changes from the current management path, reusing the original args so
		/// property names pass through unchanged. Changes from other paths are dropped.
		/// </summary>
		private void HandleActiveDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			IActiveDevice activeDevice = sender as IActiveDevice;
			if (activeDevice != null && e != null && activeDevice == this._activeManagementDevice && this.PropertyChanged != null)
			{
				this.PropertyChanged(this, e);
			}
		}
		/// <summary>
		/// A priority change can reorder a list and so change its front path. The first list with
		/// more than one entry that contains the sender is re-sorted, and all roles are then
		/// reselected.
		/// </summary>
		private void HandleActiveDevicePriorityChanged(object sender, EventArgs e)
		{
			IActiveDevice activeDevice = sender as IActiveDevice;
			bool resorted = false;
			lock (this._activeDevices)
			{
				if (activeDevice != null)
				{
					if (activeDevice == this._activeManagementDevice && this.PriorityChanged != null)
					{
						// Raised while the dictionary lock is held, so PriorityChanged handlers
						// run inside it.
						this.PriorityChanged(this, e);
					}
					if (this._activeDevices != null && this._activeDevices.Count > 0)
					{
						foreach (SytarexOnlineDevice.ActiveDeviceList paths in this._activeDevices.Values)
						{
							if (paths != null && paths.Count > 1 && paths.Contains(activeDevice))
							{
								paths.Sort();
								resorted = true;
								break;
							}
						}
						if (resorted)
						{
							// Called with the lock still held; the nested lock in
							// UpdateActiveInterfaces is re-entered by the same thread, which
							// Monitor allows.
							this.UpdateActiveInterfaces(false, SytarexOnlineDevice.DeviceInterfaceTypes.ALL_INTERFACES);
						}
					}
				}
			}
		}
		/// <summary>
		/// Maps the sender's type to the single role it serves and recomputes only that role. The
		/// checks run in order, so a type deriving from more than one base takes the first match. A
		/// null sender does nothing.
		/// </summary>
		private void HandleInterfaceUpdated(object sender, EventArgs e)
		{
			SytarexOnlineDevice.DeviceInterfaceTypes interfacesToUpdate = SytarexOnlineDevice.DeviceInterfaceTypes.NO_INTERFACE;
			if (sender != null)
			{
				if (typeof(BaseManagementInterface).IsAssignableFrom(sender.GetType()))
				{
					interfacesToUpdate = SytarexOnlineDevice.DeviceInterfaceTypes.MANAGEMENT_INTERFACE;
				}
				else if (typeof(BaseDataInterface).IsAssignableFrom(sender.GetType()))
				{
					interfacesToUpdate = SytarexOnlineDevice.DeviceInterfaceTypes.DATA_INTERFACE;
				}
				else if (typeof(BaseConfigurationInterface).IsAssignableFrom(sender.GetType()))
				{
					interfacesToUpdate = SytarexOnlineDevice.DeviceInterfaceTypes.CONFIGURATION_INTERFACE;
				}
				else if (typeof(BaseFirmwareInterface).IsAssignableFrom(sender.GetType()))
				{
					interfacesToUpdate = SytarexOnlineDevice.DeviceInterfaceTypes.FIRMWARE_INTERFACE;
				}
				// An unrecognised sender type leaves NO_INTERFACE, so no role is recomputed.
				// Because true is passed, only the ActiveInterfacesUpdated event fires.
				this.UpdateActiveInterfaces(true, interfacesToUpdate);
			}
		}
	}
}
