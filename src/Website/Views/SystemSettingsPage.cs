/*
 * Serves the settings page as JSON: a GET reads the current configuration into a SystemSettings
 * object, and a POST reads one back and writes only what differs. GenerateRaw sends each request
 * to GetDeviceSettings or SetDeviceSettings, and their UTF-8 output is the entire response body.
 * Both sides use ConfigurationManager.Instance. Writing compares every posted field against it,
 * gathers the differences keyed by ConfigurationItem, and passes them to SystemSettingsApply in a
 * single batch. Secret fields are sent out as a placeholder, and that placeholder coming back is
 * read as "leave unchanged".
 */
using System;
using Solrovia.Peripheral.WebServer;
using System.Collections.Generic;
using System.Text;
using System.Net;

using CodeBetter.Json;
using Solrovia.Peripheral.Website.Views;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Website.Views.Json;
using Solrovia.Peripheral.Common.Configuration;
using Solrovia.Peripheral.Hal;

namespace Solrovia.Peripheral.Website.Views
{
	/// <summary>
	/// A view that answers only GET and POST with JSON; the HTML path produces no output.
	/// </summary>
	internal class SystemSettingsPage : StrongTypedViewBase
	{
        /// <summary>
        /// Shown instead of the web-server password and the OSDP key; posted back, it means
        /// "unchanged".
        /// </summary>
        private const string passwordPlaceholder = "********";

        public SystemSettingsPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            // The JSON comes from GenerateRaw, so it is the whole answer.
            CustomResponseBody = true;
        }

        public override string Generate(
			ref int statusCode,
			ref HttpHeader[] responseAdditionalHeaders,
			ref List<string> additionalHeads)
		{
			// As this is an AJAX method, we dont want any headers returned
            return string.Empty;
		}

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref  List<string> additionalHeads)
        {
            /* Default status to error */
            statusCode = 400;
            // Any other method leaves status 400 and this empty body.
            byte[] retVal = new byte[0];
            /* Handle get */
            if (this.requestMethod == HttpServerMethod.Get)
            {
                retVal = Encoding.UTF8.GetBytes(GetDeviceSettings());
                statusCode = 200;
            }
            /* Handle post */
            else if (requestMethod == HttpServerMethod.Post)
            {
                retVal = Encoding.UTF8.GetBytes(SetDeviceSettings());
                statusCode = 200;
            }
            return retVal;
        }

        /// <summary>
        /// Reads every value from the live configuration and serializes the whole object, so the
        /// page always receives every field.
        /// </summary>
        private string GetDeviceSettings()
        {
            // Create a blank setting JSON object
            SystemSettings settings = new SystemSettings();

            settings.MACAddress = ConfigurationManager.Instance.MACAddress;

            // LAN configuration items
            settings.UseDHCP = ConfigurationManager.Instance.UseDHCPServer;
            settings.IPAddress = ConfigurationManager.Instance.IPAddress.ToString();
            settings.SubnetMask = ConfigurationManager.Instance.SubnetMask.ToString();
            settings.DNSServer = ConfigurationManager.Instance.DNSServer.ToString();
            settings.DefaultGateway = ConfigurationManager.Instance.DefaultGateway.ToString();

            // Web server configuration items
            settings.WebServerEnabled = ConfigurationManager.Instance.WebServerEnabled;
            settings.WebServerPort = ConfigurationManager.Instance.WebServerPort;
            // The real password is never sent; SetDeviceSettings spots this placeholder when it
            // comes back and keeps the stored password.
            settings.WebServerPassword = passwordPlaceholder;

            // Device connections
            if (ConfigurationManager.Instance.ConnectionSerial != null)
            {
                settings.UseDeviceLoop = ConfigurationManager.Instance.ConnectionSerial.ConnectionRequired;
            }

            IPConnectionConfiguration ip = ConfigurationManager.Instance.ConnectionTcp;
            if (ip != null)
            {
                settings.UseTCPIP = ip.ConnectionRequired;
                // The stored number is shifted up by one for display, so stored 0 is shown as 1;
                // 0xFFFF is passed through unchanged. SetDeviceSettings undoes the shift.
                settings.AutoDiscoveryControllerNumber = ip.ControllerNumber == 0xFFFF ?
                    0xFFFF : ip.ControllerNumber + 1;
                settings.ControllerIPAddress = ip.ControllerAddress.Address.ToString();
                settings.ControllerPortNumber = ip.Port;
            }
            settings.UseAutoDiscovery = ConfigurationManager.Instance.UseAutoDiscovery;

            // Misc settings
            settings.DeviceAddress = ConfigurationManager.Instance.DeviceAddress;
            settings.PowerSupplyType = (int)ConfigurationManager.Instance.PowerSupplyType;
            settings.LoggingLevel = (int)ConfigurationManager.Instance.LoggingLevel;
            settings.DegradedModeEnabledDoor1 = ConfigurationManager.Instance.Doors[1].DegradedMemoryEnabled;
            settings.DegradedModeEnabledDoor2 = ConfigurationManager.Instance.Doors[2].DegradedMemoryEnabled;
            settings.SupervisedInputForEgressDoor1 = ConfigurationManager.Instance.Doors[1].IsSupervisedEgress;
            settings.SupervisedInputForEgressDoor2 = ConfigurationManager.Instance.Doors[2].IsSupervisedEgress;

            settings.DHCPIPAddress = IPAddress.Any.ToString();
            settings.DHCPSubnetMask = IPAddress.Any.ToString();
            settings.DHCPDefaultGateway = IPAddress.Any.ToString();
            settings.DHCPDNSServer = "None";

            // Get information from the HAL
            NetworkInformation info;
            // The DHCP fields are filled from the live adapter only when DHCP is on; the static
            // fields above always show the stored values.
            if (settings.UseDHCP)
            {
                NetworkAdapter adapter = new NetworkAdapter();
                if (adapter.GetNetworkInformation(true, out info))
                {
                    // Were we able to get device information ?
                    if (info.Adapters.Length > 0)
                    {
                        // Reads the first address of the first adapter; a second adapter or
                        // address is never shown.
                        settings.DHCPIPAddress = info.Adapters[0].Addresses[0].IPAddress.ToString();
                        settings.DHCPSubnetMask = info.Adapters[0].Addresses[0].SubnetMask.ToString();
                        settings.DHCPDefaultGateway = info.Adapters[0].DefaultGateway.ToString();
                        if (info.DnsServers.Length >= 2)
                            settings.DHCPDNSServer = string.Format("{0} {1}", info.DnsServers[0].ToString(), info.DnsServers[1].ToString() );
                        else if (info.DnsServers.Length == 1)
                            settings.DHCPDNSServer = string.Format("{0}", info.DnsServers[0].ToString() );
                        else
                            settings.DHCPDNSServer = "None";
                    }
                }
            }

            settings.AllowReaderLedsToTurnOff = ConfigurationManager.Instance.AllowReaderLedsToTurnOff;
            settings.OsdpBaudRate = ConfigurationManager.Instance.OsdpBaudRate;

            // An empty key goes out as an empty string so the page can show that none is set; any
            // other key is hidden behind the placeholder.
            if (ConfigurationManager.Instance.OsdpSecureChannelBaseKey.Length == 0)
            {
                settings.OsdpSecureChannelBaseKey = "";
            }
            else
            {
                settings.OsdpSecureChannelBaseKey = passwordPlaceholder;
            }


            settings.SamAuthenticationRequired = ConfigurationManager.Instance.SamAuthenticationRequired;
            settings.BeepReaderWhenCardPresent = ConfigurationManager.Instance.BeepReaderWhenCardPresent;
            settings.SyslogServerIPAddress = ConfigurationManager.Instance.SyslogServerIPAddress.ToString();

            // Write out the JSON
            return Converter.Serialize(settings);
        }

        /// <summary>
        /// Compares each posted setting with the stored one and adds only the differences to
        /// newConfigItems, with a few entries that are added every time. Then it applies the batch
        /// and reports where the browser should reconnect.
        /// </summary>
        private string SetDeviceSettings()
        {
            // Create result object
            SystemSettingsResult result = new SystemSettingsResult();
            // Exits before the body is parsed, returning an Error result that carries no target
            // address (port -1).
            if (ConfigurationManager.Instance.ConfigFileExists() == false)
            {
                result.Status = SystemSettingsStatus.Error;
                result.GoToIPAddress = "";
                result.GoToPort = -1;
                result.GoToProtocol = "";
                result.ResetInProgress = false;
                result.Message = "Unable to find config files. Check if the USB cable is connected.";
                return Converter.Serialize(result);
            }


            // deserialise the object
            SystemSettings settings = Converter.Deserialize<SystemSettings>(new System.IO.MemoryStream(postBody));
       
            // Retrieve all the settings items
            bool bUseDHCP = settings.UseDHCP;
            // IPAddress.Parse throws on a malformed or missing address; nothing in this method
            // catches it, so one bad field stops the whole save before anything is applied.
            IPAddress ipAddress = IPAddress.Parse(settings.IPAddress);
            IPAddress subnetAddress = IPAddress.Parse(settings.SubnetMask);
            IPAddress dnsAddress = IPAddress.Parse(settings.DNSServer);
            IPAddress gatewayAddress = IPAddress.Parse(settings.DefaultGateway);
            int webPort = settings.WebServerPort;
            string webPassword = settings.WebServerPassword;
            bool webEnabled = settings.WebServerEnabled;


            // Retrieve the device settings
            bool bUseLoop = settings.UseDeviceLoop;
            bool bUseTCPIP = settings.UseTCPIP;
            bool bUseAutoDiscovery = settings.UseAutoDiscovery;
            int discoveryNumber = settings.AutoDiscoveryControllerNumber;
            // Turns the displayed number back into the stored one, e.g. 5 becomes 4; 0xFFFF is
            // left as it is.
            if (discoveryNumber != 0xffff) 
            {
                // We subtract 1 before storing because the RCP-PROT-102 does not allow 0 to be a valid controller number
                discoveryNumber -= 1;
            }
            NetworkAddress controllerIpAddress = new NetworkAddress(settings.ControllerIPAddress);
            
            int portNumber = settings.ControllerPortNumber;

            int devAddress = settings.DeviceAddress;
            // Anything outside 1..128 is replaced with 1, so a posted 0 or 200 saves address 1.
            if (devAddress < 1 || devAddress > 128)
            {
                devAddress = 1;
            }

            PowerSupplyType powerSupply = (PowerSupplyType)Enum.Parse(typeof(PowerSupplyType), settings.PowerSupplyType.ToString(), true);
            Solrovia.Configuration.ConfigurationCommon.LoggingLevel logLevel = (Solrovia.Configuration.ConfigurationCommon.LoggingLevel)Enum.Parse(typeof(Solrovia.Configuration.ConfigurationCommon.LoggingLevel), settings.LoggingLevel.ToString(), true);

            bool bDegradedModeDoor1 = settings.DegradedModeEnabledDoor1;
            bool bDegradedModeDoor2 = settings.DegradedModeEnabledDoor2;
            bool bAllowLedToTurnOff = settings.AllowReaderLedsToTurnOff;
            int baudRate = settings.OsdpBaudRate;
            bool samAuthRequired = settings.SamAuthenticationRequired;
            bool readerBeep = settings.BeepReaderWhenCardPresent;
            string secureChannelBaseKey = settings.OsdpSecureChannelBaseKey;
            IPAddress syslogAddress = IPAddress.Parse(settings.SyslogServerIPAddress);


            // Keep a list of changes
            Dictionary<ConfigurationItem, object> newConfigItems =
                new Dictionary<ConfigurationItem, object>();

            // Did the DHCP change ?
            bool requireUsb = false;
            // Becomes true when the IP address, subnet mask or web port changes, because the page
            // has to reload at the new location.
            bool restartServer = false;

            if (bUseDHCP != ConfigurationManager.Instance.UseDHCPServer)
            {
                newConfigItems.Add(ConfigurationItem.UseDHCPServer, bUseDHCP);
            }

            if (!subnetAddress.Equals(ConfigurationManager.Instance.SubnetMask))
            {
                newConfigItems.Add(ConfigurationItem.SubnetMask, subnetAddress);
                restartServer = true;
            }
            if (!ipAddress.Equals(ConfigurationManager.Instance.IPAddress))
            {
                newConfigItems.Add(ConfigurationItem.IPAddress, ipAddress);
                restartServer = true;
            }

            if (!dnsAddress.Equals(ConfigurationManager.Instance.DNSServer))
            {
                newConfigItems.Add(ConfigurationItem.DNSServer, dnsAddress);
            }
            if (!gatewayAddress.Equals(ConfigurationManager.Instance.DefaultGateway))
            {
                newConfigItems.Add(ConfigurationItem.DefaultGateway, gatewayAddress);
            }

            // It the connections dont match, then add to changed items
            SerialConnectionConfiguration conSerial = ConfigurationManager.Instance.ConnectionSerial;
            // Without a serial configuration the loop flag is ignored. When it does change, the
            // stored baud rate and loop address are kept and only the required flag is replaced.
            if (conSerial != null && conSerial.ConnectionRequired != bUseLoop)
            {
                SerialConnectionConfiguration cfgSerial = new SerialConnectionConfiguration(bUseLoop, conSerial.BaudRate, ConfigurationManager.Instance.DeviceLoopAddress(DeviceLoopAddressType.Comms));
                newConfigItems.Add(ConfigurationItem.Connection_Serial, cfgSerial);
            }
            if (webEnabled != ConfigurationManager.Instance.WebServerEnabled)
            {
                newConfigItems.Add(ConfigurationItem.WebServerEnabled, webEnabled);
            }

            if (webPort != ConfigurationManager.Instance.WebServerPort)
            {
                newConfigItems.Add(ConfigurationItem.WebServerPort, webPort);
                restartServer = true;
            }

            // The placeholder that GetDeviceSettings sent out means "unchanged", so it is never
            // saved as the password.
            if (webPassword != ConfigurationManager.Instance.WebServerPassword && webPassword != passwordPlaceholder)
            {
                newConfigItems.Add(ConfigurationItem.WebServerPassword, webPassword);
            }

            // Unlike most fields, the TCP connection and UseAutoDiscovery are added on every post.
            // With auto-discovery the controller address is replaced by the any address and the
            // posted address is not used.
            if (bUseAutoDiscovery)
            {
                IPConnectionConfiguration cfgTcp = new IPConnectionConfiguration(bUseTCPIP, bUseAutoDiscovery, NetworkAddress.CreateAddressAny(), portNumber,
												 discoveryNumber, ConfigurationManager.Instance.DeviceLoopAddress(DeviceLoopAddressType.Tcp));
                newConfigItems.Add(ConfigurationItem.Connection_TCP, cfgTcp);
                newConfigItems.Add(ConfigurationItem.UseAutoDiscovery, true);
            }
            else
            {
                IPConnectionConfiguration cfgTcp = new IPConnectionConfiguration(bUseTCPIP, bUseAutoDiscovery, controllerIpAddress, portNumber,
												 discoveryNumber, ConfigurationManager.Instance.DeviceLoopAddress(DeviceLoopAddressType.Tcp));
                newConfigItems.Add(ConfigurationItem.Connection_TCP, cfgTcp);
                newConfigItems.Add(ConfigurationItem.UseAutoDiscovery, false);
            }

            if (ConfigurationManager.Instance.DeviceAddress != devAddress)
            {
                newConfigItems.Add(ConfigurationItem.DeviceAddress, devAddress);
            }

            if (ConfigurationManager.Instance.PowerSupplyType != powerSupply)
            {
                newConfigItems.Add(ConfigurationItem.PowerSupplyType, (int)powerSupply);
            }

            if (ConfigurationManager.Instance.LoggingLevel != logLevel)
            {
                newConfigItems.Add(ConfigurationItem.Logging, (int)logLevel);
            }

            if (ConfigurationManager.Instance.AllowReaderLedsToTurnOff != bAllowLedToTurnOff)
            {
                newConfigItems.Add(ConfigurationItem.AllowReaderLedsToTurnOff, bAllowLedToTurnOff);
            }

            if (ConfigurationManager.Instance.OsdpBaudRate != baudRate)
            {
                newConfigItems.Add(ConfigurationItem.OsdpBaudRate, baudRate);
            }

            // The same placeholder rule applies as for the password: a returned placeholder keeps
            // the existing key, while an empty string that differs from the stored key is saved.
            if ((ConfigurationManager.Instance.OsdpSecureChannelBaseKey != secureChannelBaseKey) && (secureChannelBaseKey != passwordPlaceholder))
            {
                newConfigItems.Add(ConfigurationItem.OsdpSecureChannelBaseKey, secureChannelBaseKey);
            }

            // The list goes into the dictionary before it is filled; because it is a reference,
            // the door items added below are part of what Apply receives.
            List<DoorConfigurationItems> ItemsDoor = new List<DoorConfigurationItems>();
            newConfigItems.Add(ConfigurationItem.DegradedMemoryEnabled, ItemsDoor);

            // A door entry is added when either of its two flags changed, and both current values
            // go into it.
            if (ConfigurationManager.Instance.Doors[1].DegradedMemoryEnabled != bDegradedModeDoor1 ||
                ConfigurationManager.Instance.Doors[1].IsSupervisedEgress != settings.SupervisedInputForEgressDoor1)
            {
                DoorConfigurationItems item = new DoorConfigurationItems();
                item.LogicalId = 1;
                item.DegradedMemoryEnabled = bDegradedModeDoor1;
                item.SupervisedInputForEgressDoor = settings.SupervisedInputForEgressDoor1;
                ItemsDoor.Add(item);
            }


            if (ConfigurationManager.Instance.Doors[2].DegradedMemoryEnabled != bDegradedModeDoor2 ||
                ConfigurationManager.Instance.Doors[2].IsSupervisedEgress != settings.SupervisedInputForEgressDoor2)
            {
                DoorConfigurationItems item = new DoorConfigurationItems();
                item.LogicalId = 2;
                item.DegradedMemoryEnabled = bDegradedModeDoor2;
                item.SupervisedInputForEgressDoor = settings.SupervisedInputForEgressDoor2;
                ItemsDoor.Add(item);
            }


            if (ConfigurationManager.Instance.SamAuthenticationRequired != samAuthRequired)
            {
                newConfigItems.Add(ConfigurationItem.SamAuthenticationRequired, samAuthRequired);
            }

            if (ConfigurationManager.Instance.BeepReaderWhenCardPresent != readerBeep)
            {
                newConfigItems.Add(ConfigurationItem.BeepReaderWhenCardPresent, readerBeep);
            }

            if (!syslogAddress.Equals(ConfigurationManager.Instance.SyslogServerIPAddress))
            {
                newConfigItems.Add(ConfigurationItem.SyslogServerIPAddress, syslogAddress);
            }

            // Apply changes to device
            if (newConfigItems.Count > 0)
            {
                SystemSettingsApply apply = new SystemSettingsApply();
                apply.ConfigurationItems = newConfigItems;
                // Dictionary keys are unique, which is why each ConfigurationItem above is added
                // at most once per post.
                apply.Apply(1000);
            }

            // Refresh page ?
            if (restartServer)
            {
                // The page reloads at GoToProtocol, GoToIPAddress and GoToPort, which are filled
                // in below.
                result.RedirectRefresh = true;
            }

            // return the result       
            result.GoToIPAddress = (ipAddress).ToString();
            // The target is the posted static IP and the posted web port, even when DHCP is on.
            result.GoToProtocol = "HTTP";
            result.GoToPort = webPort;

            // Ask for reset if neede
            if (requireUsb)
            {
                result.ResetInProgress = true;
                ShutdownManager.RequestDeviceReset(this);
            }

            // A posted "disabled" reports ServerTerminated whether or not the web server was
            // already off, so the page knows it cannot reach the server afterwards.
            if (!webEnabled)
            {
                result.Status = SystemSettingsStatus.ServerTerminated;
            }
            else
            {
                result.Status = SystemSettingsStatus.Success;
            }


            // When the method gets this far, the message is always "Success", whatever Status
            // says.
            result.Message = "Success";
            return Converter.Serialize(result);
        }


    }
}
