using System;
using System.Text;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.WebServer;
using CodeBetter.Json;
using Solrovia.Peripheral.Website.Views.Json;
using System.Collections.Generic;

namespace Solrovia.Peripheral.WebServer.Views
{
    /// <summary>
    /// Represents a page that returns the firmware change status.
    /// </summary>
    public class FirmwareChangeStatus : StrongTypedViewBase
    {
        public FirmwareChangeStatus(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            base.CustomResponseBody = true;
        }

        /// <summary>
        /// Generates a the firmware change message output. This is overridden parent view, so only generateRaw is used
        /// </summary>
        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        /// <summary>
        /// Generates a the firmware change message output.
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            statusCode = 200;
            return Encoding.UTF8.GetBytes(Converter.Serialize(FirmwareUpdaterManager.PostFirmwareChangeMessage));
        }

    }

}
