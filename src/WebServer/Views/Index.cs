/*
 * For GET, builds the main page by joining six view parts in order: page, event log, firmware
 * download, system settings, expansion and black list, each fetched with the body tags passed as
 * delimiters. The three script references are added to the head list whatever the request method.
 * POST gets status 400 and an empty string. Other methods leave statusCode as it was passed in and
 * also return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Solrovia.Peripheral.WebServer.Views
{
    public class Index : StrongTypedViewBase
    {
        public Index(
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
        }

        #region overrides of StrongTypedViewBase

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            StrongTypedViewBase.AddHeadScriptReference(ref additionalHeads, "views/Solrovia.Application.js");
            StrongTypedViewBase.AddHeadScriptReference(ref additionalHeads, "views/Solrovia.Application.SamBlackList.js");
            StrongTypedViewBase.AddHeadScriptReference(ref additionalHeads, "views/Index.js");

            StringBuilder sb = new StringBuilder();
            if (requestMethod == HttpServerMethod.Get)
            {
                string page = string.Empty;

                // Sections appear in the output in the same order as these calls.
                page = base.GetViewPart("IndexPage", "<body>", "</body>");
                sb.Append(page);

                page = base.GetViewPart("IndexEventLog", "<body>", "</body>");
                sb.Append(page);

                page = base.GetViewPart("IndexFirmwareDownload", "<body>", "</body>");
                sb.Append(page);
                    
                page = base.GetViewPart("IndexSystemSettings", "<body>", "</body>");
                sb.Append(page);

                page = base.GetViewPart("IndexExpansionPage", "<body>", "</body>");
                sb.Append(page);

                page = base.GetViewPart("IndexSamBlackList", "<body>", "</body>");
                sb.Append(page);

                statusCode = 200;
            }
            else if (requestMethod == HttpServerMethod.Post)
            {
                // sb is still empty at this point, so a POST gets no page content.
                statusCode = 400;
            }

            return sb.ToString();
        }


        #endregion
    }
}
