using System;
using System.Collections.Generic;
using Solrovia.Configuration;

using Solrovia.Peripheral.WebServer;
using System.Net;
using Solrovia.Peripheral.Common;
using System.IO;
using CodeBetter.Json;
using Solrovia.Peripheral.Common.Configuration;
using Solrovia.Peripheral.Website.Views.Json;
using Solrovia.Peripheral.Hal;

namespace Solrovia.Peripheral.Website.Views
{
    internal partial class SystemSettingsPage : StrongTypedViewBase
    {
        public SystemSettingsPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        /// <summary>
        /// GET returns the current settings as JSON and POST applies posted settings. Other methods
        /// get 400 with an empty body.
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            statusCode = 400;
            byte[] content = new byte[0];
            if (requestMethod == HttpServerMethod.Get)
            {                
                content = System.Text.Encoding.UTF8.GetBytes(GetDeviceSettings());
                statusCode = 200;
            }
            else if (requestMethod == HttpServerMethod.Post)
            {
                content = System.Text.Encoding.UTF8.GetBytes(SetDeviceSettings());
                statusCode = 200;
            }

            return content;
        }

        private string GetDeviceSettings()
        {
            SystemSettings readSettings = new SystemSettings();
            readSettings.MACAddress = ConfigurationManager.Instance.MACAddress;
            readSettings.UseDHCP = ConfigurationManager.Instance.UseDHCPServer;
            readSettings.IPAddress = ConfigurationManager.Instance.IPAddress.ToString();
            readSettings.SubnetMask = ConfigurationManager.Instance.SubnetMask.ToString();
            readSettings.DNSServer = ConfigurationManager.Instance.DNSServer.ToString();
            readSettings.DefaultGateway = ConfigurationManager.Instance.DefaultGateway.ToString();

            readSettings.WebServerEnabled = ConfigurationManager.Instance.WebServerEnabled;
            readSettings.WebServerPort = ConfigurationManager.Instance.WebServerPort;
            // The stored password is never sent. A fixed placeholder goes out instead, and posting
            // that placeholder back leaves the password unchanged.
            readSettings.WebServerPassword = constpassword;

            SerialConnectionConfiguration serialConnection = ConfigurationManager.Instance.ConnectionSerial;
            if (serialConnection != null)
            {
                readSettings.UseDeviceLoop = serialConnection.ConnectionRequired;
            }
            
            IPConnectionConfiguration tcpipConnection = ConfigurationManager.Instance.ConnectionTcp;
            if (tcpipConnection != null)
            {
                readSettings.UseTCPIP = tcpipConnection.ConnectionRequired;
                // The stored controller number is zero-based and shown one-based, while 65535
                // passes through unchanged. For example, stored 4 shows as 5. SetDeviceSettings
                // reverses this.
                readSettings.AutoDiscoveryControllerNumber = tcpipConnection.ControllerNumber == 65535 ? 65535 : tcpipConnection.ControllerNumber + 1;
                readSettings.ControllerIPAddress = tcpipConnection.ControllerAddress.Address.ToString();
                readSettings.ControllerPortNumber = tcpipConnection.Port;
            }

            readSettings.UseAutoDiscovery = ConfigurationManager.Instance.UseAutoDiscovery;
            readSettings.DeviceAddressOffset = ConfigurationManager.Instance.DeviceLoopOffsetForIP;
            readSettings.PowerSupplyType = (int)ConfigurationManager.Instance.PowerSupplyType;
            readSettings.LoggingLevel = (int)ConfigurationManager.Instance.LoggingLevel;
            readSettings.OperatingMode = (int)ConfigurationManager.Instance.OperatingMode;

            // These defaults are reported when DHCP is off, when adapter information cannot be
            // read, or when no adapter is found.
            readSettings.DHCPIPAddress = IPAddress.Any.ToString();
            readSettings.DHCPSubnetMask = IPAddress.Any.ToString();
            readSettings.DHCPDefaultGateway = IPAddress.Any.ToString();
            readSettings.DHCPDNSServer = "None";

            NetworkInformation networkInformation;
            if (readSettings.UseDHCP)
            {
                NetworkAdapter networkAdapter = new NetworkAdapter();
                if (networkAdapter.GetNetworkInformation(true, out networkInformation))
                {
                    if (networkInformation.Adapters.Length > 0)
                    {
                        // Only the first address of the first adapter is reported, and at most two
                        // DNS servers, joined by a space.
                        readSettings.DHCPIPAddress = networkInformation.Adapters[0].Addresses[0].IPAddress.ToString();
                        readSettings.DHCPSubnetMask = networkInformation.Adapters[0].Addresses[0].SubnetMask.ToString();
                        readSettings.DHCPDefaultGateway = networkInformation.Adapters[0].DefaultGateway.ToString();
                        if (networkInformation.DnsServers.Length >= 2)
                        {
                            readSettings.DHCPDNSServer = string.Format("{0} {1}", networkInformation.DnsServers[0].ToString(), networkInformation.DnsServers[1].ToString());
                        }
                        else if (networkInformation.DnsServers.Length == 1)
                        {
                            readSettings.DHCPDNSServer = string.Format("{0}", networkInformation.DnsServers[0].ToString());
                        }
                        else
                        {
                            readSettings.DHCPDNSServer = "None";
                        }
                    }
                }
            }

            readSettings.AllowReaderLedsToTurnOff = ConfigurationManager.Instance.AllowReaderLedsToTurnOff;
            readSettings.SyslogServerIPAddress = ConfigurationManager.Instance.SyslogServerIPAddress.ToString();
            return Converter.Serialize(readSettings);
        }

        private string SetDeviceSettings()
        {
            SystemSettingsResult writeSettingResult = new SystemSettingsResult();
            // Nothing is applied when the configuration file is missing; the reply carries an
            // Error status and no redirect target.
            if (ConfigurationManager.Instance.ConfigFileExists() == false)
            {
                writeSettingResult.Status = SystemSettingsStatus.Error;
                writeSettingResult.GoToIPAddress = "";
                writeSettingResult.GoToPort = -1;
                writeSettingResult.GoToProtocol = "";
                writeSettingResult.ResetInProgress = false;
                writeSettingResult.Message = "Unable to find config files. Check if the USB cable is connected.";
                return Converter.Serialize(writeSettingResult);
            }

            // Parse failures here, and in the IP and enum parsing below, throw out of this method,
            // because it has no catch.
            SystemSettings writeSettings = Converter.Deserialize<SystemSettings>(new MemoryStream(this.postBody));
            bool useDHCP = writeSettings.UseDHCP;
            IPAddress ipAddress = IPAddress.Parse(writeSettings.IPAddress);
            IPAddress subnetMask = IPAddress.Parse(writeSettings.SubnetMask);
            IPAddress dnsServer = IPAddress.Parse(writeSettings.DNSServer);
            IPAddress defaultGateway = IPAddress.Parse(writeSettings.DefaultGateway);
            int port = writeSettings.WebServerPort;
            string password= writeSettings.WebServerPassword; 
            bool enabled = writeSettings.WebServerEnabled;
            bool useDeviceLoop = writeSettings.UseDeviceLoop;
            bool useTCPIP = writeSettings.UseTCPIP;
            bool useAutoDiscovery = writeSettings.UseAutoDiscovery;
            int autoDiscoveryControllerNumber = writeSettings.AutoDiscoveryControllerNumber;
            // Converts the one-based number shown in the page back to the stored zero-based form;
            // 65535 is kept as is.
            if (autoDiscoveryControllerNumber != 65535)
            {
                autoDiscoveryControllerNumber -= 1;
            }

            NetworkAddress address = new NetworkAddress(writeSettings.ControllerIPAddress);
            int controllerPort = writeSettings.ControllerPortNumber;
            int deviceOffsetForIP = writeSettings.DeviceAddressOffset;

            // Only offsets 0, 32, 64 and 96 are accepted. Any other value throws before any
            // setting is written.
            switch (deviceOffsetForIP)
            {
                case 0:
                case 32:
                case 64:
                case 96:
                    PowerSupplyType powerSupplyTypeWrite = (PowerSupplyType)Enum.Parse(typeof(PowerSupplyType), writeSettings.PowerSupplyType.ToString(), true);
                    ConfigurationCommon.LoggingLevel loggingLevelWrite = (ConfigurationCommon.LoggingLevel)Enum.Parse(typeof(ConfigurationCommon.LoggingLevel), writeSettings.LoggingLevel.ToString(), true);
                    ConfigurationCommon.OperatingMode operatingModeWrite = (ConfigurationCommon.OperatingMode)Enum.Parse(typeof(ConfigurationCommon.OperatingMode), writeSettings.OperatingMode.ToString(), true);
                    bool allowReaderLedsToTurnOffWrite = writeSettings.AllowReaderLedsToTurnOff;
                    IPAddress syslogServerIPAddress = IPAddress.Parse(writeSettings.SyslogServerIPAddress);

                    Dictionary<ConfigurationItem, object> configurationItems = new Dictionary<ConfigurationItem, object>();
                    bool resetRequired = false;
                    bool redirectRefresh = false;

                    // Only settings that differ from the current configuration are collected, so
                    // an unchanged form applies nothing.
                    if (useDHCP != ConfigurationManager.Instance.UseDHCPServer)
                    {
                        configurationItems.Add(ConfigurationItem.EnableDHCPServer, useDHCP);
                    }

                    if (subnetMask.Equals(ConfigurationManager.Instance.SubnetMask) == false)
                    {
                        configurationItems.Add(ConfigurationItem.SubnetMask, subnetMask);
                        // A new IP address, subnet mask or web server port can make the page's
                        // current address unreachable, so the client is told to redirect.
                        redirectRefresh = true;
                    }

                    if (ipAddress.Equals(ConfigurationManager.Instance.IPAddress) == false)
                    {
                        configurationItems.Add(ConfigurationItem.IPAddress, ipAddress);
                        redirectRefresh = true;
                    }

                    if (dnsServer.Equals(ConfigurationManager.Instance.DNSServer) == false)
                    {
                        configurationItems.Add(ConfigurationItem.DNSServer, dnsServer);
                    }

                    if (defaultGateway.Equals(ConfigurationManager.Instance.DefaultGateway) == false)
                    {
                        configurationItems.Add(ConfigurationItem.DefaultGateway, defaultGateway);
                    }

                    SerialConnectionConfiguration serialConnection = ConfigurationManager.Instance.ConnectionSerial;
                    // The serial connection is rebuilt only when its enabled flag changes, reusing
                    // the existing baud rate. It is skipped entirely when no serial connection is
                    // configured.
                    if (serialConnection != null && serialConnection.ConnectionRequired != useDeviceLoop)
                    {
                        SerialConnectionConfiguration serialConnectionWrite = new SerialConnectionConfiguration(
                            useDeviceLoop,
                            serialConnection.BaudRate,
                            ConfigurationManager.Instance.DeviceLoopAddress(DeviceLoopAddressType.Comms, deviceOffsetForIP, ConfigurationManager.Instance.DeviceLoopID));
                        configurationItems.Add(ConfigurationItem.ConnectionSerial, serialConnectionWrite);
                    }

                    if (enabled != ConfigurationManager.Instance.WebServerEnabled)
                    {
                        configurationItems.Add(ConfigurationItem.WebServerEnabled, enabled);
                    }

                    if (port != ConfigurationManager.Instance.WebServerPort)
                    {
                        configurationItems.Add(ConfigurationItem.WebServerPort, port);
                        redirectRefresh = true;
                    }

                    // Posting back the placeholder sent by GetDeviceSettings leaves the stored
                    // password alone.
                    if (password != ConfigurationManager.Instance.WebServerPassword && password != constpassword)
                    {
                        configurationItems.Add(ConfigurationItem.WebServerPassword, password);
                    }

                    // The TCP connection is always written, whether or not it changed. With
                    // auto-discovery, the controller address is replaced by the any-address and
                    // the posted controller IP is ignored.
                    if (useAutoDiscovery)
                    {
                        IPConnectionConfiguration ipConnectionConfigurationWrite = new IPConnectionConfiguration(
                            useTCPIP,
                            useAutoDiscovery,
                            NetworkAddress.CreateAddressAny(),
                            controllerPort,
                            autoDiscoveryControllerNumber,
                            ConfigurationManager.Instance.DeviceLoopAddress(DeviceLoopAddressType.Ip, deviceOffsetForIP, ConfigurationManager.Instance.DeviceLoopID));
                        configurationItems.Add(ConfigurationItem.ConnectionTcp, ipConnectionConfigurationWrite);
                        configurationItems.Add(ConfigurationItem.ConnectionTcpAnyAddress, true);
                    }
                    else
                    {
                        IPConnectionConfiguration ipConnectionConfigurationWrite = new IPConnectionConfiguration(
                            useTCPIP,
                            useAutoDiscovery,
                            address,
                            controllerPort,
                            autoDiscoveryControllerNumber,
                            ConfigurationManager.Instance.DeviceLoopAddress(DeviceLoopAddressType.Ip, deviceOffsetForIP, ConfigurationManager.Instance.DeviceLoopID));
                        configurationItems.Add(ConfigurationItem.ConnectionTcp, ipConnectionConfigurationWrite);
                        configurationItems.Add(ConfigurationItem.ConnectionTcpAnyAddress, false);
                    }

                    if (ConfigurationManager.Instance.DeviceLoopOffsetForIP != deviceOffsetForIP)
                    {
                        configurationItems.Add(ConfigurationItem.DeviceLoopOffsetForIP, deviceOffsetForIP);
                    }

                    if (ConfigurationManager.Instance.PowerSupplyType != powerSupplyTypeWrite)
                    {
                        configurationItems.Add(ConfigurationItem.PowerSupplyType, (int)powerSupplyTypeWrite);
                    }

                    if (ConfigurationManager.Instance.LoggingLevel != loggingLevelWrite)
                    {
                        configurationItems.Add(ConfigurationItem.LoggingLevel, (int)loggingLevelWrite);
                    }

                    if (ConfigurationManager.Instance.OperatingMode != operatingModeWrite)
                    {
                        configurationItems.Add(ConfigurationItem.OperatingMode, (int)operatingModeWrite);
                        resetRequired = true;
                    }

                    if (ConfigurationManager.Instance.AllowReaderLedsToTurnOff != allowReaderLedsToTurnOffWrite)
                    {
                        configurationItems.Add(ConfigurationItem.AllowReaderLedsToTurnOff, allowReaderLedsToTurnOffWrite);
                    }

                    if (syslogServerIPAddress.Equals(ConfigurationManager.Instance.SyslogServerIPAddress) == false)
                    {
                        configurationItems.Add(ConfigurationItem.SyslogServerIPAddress, syslogServerIPAddress);
                    }

                    if (configurationItems.Count > 0)
                    {
                        SystemSettingsApply writeSystemSettingsApply = new SystemSettingsApply();
                        writeSystemSettingsApply.ConfigurationItems = configurationItems;
                        // All changes are applied in one batch, and only when at least one item
                        // was collected.
                        writeSystemSettingsApply.Apply(1000);
                    }

                    if (redirectRefresh)
                    {
                        writeSettingResult.RedirectRefresh = true;
                    }

                    // The client is sent to the posted IP address over HTTP on the posted port,
                    // even when DHCP is on.
                    writeSettingResult.GoToIPAddress = ipAddress.ToString();
                    writeSettingResult.GoToProtocol = "HTTP";
                    writeSettingResult.GoToPort = port;

                    // Only an operating mode change requests a device reset, and this happens
                    // after the other settings have been applied.
                    if (resetRequired)
                    {
                        writeSettingResult.ResetInProgress = true;
                        ShutdownManager.RequestDeviceReset(this);
                    }

                    // Turning the web server off is reported as ServerTerminated so the client
                    // knows the page will stop answering.
                    if (enabled == false)
                    {
                        writeSettingResult.Status = SystemSettingsStatus.ServerTerminated;
                    }
                    else
                    {
                        writeSettingResult.Status = SystemSettingsStatus.Success;
                    }

                    writeSettingResult.Message = "Success";

                    return Converter.Serialize(writeSettingResult);

                default:
                    throw new ArgumentException("DeviceAddressOffset");
            }

            
        }
    }
}
