using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.Website.Views.Json;
using Solrovia.Peripheral.WebServer;
using CodeBetter.Json;

namespace Solrovia.Peripheral.Website.Views
{
    // #pagestart#
    // ## System Settings
    // Used to retrieve or update the device settings.
    //
    // POST requests should be submitted with a "Connection" header set to "Keep-Alive" using JSON
    // encoding for the DATA having previously retrieved and saved the settings.
    //
    // ### HTTP address
    //
    //     GET /System_Settings
    //     POST /System_Settings
    // <br/>
    // <div id="web_api_table_container">
    //
    // ### Parameters
    // <br/>
    //
    //    Field name                              |JSON type|   RAW type      |POST/GET|Description
    //--------------------------------------------|---------|-----------------|--------|-------------
    //DeviceAddressOffset                         | Numeric | BYTE            | POST/GET| Readers device loop offset
    //UseDeviceLoop                               | Bool    | BYTE            | POST/GET| When true enables the serial device loop port
    //UseTCPIP                                    | Bool    | BYTE            | POST/GET| When true enables the TCP device loop port
    //LoggingLevel                                | Numeric | BYTE            | POST/GET| Critical(0), Error(1), Warning(2), Debug(3), TraceCommands(4)
    //PowerSupplyType                             | Numeric | BYTE            | POST/GET| None(0), SP41(1), SP62(5), SP82(15)
    //UseAutoDiscovery                            | Bool    | BYTE            | POST/GET| true : automatically discover the controller IP Address
    //UseDHCP                                     | Bool    | BYTE            | POST/GET| true : automatically retrieve IP Address from the DHCP server
    //IPAddress                                   | String  | 4 BYTE          | POST/GET| IP address of device
    //SubnetMask                                  | String  | 4 BYTE          | POST/GET| Subnet mask of device
    //DNSServer                                   | String  | 4 BYTE          | POST/GET| DNS server of device
    //DefaultGateway                              | String  | 4 BYTE          | POST/GET| Gateway address of device
    //AutoDiscoveryControllerNumber               | Numeric | 2 BYTE          | POST/GET| Controller Number
    //ControllerIPAddress                         | String  | 4 BYTE          | POST/GET| IP address of the controller device
    //ControllerPortNumber                        | Numeric | 2 BYTE          | POST/GET| IP port number of the controller
    //WebServerEnabled                            | Bool    | BYTE            | POST/GET| true : web server enabled
    //WebServerPort                               | Numeric | 2 BYTE          | POST/GET| Web server IP port
    //WebServerPassword                           | String  | WORD            | POST/GET| Web server password
    //DHCPIPAddress/DHCPSubnetMask/DHCPDefaultGateway/DHCPDNSServer| String | WORD | GET | Read only - Information information will be fetched by the loader.
    // 
    // <br />
    // <br />
    // </div>
    //
    // #pageend#
    /// <summary>
    /// Represents the Setting page.
    /// </summary>
    partial class SystemSettingsPage : StrongTypedViewBase
    { 
        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, 
                                        ref System.Collections.Generic.List<string> additionalHeads)
        {
            return String.Empty;
        }

        /// <summary>
        /// Only GET and POST are handled; any other method gets status 400 and an empty body.
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders,
                                            ref System.Collections.Generic.List<string> additionalHeads)
        {
            // Stays 400 unless a branch below sets 200, so an unhandled method returns an empty
            // body.
            statusCode = 400;
            byte[] body = new byte[0];

            if (requestMethod == HttpServerMethod.Get)
            {
                body = Encoding.UTF8.GetBytes(this.GetDeviceSettings());
                statusCode = 200;
            }
            else if (requestMethod == HttpServerMethod.Post)
            {
                body = Encoding.UTF8.GetBytes(this.SetDeviceSettings());
                statusCode = 200;
            }
            return body;
        }

        /// <summary>
        /// Builds the JSON for GET from the stored configuration, with the live DHCP lease values
        /// added when DHCP is on.
        /// </summary>
        private string GetDeviceSettings()
        {
            SystemSettings status = new SystemSettings();

            // Get Configuration data
            ConfigurationManager.GetConfiguration("MACAddress", ref status.MACAddress);
            ConfigurationManager.GetConfiguration("UseDHCPServer", ref status.UseDHCP);

            IPAddress ipaddress = null;
            IPAddress submask = null;
            IPAddress dnsserver = null;
            IPAddress defgateway = null;

            ConfigurationManager.GetConfiguration<IPAddress>("IPAddress", ref ipaddress);
            // ToString is called directly on the result, so a missing IPAddress entry that leaves
            // the reference null throws here; the same holds for the next three addresses.
            status.IPAddress = ipaddress.ToString();

            ConfigurationManager.GetConfiguration<IPAddress>("SubnetMask", ref submask);
            status.SubnetMask = submask.ToString();

            ConfigurationManager.GetConfiguration<IPAddress>("DNSServer", ref dnsserver);
            status.DNSServer = dnsserver.ToString();

            ConfigurationManager.GetConfiguration<IPAddress>("DefaultGateway", ref defgateway);
            status.DefaultGateway = defgateway.ToString();

            ConfigurationManager.GetConfiguration("WebServerEnabled", ref status.WebServerEnabled);
            ConfigurationManager.GetConfiguration("WebServerPort", ref status.WebServerPort);

            // The real password is never sent; a POST that sends this placeholder back is taken as
            // "unchanged" in SetDeviceSettings.
            status.WebServerPassword = constpassword;// don't send the real password.

            SerialConnectionConfiguration connectionSerial = default(SerialConnectionConfiguration);

            ConfigurationManager.GetConfiguration<SerialConnectionConfiguration>("Connection.Serial", ref connectionSerial);
            status.UseDeviceLoop = connectionSerial.ConnectionRequired;

            TcpIPConnectionConfiguration connectionTcp = default(TcpIPConnectionConfiguration);

            ConfigurationManager.GetConfiguration<TcpIPConnectionConfiguration>("Connection.Tcp", ref connectionTcp);
            status.UseTCPIP = connectionTcp.ConnectionRequired;

            // 0xFFFF means auto detect and passes through as is; any other stored number is zero
            // based and is shown one higher, e.g. stored 4 shows as 5. SetDeviceSettings subtracts
            // the 1 again.
            if (connectionTcp.ControllerNumber == 0xFFFF) // Auto detect
            {
                status.AutoDiscoveryControllerNumber = 0xFFFF;
            }
            else
            {
                status.AutoDiscoveryControllerNumber = connectionTcp.ControllerNumber + 1;
            }

            status.ControllerIPAddress = connectionTcp.ControllerAddress.Address.ToString();
            status.ControllerPortNumber = connectionTcp.Port;

            ConfigurationManager.GetConfiguration("UseAutoDiscovery", ref status.UseAutoDiscovery);
            ConfigurationManager.GetConfiguration("DeviceLoopOffsetForIP", ref status.DeviceAddressOffset);

            // One variable is reused for both reads, so if LoggingLevel is not read, the power
            // supply value would be reported as the logging level.
            int value = 0;

            ConfigurationManager.GetConfiguration("PowerSupply.Type", ref value);
            status.PowerSupplyType = value;

            ConfigurationManager.GetConfiguration("LoggingLevel", ref value);
            status.LoggingLevel = value;

            // For the DHCP Address
            status.DHCPIPAddress = IPAddress.Any.ToString();
            status.DHCPSubnetMask = IPAddress.Any.ToString();
            status.DHCPDefaultGateway = IPAddress.Any.ToString();
            status.DHCPDNSServer = "None";

            // Is it using DHCP
            NetworkAdapterStatus networkstatus = default(NetworkAdapterStatus);

            if (status.UseDHCP)
            {
                // Get the DHCP address information
                NetworkAdapter networkAdapter = new NetworkAdapter();
                if (networkAdapter.GetDhcpNetworkAdapterStatus(ref networkstatus))
                {
                    status.DHCPIPAddress = networkstatus.DhcpIPAddress.ToString();
                    status.DHCPSubnetMask = networkstatus.DhcpSubnetMask.ToString();
                    status.DHCPDefaultGateway = networkstatus.DefaultGateway.ToString();

                    // Any DNS entry equal to IPAddress.Any is treated as empty; both set gives "a
                    // b", space separated.
                    if (!networkstatus.DhcpDns1.Equals(IPAddress.Any) &&
                        !networkstatus.DhcpDns2.Equals(IPAddress.Any))
                    {
                        status.DHCPDNSServer = String.Format("{0} {1}",
                            networkstatus.DhcpDns1.ToString(), networkstatus.DhcpDns2.ToString());
                    }
                    else if (!networkstatus.DhcpDns1.Equals(IPAddress.Any))
                    {
                        status.DHCPDNSServer = String.Format("{0}", networkstatus.DhcpDns1.ToString());
                    }
                    else if (!networkstatus.DhcpDns2.Equals(IPAddress.Any))
                    {
                        status.DHCPDNSServer = String.Format("{0}", networkstatus.DhcpDns2.ToString());
                    }
                    else
                    {
                        status.DHCPDNSServer = "None";
                    }
                }
            }

            return CodeBetter.Json.Converter.Serialize(status);
        }

        /// <summary>
        /// Handles POST: compares each posted value with the stored one, queues only the changed
        /// items, applies them, and returns where the browser should go next.
        /// </summary>
        private string SetDeviceSettings()
        {
            SystemSettingsResult result = new SystemSettingsResult();
            string lastKnownIPAddress = "";
            string lastKnownProtocol = "";
            int lastKnownPortAddress = -1;
            int controllerNumber;

            // Do we have the configuration options at all
            if (!ConfigurationManager.ConfigFileExists())
            {
                result.Status = SystemSettingsStatus.Error;
                result.GoToIPAddress = lastKnownIPAddress;
                result.GoToPort = lastKnownPortAddress;
                result.GoToProtocol = lastKnownProtocol;
                result.ResetInProgress = false;
                result.Message = "Unable to find config files. Check if the USB cable is connected.";
                return CodeBetter.Json.Converter.Serialize(result);
            }

            // Parse the parameters into a device settings object
            SystemSettings configData = CodeBetter.Json.Converter.Deserialize<SystemSettings>(new MemoryStream(this.postBody));

            bool useDHCP = configData.UseDHCP;
            // IPAddress.Parse throws on a malformed or missing string, so one bad address field
            // fails the whole request before anything is changed.
            IPAddress ipAddress = IPAddress.Parse(configData.IPAddress);
            IPAddress subnetMask = IPAddress.Parse(configData.SubnetMask);
            IPAddress dnsServer = IPAddress.Parse(configData.DNSServer);
            IPAddress defaultGateway = IPAddress.Parse(configData.DefaultGateway);
            int webserverport = configData.WebServerPort;
            string webserverpassword = configData.WebServerPassword;
            bool webserverenabled = configData.WebServerEnabled;
            bool useDeviceLoop = configData.UseDeviceLoop;
            bool useTCPIP = configData.UseTCPIP;
            bool useAutoDiscovery = configData.UseAutoDiscovery;
            controllerNumber = configData.AutoDiscoveryControllerNumber;
            // Inverse of the +1 in GetDeviceSettings, e.g. posted 5 is stored as 4; 0xFFFF, auto
            // detect, is kept as is.
            if (controllerNumber != 0xFFFF)
            {
                // We subtract 1 before storing because the RCP-PROT-102 does not allow 0 to be a valid controller number
                controllerNumber = controllerNumber-1;
            }
            NetworkAddress controllerIPAddress = new NetworkAddress(configData.ControllerIPAddress);
            int controllerPortNumber = configData.ControllerPortNumber;
            int deviceAddress = configData.DeviceAddressOffset;

            List<KeyValuePair<string, object>> updatedConfigurationItems = new List<KeyValuePair<string, object>>();

            // Set only when the subnet mask, IP address or web port changes, the values that
            // decide where the page can be reached.
            bool needRedirect = false;

            // Only offsets 0, 32, 64 and 96 are accepted; any other value throws ArgumentException
            // and nothing is stored.
            if ((deviceAddress == 0) ||
                (deviceAddress == 32) ||
                (deviceAddress == 64) ||
                (deviceAddress == 96))
            {
                // Enum.Parse on the numeric text turns the number into the enum. A number with no
                // named member still parses, so this does not check the range.
                PowerSupplyType powerSupplyType = (PowerSupplyType)Enum.Parse(
                    typeof(PowerSupplyType), configData.PowerSupplyType.ToString(), true);
                LoggingLevel loggingLevel = (LoggingLevel)Enum.Parse(
                    typeof(LoggingLevel), configData.LoggingLevel.ToString(), true);

                bool CurrentUseDHCPValue = false;
                ConfigurationManager.GetConfiguration("UseDHCPServer", ref CurrentUseDHCPValue);
                if (useDHCP != CurrentUseDHCPValue)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("UseDHCPServer", useDHCP));
                }

                IPAddress CurrentSubnetMask = null;
                ConfigurationManager.GetConfiguration<IPAddress>("SubnetMask", ref CurrentSubnetMask);
                if (!subnetMask.Equals(CurrentSubnetMask))
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("SubnetMask", subnetMask));
                    needRedirect = true;
                }

                IPAddress CurrentIPAddress = null;
                ConfigurationManager.GetConfiguration<IPAddress>("IPAddress", ref CurrentIPAddress);
                if (!ipAddress.Equals(CurrentIPAddress))
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("IPAddress", ipAddress));
                    needRedirect = true;
                }

                IPAddress CurrentDNSServer = null;
                ConfigurationManager.GetConfiguration<IPAddress>("DNSServer", ref CurrentDNSServer);
                if (!dnsServer.Equals(CurrentDNSServer))
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("DNSServer", dnsServer));
                }

                IPAddress CurrentDefaultGateway = null;
                ConfigurationManager.GetConfiguration<IPAddress>("DefaultGateway", ref CurrentDefaultGateway);
                if (!defaultGateway.Equals(CurrentDefaultGateway))
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("DefaultGateway", defaultGateway));
                }

                SerialConnectionConfiguration CurrentUseDeviceLoop = default(SerialConnectionConfiguration);
                ConfigurationManager.GetConfiguration<SerialConnectionConfiguration>("Connection.Serial", ref CurrentUseDeviceLoop);
                // The change is queued under the key "UseDeviceLoop", not "Connection.Serial", the
                // key it is read from.
                if (CurrentUseDeviceLoop.ConnectionRequired != useDeviceLoop)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("UseDeviceLoop", useDeviceLoop));
                }

                bool CurrentWebServerEnabled = false;
                ConfigurationManager.GetConfiguration("WebServerEnabled", ref CurrentWebServerEnabled);
                if (webserverenabled != CurrentWebServerEnabled)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("WebServerEnabled", webserverenabled));
                }

                int CurrentWebServerPort = 0;
                ConfigurationManager.GetConfiguration("WebServerPort", ref CurrentWebServerPort);
                if (webserverport != CurrentWebServerPort)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("WebServerPort", webserverport));
                    needRedirect = true;
                }

                string CurrentWebServerPassword = null;
                ConfigurationManager.GetConfiguration("WebServerPassword", ref CurrentWebServerPassword);
                // Stored only if it differs and is not the placeholder sent by GET, so sending the
                // settings back unchanged keeps the current password.
                if ((webserverpassword != CurrentWebServerPassword) &&
                    (webserverpassword != constpassword))
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("WebServerPassword", webserverpassword));
                }

                // Connection.Tcp and UseAutoDiscovery are always queued, even when unchanged, so
                // the apply step below always runs. With auto discovery the controller address
                // becomes "any" and the posted controller IP is ignored.
                if (useAutoDiscovery)
                {
                    TcpIPConnectionConfiguration autoConnection = new TcpIPConnectionConfiguration(
                        useTCPIP,
                        NetworkAddress.CreateAddressAny(),
                        controllerPortNumber,
                        controllerNumber);
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("Connection.Tcp", autoConnection));
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("UseAutoDiscovery", true));
                }
                else
                {
                    TcpIPConnectionConfiguration fixedConnection = new TcpIPConnectionConfiguration(
                        useTCPIP,
                        controllerIPAddress,
                        controllerPortNumber,
                        controllerNumber);
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("Connection.Tcp", fixedConnection));
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("UseAutoDiscovery", false));
                }

                int CurrentDeviceAddress = 0;
                ConfigurationManager.GetConfiguration("DeviceLoopOffsetForIP", ref CurrentDeviceAddress);
                if (CurrentDeviceAddress != deviceAddress)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("DeviceLoopOffsetForIP", deviceAddress));
                }

                int CurrentshowControllerAddressingUIValue = 0;
                ConfigurationManager.GetConfiguration("PowerSupply.Type", ref CurrentshowControllerAddressingUIValue);
                if (CurrentshowControllerAddressingUIValue != (int)powerSupplyType)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("PowerSupply.Type", (int)powerSupplyType));
                }

                int CurrentLoggingLevel = 0;
                ConfigurationManager.GetConfiguration("LoggingLevel", ref CurrentLoggingLevel);
                if (CurrentLoggingLevel != (int)loggingLevel)
                {
                    updatedConfigurationItems.Add(new KeyValuePair<string, object>("LoggingLevel", (int)loggingLevel));
                }

                // Get the changed configuration items
                if (updatedConfigurationItems.Count > 0)
                {
                    // have a little apply/wait action            
                    SystemSettingsApply apply = new SystemSettingsApply();
                    apply.configurationItems = updatedConfigurationItems;
                    // Changes are written as one batch through SystemSettingsApply; 1000 is passed
                    // as its wait argument.
                    apply.Apply(1000);
                }

                // Use the new value here, so we can already redirect to the new ip and port 
                if (needRedirect == true)
                {
                    result.RedirectRefresh = true;
                }

                // Return the new ip and port.
                lastKnownIPAddress = ipAddress.ToString();
                lastKnownProtocol = "HTTP";
                lastKnownPortAddress = webserverport;
                result.GoToIPAddress = lastKnownIPAddress;
                result.GoToProtocol = lastKnownProtocol;
                result.GoToPort = lastKnownPortAddress;

                // Turning the web server off is reported as ServerTerminated, so the client knows
                // this page will stop answering.
                if (!webserverenabled)
                {
                    result.Status = SystemSettingsStatus.ServerTerminated;
                }
                else
                {
                    result.Status = SystemSettingsStatus.Success;
                }

                result.Message = "Success";
                return CodeBetter.Json.Converter.Serialize(result);
            }
            else
            {
                throw new ArgumentException("DeviceAddressOffset");
            }
        }
    }
}
