namespace Solrovia.Peripheral.Common.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Text;
	using Solrovia.Peripheral.Messaging.BinaryXmlMessages;

	/// <summary>
	/// The program's settings. They live in one file of key=value lines, read when the instance is
	/// created and written by UpdateConfigFile; a missing file or key gives the default. The
	/// versions, running image and MAC address are the board's, read from the data-flash boot
	/// block; the serial number is read at creation from the data flash's serial page.
	/// </summary>
	public class ConfigurationManager
	{
		/// <summary>
		/// The settings file, written as the device names it. On Linux the whole text is one file
		/// name in the working directory.
		/// </summary>
		public const string ConfigFileName = @"\RestrictedRegion\Settings.cfg";

		private static ConfigurationManager instance;

		private readonly IDataFlash dataFlash;
		private readonly object changeLock = new object();
		private readonly object fileLock = new object();
		private int openChangers;
		private bool changedWhileOpen;

		private string serialNumber;
		private int deviceAddress;
		private IPAddress ipAddress;
		private IPAddress subnetMask;
		private IPAddress dnsServer;
		private IPAddress defaultGateway;
		private bool useDHCPServer;
		private bool webServerEnabled;
		private int webServerPort;
		private string webServerPassword;
		private bool useAutoDiscovery;
		private SerialConnectionConfiguration connectionSerial;
		private IPConnectionConfiguration connectionTcp;
		private PowerSupplyType powerSupplyType;
		private LoggingLevel loggingLevel;
		private int tamperHitCount;
		private MessagingFlags controllerMessaging;
		private bool allowReaderLedsToTurnOff;
		private int osdpBaudRate;
		private string osdpSecureChannelBaseKey;
		private bool samAuthenticationRequired;
		private bool beepReaderWhenCardPresent;
		private IPAddress syslogServerIPAddress;
		private bool ulModel;
		private List<SamBlackListItem> samBlackList;
		private DateTime systemTime;

		/// <summary>
		/// Raised after a setting changes; inside a ConfigurationChanger, once when the last open
		/// changer is disposed.
		/// </summary>
		public event EventHandler ConfigurationChanged;

		#region Creator, Instance and Constructors

		/// <summary>
		/// Creates the instance the program uses and reads the settings file into it.
		/// </summary>
		/// <param name="dataFlash">the data flash holding the boot block, or null for none</param>
		public static ConfigurationManager CreateInstance(IDataFlash dataFlash)
		{
			ConfigurationManager manager = new ConfigurationManager(dataFlash);
			manager.load();
			instance = manager;
			return manager;
		}

		/// <summary>
		/// The instance made by CreateInstance; one without a data flash if none was made.
		/// </summary>
		public static ConfigurationManager Instance
		{
			get
			{
				if (instance == null)
				{
					CreateInstance(null);
				}

				return instance;
			}
		}

		/// <summary>
		/// Whether CreateInstance has made the instance yet; asking makes none.
		/// </summary>
		public static bool InstanceExists
		{
			get { return instance != null; }
		}

		private ConfigurationManager(IDataFlash dataFlash)
		{
			this.dataFlash = dataFlash;
			Inputs = new InputsConfiguration();
			Outputs = new OutputsConfiguration();
			Doors = new ConfigurationCollection<DoorConfiguration>(2);
			Expansions = new ConfigurationCollection<ExpansionConfiguration>(4);
		}

		#endregion Creator, Instance and Constructors

		/// <summary>
		/// Batches changes: while any changer is open, ConfigurationChanged waits. Dispose it
		/// (a using block) to close it.
		/// </summary>
		public class ConfigurationChanger : IDisposable
		{
			private readonly ConfigurationManager manager;
			private bool disposed;

			internal ConfigurationChanger(ConfigurationManager manager)
			{
				this.manager = manager;
				lock (manager.changeLock)
				{
					manager.openChangers++;
				}
			}

			public void Dispose()
			{
				if (disposed)
				{
					return;
				}

				disposed = true;
				bool raise = false;
				lock (manager.changeLock)
				{
					manager.openChangers--;
					if (manager.openChangers == 0 && manager.changedWhileOpen)
					{
						manager.changedWhileOpen = false;
						raise = true;
					}
				}

				if (raise)
				{
					manager.raiseConfigurationChanged();
				}
			}
		}

		public ConfigurationChanger CreateConfigurationChanger()
		{
			return new ConfigurationChanger(this);
		}

		/// <summary>
		/// The owners of input points, in the order their inputs are reported.
		/// </summary>
		public static IEnumerable<OwnerType> GetOwnerTypes()
		{
			return new OwnerType[]
			{
				OwnerType.EightConMainCard,
				OwnerType.Solrovia8204InputCard1,
				OwnerType.Solrovia8204InputCard2,
				OwnerType.Solrovia8204InputCard3,
				OwnerType.Solrovia8204InputCard4,
				OwnerType.ENCPowerExtender1
			};
		}

		public bool ConfigFileExists()
		{
			return File.Exists(ConfigFileName);
		}

		/// <summary>
		/// Writes every setting to the settings file.
		/// </summary>
		public void UpdateConfigFile(ConfigurationUpdateReason reason)
		{
			lock (fileLock)
			{
				File.WriteAllText(ConfigFileName, save());
			}

			Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "Settings written (" + reason + ").");
		}

		/// <summary>
		/// Keeps the system time the controller has just set, and writes the settings file.
		/// </summary>
		public void UpdateSystemTime()
		{
			systemTime = DateTime.UtcNow;
			UpdateConfigFile(ConfigurationUpdateReason.SystemTime);
		}

		/// <summary>
		/// The device's address on a link; the device has one address for both links.
		/// </summary>
		public int DeviceLoopAddress(DeviceLoopAddressType type)
		{
			return DeviceAddress;
		}

		#region Board values

		private DataFlashConfig bootBlock()
		{
			return new DataFlashConfig(dataFlash);
		}

		/// <summary>
		/// The image the board booted; an unknown value in the boot block counts as Image1.
		/// </summary>
		public BootImage8603 RunningImage
		{
			get
			{
				BootImage8603 image = bootBlock().BootImage;
				return image == BootImage8603.Image2 ? BootImage8603.Image2 : BootImage8603.Image1;
			}
		}

		/// <summary>
		/// The version of the running image, "MM.mm".
		/// </summary>
		public string ApplicationVersion
		{
			get { return bootBlock().BootImageConfig[(int)RunningImage].ImageVersion.ToString(); }
		}

		public int BuildNumber
		{
			get { return bootBlock().BootImageConfig[(int)RunningImage].BuildNumber; }
		}

		public string BootloaderVersion
		{
			get { return bootBlock().BootloaderVersion.ToString(); }
		}

		public string OSVersion
		{
			get { return new FirmwareVersion(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor).ToString(); }
		}

		/// <summary>
		/// The MAC address in the boot block, e.g. "00-E0-42-8E-00-2A".
		/// </summary>
		public string MACAddress
		{
			get { return BitConverter.ToString(bootBlock().MacAddress); }
		}

		#endregion Board values

		#region Settings

		public string SerialNumber
		{
			get { return serialNumber; }
			set { set(ref serialNumber, value); }
		}

		/// <summary>
		/// The device's address on the device loop, 1 to 128.
		/// </summary>
		public int DeviceAddress
		{
			get { return deviceAddress; }
			set { set(ref deviceAddress, value); }
		}

		public IPAddress IPAddress
		{
			get { return ipAddress; }
			set { set(ref ipAddress, value); }
		}

		public IPAddress SubnetMask
		{
			get { return subnetMask; }
			set { set(ref subnetMask, value); }
		}

		public IPAddress DNSServer
		{
			get { return dnsServer; }
			set { set(ref dnsServer, value); }
		}

		public IPAddress DefaultGateway
		{
			get { return defaultGateway; }
			set { set(ref defaultGateway, value); }
		}

		public bool UseDHCPServer
		{
			get { return useDHCPServer; }
			set { set(ref useDHCPServer, value); }
		}

		public bool WebServerEnabled
		{
			get { return webServerEnabled; }
			set { set(ref webServerEnabled, value); }
		}

		public int WebServerPort
		{
			get { return webServerPort; }
			set { set(ref webServerPort, value); }
		}

		public string WebServerPassword
		{
			get { return webServerPassword; }
			set { set(ref webServerPassword, value); }
		}

		public bool UseAutoDiscovery
		{
			get { return useAutoDiscovery; }
			set { set(ref useAutoDiscovery, value); }
		}

		/// <summary>
		/// The RS485 device-loop link to the controller.
		/// </summary>
		public SerialConnectionConfiguration ConnectionSerial
		{
			get { return connectionSerial; }
			set { set(ref connectionSerial, value); }
		}

		/// <summary>
		/// The TCP/IP link to the controller, with the controller's address and port.
		/// </summary>
		public IPConnectionConfiguration ConnectionTcp
		{
			get { return connectionTcp; }
			set { set(ref connectionTcp, value); }
		}

		public PowerSupplyType PowerSupplyType
		{
			get { return powerSupplyType; }
			set { set(ref powerSupplyType, value); }
		}

		public LoggingLevel LoggingLevel
		{
			get { return loggingLevel; }
			set { set(ref loggingLevel, value); }
		}

		/// <summary>
		/// Consecutive differing samples before a tamper change is accepted.
		/// </summary>
		public int TamperHitCount
		{
			get { return tamperHitCount; }
			set { set(ref tamperHitCount, value); }
		}

		/// <summary>
		/// What the controller asks the device to report.
		/// </summary>
		public MessagingFlags ControllerMessaging
		{
			get { return controllerMessaging; }
			set { set(ref controllerMessaging, value); }
		}

		public bool AllowReaderLedsToTurnOff
		{
			get { return allowReaderLedsToTurnOff; }
			set { set(ref allowReaderLedsToTurnOff, value); }
		}

		public int OsdpBaudRate
		{
			get { return osdpBaudRate; }
			set { set(ref osdpBaudRate, value); }
		}

		/// <summary>
		/// Never null; empty when no key is set.
		/// </summary>
		public string OsdpSecureChannelBaseKey
		{
			get { return osdpSecureChannelBaseKey; }
			set { set(ref osdpSecureChannelBaseKey, value ?? string.Empty); }
		}

		public bool SamAuthenticationRequired
		{
			get { return samAuthenticationRequired; }
			set { set(ref samAuthenticationRequired, value); }
		}

		public bool BeepReaderWhenCardPresent
		{
			get { return beepReaderWhenCardPresent; }
			set { set(ref beepReaderWhenCardPresent, value); }
		}

		public IPAddress SyslogServerIPAddress
		{
			get { return syslogServerIPAddress; }
			set { set(ref syslogServerIPAddress, value); }
		}

		/// <summary>
		/// Whether the device runs as a UL-listed model; sent with input alarms.
		/// </summary>
		public bool ULModel
		{
			get { return ulModel; }
			set { set(ref ulModel, value); }
		}

		public List<SamBlackListItem> SamBlackList
		{
			get { return samBlackList; }
			set { set(ref samBlackList, value ?? new List<SamBlackListItem>()); }
		}

		/// <summary>
		/// The input points by logical id (1-40).
		/// </summary>
		public InputsConfiguration Inputs { get; private set; }

		/// <summary>
		/// The output points by logical id (1-24).
		/// </summary>
		public OutputsConfiguration Outputs { get; private set; }

		/// <summary>
		/// The board's two doors, Doors[1] and Doors[2].
		/// </summary>
		public ConfigurationCollection<DoorConfiguration> Doors { get; private set; }

		/// <summary>
		/// The four expansion slots, Expansions[1] to Expansions[4].
		/// </summary>
		public ConfigurationCollection<ExpansionConfiguration> Expansions { get; private set; }

		#endregion Settings

		private void set<T>(ref T field, T value)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return;
			}

			field = value;

			lock (changeLock)
			{
				if (openChangers > 0)
				{
					changedWhileOpen = true;
					return;
				}
			}

			raiseConfigurationChanged();
		}

		private void raiseConfigurationChanged()
		{
			EventHandler handler = ConfigurationChanged;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		#region Settings file

		/// <summary>
		/// Reads the settings file; each setting missing from it, or unreadable, keeps its
		/// default. The controller address defaults to this machine, 127.0.0.1.
		/// </summary>
		private void load()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			lock (fileLock)
			{
				if (File.Exists(ConfigFileName))
				{
					foreach (string line in File.ReadAllLines(ConfigFileName))
					{
						int separator = line.IndexOf('=');
						if (separator > 0)
						{
							values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1);
						}
					}
				}
			}

			byte[] storedSerial = null;
			serialNumber = SerialNumberAgent.Instance.Read(ref storedSerial) ? Encoding.ASCII.GetString(storedSerial) : string.Empty;
			deviceAddress = read(values, "DeviceAddress", 1);
			ipAddress = read(values, "IPAddress", IPAddress.Loopback);
			subnetMask = read(values, "SubnetMask", IPAddress.Parse("255.0.0.0"));
			dnsServer = read(values, "DNSServer", IPAddress.Any);
			defaultGateway = read(values, "DefaultGateway", IPAddress.Any);
			useDHCPServer = read(values, "UseDHCPServer", false);
			webServerEnabled = read(values, "WebServerEnabled", true);
			webServerPort = read(values, "WebServerPort", 8080);
			webServerPassword = read(values, "WebServerPassword", string.Empty);
			useAutoDiscovery = read(values, "UseAutoDiscovery", false);
			connectionSerial = new SerialConnectionConfiguration(
				read(values, "ConnectionSerial.ConnectionRequired", true),
				read(values, "ConnectionSerial.BaudRate", 9600),
				deviceAddress);
			connectionTcp = new IPConnectionConfiguration(
				read(values, "ConnectionTcp.ConnectionRequired", true),
				useAutoDiscovery,
				new NetworkAddress(read(values, "ConnectionTcp.ControllerAddress", IPAddress.Loopback).ToString()),
				read(values, "ConnectionTcp.Port", 10001),
				read(values, "ConnectionTcp.ControllerNumber", 0),
				deviceAddress);
			powerSupplyType = read(values, "PowerSupplyType", PowerSupplyType.None);
			loggingLevel = read(values, "LoggingLevel", LoggingLevel.Error);
			tamperHitCount = read(values, "TamperHitCount", 3);
			controllerMessaging = read(values, "ControllerMessaging", MessagingFlags.None);
			allowReaderLedsToTurnOff = read(values, "AllowReaderLedsToTurnOff", false);
			osdpBaudRate = read(values, "OsdpBaudRate", 9600);
			osdpSecureChannelBaseKey = read(values, "OsdpSecureChannelBaseKey", string.Empty);
			samAuthenticationRequired = read(values, "SamAuthenticationRequired", false);
			beepReaderWhenCardPresent = read(values, "BeepReaderWhenCardPresent", false);
			syslogServerIPAddress = read(values, "SyslogServerIPAddress", IPAddress.Any);
			ulModel = read(values, "ULModel", false);
			systemTime = new DateTime(read(values, "SystemTime", 0L), DateTimeKind.Utc);

			samBlackList = new List<SamBlackListItem>();
			foreach (string item in read(values, "SamBlackList", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] parts = item.Split(':');
				uint serial, counter;
				if (parts.Length == 2 && uint.TryParse(parts[0], out serial) && uint.TryParse(parts[1], out counter))
				{
					samBlackList.Add(new SamBlackListItem(serial, counter));
				}
			}

			for (int id = 1; id <= Inputs.Count; id++)
			{
				InputConfiguration input = Inputs[id];
				string key = "Input." + id + ".";
				input.ReportPoint = read(values, key + "ReportPoint", input.ReportPoint);
				input.HitCount = read(values, key + "HitCount", input.HitCount);
				input.Tolerance = read(values, key + "Tolerance", input.Tolerance);
				input.AlarmResistance = read(values, key + "AlarmResistance", input.AlarmResistance);
				input.SecureResistance = read(values, key + "SecureResistance", input.SecureResistance);
				input.MaskingResistance = read(values, key + "MaskingResistance", input.MaskingResistance);
				input.RangeReductionResistance = read(values, key + "RangeReductionResistance", input.RangeReductionResistance);
				input.AnalogInputResolution = read(values, key + "AnalogInputResolution", input.AnalogInputResolution);
			}

			for (int id = 1; id <= Outputs.Count; id++)
			{
				Outputs[id].IsConfigured = read(values, "Output." + id + ".IsConfigured", false);
			}

			for (int id = 1; id <= Doors.Count; id++)
			{
				DoorConfiguration door = Doors[id];
				string key = "Door." + id + ".";
				door.DegradedMemoryEnabled = read(values, key + "DegradedMemoryEnabled", false);
				door.IsSupervisedEgress = read(values, key + "IsSupervisedEgress", false);
				door.IsConfigured = read(values, key + "IsConfigured", DoorConfiguredType.No);
			}

			for (int id = 1; id <= Expansions.Count; id++)
			{
				ExpansionConfiguration expansion = Expansions[id];
				string key = "Expansion." + id + ".";
				expansion.Type = read(values, key + "Type", ExpansionCardType.NoExpansion);
				expansion.PortType = read(values, key + "PortType", default(ExpansionCardConfigurationPortType));
			}
		}

		/// <summary>
		/// Every setting as key=value lines.
		/// </summary>
		private string save()
		{
			StringBuilder text = new StringBuilder();
			write(text, "DeviceAddress", deviceAddress);
			write(text, "IPAddress", ipAddress);
			write(text, "SubnetMask", subnetMask);
			write(text, "DNSServer", dnsServer);
			write(text, "DefaultGateway", defaultGateway);
			write(text, "UseDHCPServer", useDHCPServer);
			write(text, "WebServerEnabled", webServerEnabled);
			write(text, "WebServerPort", webServerPort);
			write(text, "WebServerPassword", webServerPassword);
			write(text, "UseAutoDiscovery", useAutoDiscovery);
			if (connectionSerial != null)
			{
				write(text, "ConnectionSerial.ConnectionRequired", connectionSerial.ConnectionRequired);
				write(text, "ConnectionSerial.BaudRate", connectionSerial.BaudRate);
			}
			if (connectionTcp != null)
			{
				write(text, "ConnectionTcp.ConnectionRequired", connectionTcp.ConnectionRequired);
				write(text, "ConnectionTcp.ControllerAddress", connectionTcp.ControllerAddress);
				write(text, "ConnectionTcp.Port", connectionTcp.Port);
				write(text, "ConnectionTcp.ControllerNumber", connectionTcp.ControllerNumber);
			}
			write(text, "PowerSupplyType", powerSupplyType);
			write(text, "LoggingLevel", loggingLevel);
			write(text, "TamperHitCount", tamperHitCount);
			write(text, "ControllerMessaging", controllerMessaging);
			write(text, "AllowReaderLedsToTurnOff", allowReaderLedsToTurnOff);
			write(text, "OsdpBaudRate", osdpBaudRate);
			write(text, "OsdpSecureChannelBaseKey", osdpSecureChannelBaseKey);
			write(text, "SamAuthenticationRequired", samAuthenticationRequired);
			write(text, "BeepReaderWhenCardPresent", beepReaderWhenCardPresent);
			write(text, "SyslogServerIPAddress", syslogServerIPAddress);
			write(text, "ULModel", ulModel);
			write(text, "SystemTime", systemTime.Ticks);

			List<string> items = new List<string>();
			foreach (SamBlackListItem item in samBlackList)
			{
				items.Add(item.SerialNumber + ":" + item.CounterValue);
			}
			write(text, "SamBlackList", string.Join(",", items.ToArray()));

			for (int id = 1; id <= Inputs.Count; id++)
			{
				InputConfiguration input = Inputs[id];
				string key = "Input." + id + ".";
				write(text, key + "ReportPoint", input.ReportPoint);
				write(text, key + "HitCount", input.HitCount);
				write(text, key + "Tolerance", input.Tolerance);
				write(text, key + "AlarmResistance", input.AlarmResistance);
				write(text, key + "SecureResistance", input.SecureResistance);
				write(text, key + "MaskingResistance", input.MaskingResistance);
				write(text, key + "RangeReductionResistance", input.RangeReductionResistance);
				write(text, key + "AnalogInputResolution", input.AnalogInputResolution);
			}

			for (int id = 1; id <= Outputs.Count; id++)
			{
				write(text, "Output." + id + ".IsConfigured", Outputs[id].IsConfigured);
			}

			for (int id = 1; id <= Doors.Count; id++)
			{
				DoorConfiguration door = Doors[id];
				string key = "Door." + id + ".";
				write(text, key + "DegradedMemoryEnabled", door.DegradedMemoryEnabled);
				write(text, key + "IsSupervisedEgress", door.IsSupervisedEgress);
				write(text, key + "IsConfigured", door.IsConfigured);
			}

			for (int id = 1; id <= Expansions.Count; id++)
			{
				string key = "Expansion." + id + ".";
				write(text, key + "Type", Expansions[id].Type);
				write(text, key + "PortType", Expansions[id].PortType);
			}

			return text.ToString();
		}

		private static void write(StringBuilder text, string key, object value)
		{
			text.Append(key).Append('=').Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append('\n');
		}

		private static string read(Dictionary<string, string> values, string key, string defaultValue)
		{
			string value;
			return values.TryGetValue(key, out value) ? value : defaultValue;
		}

		private static int read(Dictionary<string, string> values, string key, int defaultValue)
		{
			int result;
			return int.TryParse(read(values, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}

		private static long read(Dictionary<string, string> values, string key, long defaultValue)
		{
			long result;
			return long.TryParse(read(values, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
		}

		private static bool read(Dictionary<string, string> values, string key, bool defaultValue)
		{
			bool result;
			return bool.TryParse(read(values, key, string.Empty), out result) ? result : defaultValue;
		}

		private static IPAddress read(Dictionary<string, string> values, string key, IPAddress defaultValue)
		{
			IPAddress result;
			return IPAddress.TryParse(read(values, key, string.Empty), out result) ? result : defaultValue;
		}

		private static T read<T>(Dictionary<string, string> values, string key, T defaultValue) where T : struct, Enum
		{
			T result;
			return Enum.TryParse(read(values, key, string.Empty), true, out result) ? result : defaultValue;
		}

		#endregion Settings file
	}
}
