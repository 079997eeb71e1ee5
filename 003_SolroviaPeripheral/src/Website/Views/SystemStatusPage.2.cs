using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.WebServer;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System;
using Solrovia.Peripheral.Website.Views.Json;
using CodeBetter.Json;

namespace Solrovia.Peripheral.Website.Views
{
    // #pagestart#
    // ## System Status
    //
    // Used to get the current status of the system.
    // <br/>
    // <div id="web_api_table_container">
    //
    // ### HTTP address
    //
    //     GET /System_Status
    //
    // ### Returns
    // #### The current version of the system.
    //
    //Field name                              |JSON type|   RAW type      |POST/GET|Description
    //--------------------------------------------|---------|-----------------|--------|-------------
    //ApplicationVersion                          | String  | WORD            | GET| Application software version
    //SolroviaAppConnStat                            | Boolean | BYTE            | GET| true conn else false
    //StatusRS485                                 | Boolean | BYTE            | GET| true conn else false
    //StatusRS485.Stat                          | Boolean | BYTE            | GET| true conn else false
    //StatusRS485.Speed                         | Numeric | BYTE            | GET| 9600,19200,57600,115200 baud rate
    //StatusRS485.ControllerAddress             | String  | WORD            | GET| Device ip address
    //StatusTcpIP                                 | Boolean | BYTE            | GET| true conn else false
    //StatusTcpIP.Stat                            | Boolean | BYTE            | GET| true conn else false
    //StatusTcpIP.DeviceIP                        | String  | WORD            | GET| Device ip address
    //StatusTcpIP.ControllerIP                    | String  | WORD            | GET| Controller ip address
    //StatusTcpIP.ControllerPort                  | Numeric | WORD            | GET| Controller port number
    //SerialNumber                                | String  | WORD            | GET| unique serial number of device
    // </div>
    //
    // #pageend#

    class SystemStatusPage : StrongTypedViewBase
    {
        public SystemStatusPage(string viewName,
                                     HttpServerMethod requestMethod,
                                     string requestUrl,
                                     byte[] postBody,
                                     HttpHeader[] requestHeaders,
                                     RequestParameter[] requestGet,
                                     RequestParameter[] requestPost,
                                     ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            this.CustomResponseBody = true;
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, 
                                        ref System.Collections.Generic.List<string> additionalHeads)
        {
            return String.Empty;
        }

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders,
                                             ref System.Collections.Generic.List<string> additionalHeads)
        {
            bool serialconnectionvalid = false;
            StatusManager.GetStatus("SerialConnectionValid", ref serialconnectionvalid);
            bool tcpIPConnectionValid = false;
            StatusManager.GetStatus("TcpIPConnectionValid", ref tcpIPConnectionValid);
                      

            // Get the data
            string appver = string.Empty;
            ConfigurationManager.GetConfiguration("ApplicationVersion", ref appver);

            string serialnumber = string.Empty;
            ConfigurationManager.GetConfiguration("SerialNumber", ref serialnumber);

            int runningImage = 0;
            ConfigurationManager.GetConfiguration("RunningImage", ref runningImage);
            
            SystemStatus status = new SystemStatus();
            // True when either the serial link or the TCP link is valid.
            status.SolroviaAppConnStat = serialconnectionvalid ? true : tcpIPConnectionValid;

            status.ApplicationVersion = appver;
            status.SerialNumber = serialnumber;
            status.RunningImage = runningImage;
            // Each link status is a one element array to match the JSON shape the page expects.
            status.StatusRS485 = new SystemStatusRS485[1];
            status.StatusRS485[0] = new SystemStatusRS485();
            
            SerialConnectionConfiguration serialData = default(SerialConnectionConfiguration);
            ConfigurationManager.GetConfiguration<SerialConnectionConfiguration>("Connection.Serial", ref serialData);
            
            TcpIPConnectionConfiguration tcpIpData = default(TcpIPConnectionConfiguration);
            // Reads "CurrentConnection.Tcp", the link in use, rather than the configured
            // "Connection.Tcp" shown on the settings page.
            ConfigurationManager.GetConfiguration<TcpIPConnectionConfiguration>("CurrentConnection.Tcp", ref tcpIpData);

            IPAddress IPAddress = null;
            ConfigurationManager.GetConfiguration<IPAddress>("IPAddress", ref IPAddress);

            status.StatusRS485[0].Stat = serialconnectionvalid;
            status.StatusRS485[0].Speed = serialData.BaudRate.ToString();
            // Always empty for the serial link.
            status.StatusRS485[0].ControllerAddress = "";

            status.StatusTcpIP = new SystemStatusTcpIP[1];
            status.StatusTcpIP[0] = new SystemStatusTcpIP();
            status.StatusTcpIP[0].Stat = tcpIPConnectionValid;
            // ToString on a null address throws when the IPAddress entry is missing; nothing
            // catches it here, unlike in the event log page.
            status.StatusTcpIP[0].DeviceIP = IPAddress.ToString();
            status.StatusTcpIP[0].ControllerIP = tcpIpData.ControllerAddress.Address.ToString();
            status.StatusTcpIP[0].ControllerPort = tcpIpData.Port.ToString();

            statusCode = 200;
            return System.Text.Encoding.UTF8.GetBytes(CodeBetter.Json.Converter.Serialize(status));
        }
    }
}
