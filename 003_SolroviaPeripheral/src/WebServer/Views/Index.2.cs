using System;
using System.Text;
using System.Collections.Generic;

namespace Solrovia.Peripheral.WebServer.Views
{
    /// <summary>
    /// Builds the main page from the body sections of five sub-views, in a fixed order, under the
    /// two script references.
    /// </summary>
    public class Index : StrongTypedViewBase
    {
        public Index(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {            
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            // The scripts are added for every method, including POST, which gets 400 and an empty
            // body.
            AddHeadScriptReference(ref additionalHeads, "views/Solrovia.Application.js");
            AddHeadScriptReference(ref additionalHeads, "views/Index.js");
            
            StringBuilder sb = new StringBuilder();

            if (requestMethod == HttpServerMethod.Get)
            {
                string content = string.Empty;

                // Each part keeps only the text between <body> and </body> of its view, so the
                // parts can be joined into one page.
                content = GetViewPart("IndexPage", "<body>", "</body>");
                sb.Append(content);

                content = GetViewPart("IndexEventLog", "<body>", "</body>");
                sb.Append(content);

                content = GetViewPart("IndexFirmwareDownload", "<body>", "</body>");
                sb.Append(content);

                content = GetViewPart("IndexSystemSettings", "<body>", "</body>");
                sb.Append(content);

                content = GetViewPart("IndexExpansionPage", "<body>", "</body>");
                sb.Append(content);

                statusCode = 200;
            }
            else if (requestMethod == HttpServerMethod.Post)
            {
                statusCode = 400;
            }

            return sb.ToString();
        }
    }
}
