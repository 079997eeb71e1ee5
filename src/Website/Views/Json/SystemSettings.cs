/*
 * JSON shapes used by the system settings page. SystemSettings carries the network, web server,
 * controller connection, door, reader and logging settings as plain values, with addresses as
 * strings. SystemSettingsStatus codes how a change ended, and SystemSettingsResult pairs that code
 * and a message with reset and redirect flags and a target protocol, address and port.
 */
using System;
using System.Xml.Serialization;

namespace Solrovia.Peripheral.Website.Views.Json
{
    public class SystemSettings
    {
        public String MACAddress;

        /// <summary>
        /// The DHCP-prefixed addresses are kept in fields separate from the plain address fields
        /// below.
        /// </summary>
        public Boolean UseDHCP;
        public String DHCPIPAddress;
        public String DHCPSubnetMask;
        public String DHCPDNSServer;
        public String DHCPDefaultGateway;

        public String IPAddress;
        public String SubnetMask;
        public String DNSServer;
        public String DefaultGateway;
        
        // Web server settings
        public Boolean WebServerEnabled;
        public Int32 WebServerPort;
        public String WebServerPassword;

        public Boolean UseDeviceLoop;
        public Boolean UseTCPIP;
        public Boolean UseAutoDiscovery;
        public Int32 AutoDiscoveryControllerNumber;
        public String ControllerIPAddress;
        public Int32 ControllerPortNumber;
        public Int32 DeviceAddress;
        public Int32 PowerSupplyType;
        /// <summary>
        /// An integer rather than an enum; the apply step reads it back as the configuration
        /// LoggingLevel.
        /// </summary>
        public Int32 LoggingLevel;
        /// <summary>
        /// Door settings come as one flag per door, for doors 1 and 2.
        /// </summary>
        public Boolean DegradedModeEnabledDoor1;
        public Boolean DegradedModeEnabledDoor2;
        public Boolean AllowReaderLedsToTurnOff;
        public Int32 OsdpBaudRate;
        public String OsdpSecureChannelBaseKey;
        public Boolean SupervisedInputForEgressDoor1;
        public Boolean SupervisedInputForEgressDoor2;
        public Boolean SamAuthenticationRequired;
        public Boolean BeepReaderWhenCardPresent;
        public String SyslogServerIPAddress;
    }

    /// <summary>
    /// How a settings change ended: saved, saved with the web server stopping, or failed.
    /// </summary>
    public enum SystemSettingsStatus : int
    {
        Success = 0,
        ServerTerminated = 55,
        Error = 999
    }

    public class SystemSettingsResult
    {
        public SystemSettingsStatus Status;
        public String Message;

        /// <summary>
        /// These flags and the GoTo fields travel with the status in a single result object.
        /// </summary>
        public Boolean ResetInProgress;
        public Boolean RedirectRefresh;
        public String GoToProtocol;
        public String GoToIPAddress;
        public Int32 GoToPort;
    }
}
