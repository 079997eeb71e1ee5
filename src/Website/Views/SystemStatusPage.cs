/*
 * Answers a status request with a JSON SystemStatus built from StatusManager,
 * ConfigurationManager, the card reader manager and the SD card check, encoded as UTF-8 with
 * status 200. The three connection flags are read once at the start and reused, so the overall
 * flag and the per-link entries come from the same reading. Any exception while gathering or
 * serializing is logged and becomes a 500 with an empty body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Solrovia.Peripheral.WebServer;
using System.Net;
using Solrovia.Peripheral.Website.Views.Json;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Status;

namespace Solrovia.Peripheral.Website.Views
{
    // Inside the namespace, so the alias is found before the namespace Solrovia.Configuration.
    using Configuration = Solrovia.Peripheral.Common.Configuration;

    internal class SystemStatusPage : StrongTypedViewBase
    {
        public SystemStatusPage(
            string viewName,
            HttpServerMethod requestMethod,
            string requestUrl,
            byte[] postBody,
            HttpHeader[] requestHeaders,
            RequestParameter[] requestGet,
            RequestParameter[] requestPost,
            ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            base.CustomResponseBody = true;
        }

        #region Overrides of StrongTypedViewBase

        public override string Generate(
            ref int statusCode,
            ref HttpHeader[] responseAdditionalHeaders,
            ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        public override byte[] GenerateRaw(
            ref int statusCode,
            ref HttpHeader[] responseAdditionalHeaders,
            ref List<string> additionalHeads)
        {
            try
            {
                // The overall connection flag below is true when at least one of serial, TCP or
                // UDP is valid. For example, serial down and TCP up still reports connected.
                bool isSerialValid = StatusManager.Instance.Device.SerialConnectionValid;
                bool isTcpIPValid = StatusManager.Instance.Device.TcpIPConnectionValid;
                bool isUdpIPValid = StatusManager.Instance.Device.UdpIPConnectionValid;

                // A missing serial number is sent as an empty string rather than null.
                string serialNumber = Configuration.ConfigurationManager.Instance.SerialNumber;
                if (serialNumber == null)
                {
                    serialNumber = string.Empty;
                }
                
                var result = new SystemStatus
                {
                    DeviceAddress = Configuration.ConfigurationManager.Instance.DeviceAddress,
                    SolroviaAppConnStat = (isSerialValid || isTcpIPValid || isUdpIPValid) ? true : false,
                    BootloaderVersion = Configuration.ConfigurationManager.Instance.BootloaderVersion,
                    ApplicationVersion = Configuration.ConfigurationManager.Instance.ApplicationVersion,
                    BuildNumber = Configuration.ConfigurationManager.Instance.BuildNumber.ToString(),
                    SerialNumber = serialNumber,
                    RunningImage = (int)Configuration.ConfigurationManager.Instance.RunningImage,
                    StatusRS485 = new SystemStatusRS485[1],
                };

                // Serial Connection
                result.StatusRS485[0] = new SystemStatusRS485();

                SerialConnectionConfiguration serialConfig = Configuration.ConfigurationManager.Instance.ConnectionSerial;

                result.StatusRS485[0].Stat = isSerialValid;
                if (serialConfig != null)
                {
                    // Speed is the configured baud rate as text, or "Not assigned" when there is
                    // no serial configuration. ControllerAddress is always sent empty.
                    result.StatusRS485[0].Speed = serialConfig.BaudRate.ToString();
                }
                else
                {
                    result.StatusRS485[0].Speed = "Not assigned";
                }
                result.StatusRS485[0].ControllerAddress = "";
                // IP Connection
                result.StatusIP = new SystemStatusIP[2];
                result.StatusIP[0] = new SystemStatusIP();
                result.StatusIP[1] = new SystemStatusIP();

                // Tcp Connection
                IPConnectionConfiguration ipConfig = StatusManager.Instance.Device.CurrentConnectionTcp;
                result.StatusIP[0].Stat = isTcpIPValid; // lets base the status of the host ready state
                result.StatusIP[0].DeviceIP = Configuration.ConfigurationManager.Instance.IPAddress.ToString();
                // Controller IP and port come from the current TCP connection in StatusManager,
                // while the device IP comes from ConfigurationManager. With no current connection
                // the entry shows "Not assigned" and an empty port.
                if (ipConfig != null)
                {
                    result.StatusIP[0].ControllerIP = ipConfig.ControllerAddress.Address.ToString();
                    result.StatusIP[0].ControllerPort = ipConfig.Port.ToString();
                }
                else
                {
                    result.StatusIP[0].ControllerIP = "Not assigned";
                    result.StatusIP[0].ControllerPort = "";
                }

                // Udp Connection
                result.StatusIP[1].Stat = isUdpIPValid; // lets base the status of the host ready state
                // The UDP entry copies the device IP, controller IP and port from the TCP entry,
                // so only its Stat reflects the UDP link itself.
                result.StatusIP[1].DeviceIP = result.StatusIP[0].DeviceIP;
                result.StatusIP[1].ControllerIP = result.StatusIP[0].ControllerIP;
                result.StatusIP[1].ControllerPort = result.StatusIP[0].ControllerPort;

                result.CardsCount = CardReader.CardReaderManager.Instance.CountCardholder();

                // SDCard is sent as a display string rather than a boolean.
                if (SDCardLocations.IsSDCardMounted())
                {
                    result.SDCard = "SD Card Installed";
                }
                else
                {
                    result.SDCard = "SD Card Not Installed";
                }

                statusCode = (int)HttpStatusCode.OK;
                return Encoding.UTF8.GetBytes(CodeBetter.Json.Converter.Serialize(result));
            }
            catch (Exception ex)
            {
                // After logging, control falls through to the 500 response below; the success path
                // has already returned before this point.
                Logger.LogErrorMessage(LoggerClassPrefixes.Website, () => string.Format("WEB: Unable to create device status response. {0}", ex.Message));
            }

            statusCode = (int)HttpStatusCode.InternalServerError;
            return new byte[0];
        }

        #endregion
    }
}
