/*
 * Serves the firmware change message held in FirmwareUpdaterManager.PostFirmwareChangeMessage as a
 * JSON-serialized string in UTF-8, with status 200. The firmware upload view empties that message
 * whenever a new upload starts, so a poll made after that returns an empty string until something
 * sets the message again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.WebServer.Views
{
    public class FirmwareChangeStatus : StrongTypedViewBase
    {
        public FirmwareChangeStatus(
            string viewName, 
            HttpServerMethod requestMethod, 
            string requestUrl,
            byte[] postBody,
            HttpHeader[] requestHeaders,
            RequestParameter[] requestGet,
            RequestParameter[] requestPost,
            ref SessionData session)
            :base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            // Marks the response body as coming from GenerateRaw; Generate only returns an empty
            // string.
            base.CustomResponseBody = true;
        }


        #region overrides of StrongTypedViewBase

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            statusCode = 200;
            return Encoding.UTF8.GetBytes(CodeBetter.Json.Converter.Serialize(FirmwareUpdaterManager.PostFirmwareChangeMessage));
        }

        #endregion
    }
}
