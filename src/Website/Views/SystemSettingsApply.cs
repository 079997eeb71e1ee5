/*
 * Applies a batch of settings changes to the shared ConfigurationManager after a delay, then
 * writes the configuration file. A caller fills ConfigurationItems, mapping each ConfigurationItem
 * key to a boxed value, and calls Apply; a one-shot timer then runs requestConfigurationUpdate on
 * a thread-pool thread. All assignments are made inside one ConfigurationChanger scope, and
 * UpdateConfigFile runs only after that scope has closed. The callback disposes the timer as its
 * last step.
 */
using System;
using System.Collections.Generic;

using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Configuration;
using System.Net;

namespace Solrovia.Peripheral.Website.Views
{
    public class SystemSettingsApply
    {
        /// <summary>
        /// Each value must unbox to exactly the type its case casts to; a WebServerPort boxed as a
        /// long, for example, throws InvalidCastException, and then neither the file write nor the
        /// timer disposal runs. Keys with no case are ignored. The dictionary is read when the
        /// timer fires, not when Apply is called.
        /// </summary>
        public Dictionary<ConfigurationItem, Object> ConfigurationItems;

        /// <summary>
        /// Each Apply has its own timer, so overlapping Apply calls all run.
        /// </summary>
        private System.Threading.Timer timer;

        /// <summary>
        /// Does nothing when no items are set; a negative delay is raised to 0, so the update fires
        /// at once.
        /// </summary>
        public void Apply(Int32 delay)
        {
            if (ConfigurationItems == null)
                return;

            if (delay < 0)
                delay = 0;

            // A due time with an infinite period makes the timer fire once.
            timer = new System.Threading.Timer(new System.Threading.TimerCallback(requestConfigurationUpdate), null, delay, System.Threading.Timeout.Infinite);
        }

        private void requestConfigurationUpdate(object state)
        {
            // Every setting is assigned while the changer exists; it is disposed before the file
            // is written below.
            using (ConfigurationManager.ConfigurationChanger changer = ConfigurationManager.Instance.CreateConfigurationChanger())
            {
                // Dictionary keys are unique, so each setting is assigned at most once per run.
                foreach (ConfigurationItem item in ConfigurationItems.Keys)
                {
                    switch (item)
                    {
                        case ConfigurationItem.UseDHCPServer:
                            ConfigurationManager.Instance.UseDHCPServer = (bool)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.SubnetMask:
                            ConfigurationManager.Instance.SubnetMask = (IPAddress)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.IPAddress:
                            ConfigurationManager.Instance.IPAddress = (IPAddress)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.DNSServer:
                            ConfigurationManager.Instance.DNSServer = (IPAddress)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.DefaultGateway:
                            ConfigurationManager.Instance.DefaultGateway = (IPAddress)ConfigurationItems[item];
                            break;
                        // The serial and TCP connection settings are replaced as whole objects,
                        // not field by field.
                        case ConfigurationItem.Connection_Serial:
                            ConfigurationManager.Instance.ConnectionSerial = (SerialConnectionConfiguration)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.WebServerEnabled:
                            ConfigurationManager.Instance.WebServerEnabled = (bool)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.WebServerPort:
                            ConfigurationManager.Instance.WebServerPort = (Int32)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.WebServerPassword:
                            ConfigurationManager.Instance.WebServerPassword = (string)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.UseAutoDiscovery:
                            ConfigurationManager.Instance.UseAutoDiscovery = (bool)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.Connection_TCP:
                            ConfigurationManager.Instance.ConnectionTcp = (IPConnectionConfiguration)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.DeviceAddress:
                            ConfigurationManager.Instance.DeviceAddress = (Int32)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.PowerSupplyType:
                            ConfigurationManager.Instance.PowerSupplyType = (PowerSupplyType)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.Logging:
                            // The settings page stores the level as an int, which unboxes as the
                            // configuration LoggingLevel enum, its underlying type being int.
                            ConfigurationManager.Instance.LoggingLevel = (Configuration.ConfigurationCommon.LoggingLevel)ConfigurationItems[item];
                            break;
                        // This key carries a List of DoorConfigurationItems and sets two flags on
                        // each listed door. For example, entries with LogicalId 0 and 1 update
                        // Doors[0] and Doors[1], each getting both its degraded-memory flag and
                        // its supervised-egress flag.
                        case ConfigurationItem.DegradedMemoryEnabled:
                            {
                                List<DoorConfigurationItems> currentDoorConfigurations = (List<DoorConfigurationItems>)ConfigurationItems[item];
                                foreach (DoorConfigurationItems currentDoorItems in currentDoorConfigurations)
                                {
                                    ConfigurationManager.Instance.Doors[currentDoorItems.LogicalId].DegradedMemoryEnabled = currentDoorItems.DegradedMemoryEnabled;
                                    ConfigurationManager.Instance.Doors[currentDoorItems.LogicalId].IsSupervisedEgress = currentDoorItems.SupervisedInputForEgressDoor;
                                }
                                break;
                            }
                        case ConfigurationItem.AllowReaderLedsToTurnOff:
                            ConfigurationManager.Instance.AllowReaderLedsToTurnOff = (bool)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.OsdpBaudRate:
                            ConfigurationManager.Instance.OsdpBaudRate = (int)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.OsdpSecureChannelBaseKey:
                            ConfigurationManager.Instance.OsdpSecureChannelBaseKey = (string)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.SamAuthenticationRequired:
                            ConfigurationManager.Instance.SamAuthenticationRequired = (bool)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.BeepReaderWhenCardPresent:
                            ConfigurationManager.Instance.BeepReaderWhenCardPresent = (bool)ConfigurationItems[item];
                            break;
                        case ConfigurationItem.SyslogServerIPAddress:
                            ConfigurationManager.Instance.SyslogServerIPAddress = (IPAddress)ConfigurationItems[item];
                            break;
                        default:
                            break;
                    }
                }
            }

            // The file is written once per run, with Upload as the reason, after all assignments
            // are done.
            ConfigurationManager.Instance.UpdateConfigFile(ConfigurationUpdateReason.Upload);
            // The timer has fired its only time, so it is released here.
            timer.Dispose();
        }
    }
}
