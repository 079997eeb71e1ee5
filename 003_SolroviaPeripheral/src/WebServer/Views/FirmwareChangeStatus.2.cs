using System;
using System.Collections.Generic;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.WebServer.Views
{
    /// <summary>
    /// Returns the latest post-firmware-change message as JSON, always with status 200 and for any
    /// request method.
    /// </summary>
    public class FirmwareChangeStatus : StrongTypedViewBase
    {
        public FirmwareChangeStatus(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            CustomResponseBody = true;
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            statusCode = 200;
            return System.Text.Encoding.UTF8.GetBytes(CodeBetter.Json.Converter.Serialize(FirmwareUpdaterManager.PostFirmwareChangeMessage));
        }
    }
}
