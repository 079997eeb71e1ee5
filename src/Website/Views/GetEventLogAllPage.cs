/*
 * Builds a plain-text log file for download. GenerateRaw writes system information, uptime
 * information and five logs into one StringWriter, then returns the text as UTF-8 bytes, with
 * headers that ask the browser to save it as Device.log. DumpLog picks one log list by level and
 * writes a title, then each entry on its own line, then a blank line. The logs appear in the order
 * of the DumpLog calls, not by severity.
 */
using System;
using Solrovia.Peripheral.WebServer;
using System.Collections.Generic;
using System.Text;

using Solrovia.Peripheral.Common;
using System.IO;

using Solrovia.Configuration.ConfigurationCommon;

namespace Solrovia.Peripheral.Website.Views
{
	internal class GetEventLogAllPage : StrongTypedViewBase
	{
		public GetEventLogAllPage(string viewName, HttpServerMethod requestMethod,
									  string requestUrl, byte[] postBody,
									  HttpHeader[] requestHeaders, RequestParameter[] requestGet,
									  RequestParameter[] requestPost,
									  ref SessionData session)
			: base(viewName, requestMethod, requestUrl, postBody, requestHeaders,
				   requestGet, requestPost, ref session)
		{
			// Use the GenerateRaw() method of this generatern
			CustomResponseBody = true;
		}

		public override string Generate(
			ref int statusCode,
			ref HttpHeader[] responseAdditionalHeaders,
			ref List<string> additionalHeads)
		{
			// As this is an AJAX method, we dont want any headers returned
			return string.Empty;
		}

        /// <summary>
        /// Generates a raw text response containing logging information
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            StringWriter tw;
            byte[] response;
            byte[] logContent;

            // Get the current console contenets
            try
            {
                // Everything up to the status assignment runs inside the try, so any exception
                // from the Logger calls, the encoding or the header setting gives status 500 with
                // an empty body.
                tw = new StringWriter();
                tw.WriteLine("System Status Details");
                Logger.WriteSystemInfo(tw, false);
                tw.WriteLine("System Uptime Details");
                Logger.WriteUptimeInfo(tw);

                // Each call appends one section, so the order of these calls fixes the order of
                // the sections in the file.
                DumpLog(tw, LoggingLevel.Critical);
                DumpLog(tw, LoggingLevel.Debug);
                DumpLog(tw, LoggingLevel.Error);
                DumpLog(tw, LoggingLevel.TracedComms);
                DumpLog(tw, LoggingLevel.Warning);

                /* Get the string as a array of bytes */
                logContent = Encoding.UTF8.GetBytes(tw.ToString());
            
                /* Set the headers */
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Type",
                                "text/plain");
                // Marking the body as an attachment makes a browser save it as Device.log instead
                // of showing it.
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Disposition",
                               "attachment; filename=\"Device.log\"");
                // The length is the byte count of the UTF-8 text, which differs from its character
                // count when entries hold non-ASCII characters.
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Length",
                                logContent.Length.ToString());
                /* Set the return status code */
                statusCode = 200;

                response = logContent;
            }
            catch
            {
                statusCode = 500;
                response = new byte[0];
            }

            return response;
            
        }

        /// <summary>
        /// Writes one log section to tw. A level not handled by the switch returns before anything
        /// is written, so no title appears for it.
        /// </summary>
        static void DumpLog(TextWriter tw, LoggingLevel level)
        {
            string title = string.Empty;
            List<string> entries = null;
            string entry;
            int i;
            // Get the correct log information
            switch (level)
            {
                case LoggingLevel.Critical:
                    entries = Solrovia.Peripheral.Common.Logger.CriticalLog;
                    title = "Critical Log";
                    break;
                case LoggingLevel.Debug:
                    entries = Solrovia.Peripheral.Common.Logger.DebugLog;
                    title = "Debug Log";
                    break;
                case LoggingLevel.Error:
                    entries = Solrovia.Peripheral.Common.Logger.ErrorLog;
                    title = "Error Log";
                    break;
                case LoggingLevel.TracedComms:
                    entries = Solrovia.Peripheral.Common.Logger.TracedCommsLog;
                    title = "Traced Commands Log";
                    break;
                case LoggingLevel.Warning:
                    entries = Solrovia.Peripheral.Common.Logger.WarnLog;
                    title = "Warning Log";
                    break;

                default:
                    return;
            }
            tw.WriteLine("Details for: " + title);
            // An empty list still gets its title and a "No data" line, so each requested section
            // is visible in the file.
            if (entries.Count == 0)
                tw.WriteLine("   No data");
            else
            {
                // The count is read once before the loop, so any entries added to the list while
                // it is being written are left out of this dump.
                int count = entries.Count;
                for (i = 0; i < count; i++)
                {
                    entry = entries[i];
                    tw.WriteLine(entry);
                }
            }
            // The blank line separates this section from the next one.
            tw.WriteLine("");
 
        }
	}
}
