using System;
using System.Collections.Generic;
using System.Text;
using Solrovia.Peripheral.WebServer;

namespace Solrovia.Peripheral.WebServer.Views
{
	/// <summary>
	/// Represents the Index page.
	/// </summary>
	public class Index : StrongTypedViewBase
	{
		public Index(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet,RequestParameter[] requestPost,  ref SessionData session) :
			base(viewName,requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session) 
		{}

		public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
		{
            AddHeadScriptReference(ref additionalHeads, "views/Solrovia.Application.js");
            AddHeadScriptReference(ref additionalHeads, "views/Index.js");
			
			StringBuilder result = new StringBuilder();
			
            switch (requestMethod)
			{
                case HttpServerMethod.GET:
                    string content = string.Empty; 

                    content = GetViewPart("IndexPage", "<body>", "</body>");
                    result.Append(content);

                    content = GetViewPart("IndexEventLog", "<body>", "</body>");
                    result.Append(content);

                    content = GetViewPart("IndexFirmwareDownload", "<body>", "</body>");
                    result.Append(content);

                    content = GetViewPart("IndexSystemSettings", "<body>", "</body>");
                    result.Append(content);

                    content = GetViewPart("IndexExpansionPage", "<body>", "</body>");
                    result.Append(content);

                    statusCode = 200;
                    break;
                case HttpServerMethod.POST:

                    statusCode = 400;
					break;
                default:
					break;
			}

			return result.ToString();	

		}
	}
}
