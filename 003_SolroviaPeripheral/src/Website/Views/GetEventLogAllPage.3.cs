using System.Collections.Generic;
using Solrovia.Peripheral.Common;
using System.Text;
using Solrovia.Peripheral.WebServer;
using System.IO;

namespace Solrovia.Peripheral.Website.Views
{
    // #pagestart#
    // ## Event Log All
    //
    // Used to get the current Event logs of the system.
    // <br/>
    // <div id="web_api_table_container">
    //
    // ### HTTP address
    //
    //     GET /Eventlog_All
    //
    // ### Returns
    //
    // A plain text attachment (Device.log) holding the system details, the uptime details
    // and the critical, debug, error, traced commands and warning logs.
    // </div>
    //
    // #pageend#
    class GetEventLogAllPage: StrongTypedViewBase
    {
        public GetEventLogAllPage(string viewName,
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
            return string.Empty;
        }

        /// <summary>
        /// Any exception while building the log gives status 500 with an empty body and no
        /// attachment headers.
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders,
                                        ref System.Collections.Generic.List<string> additionalHeads)
        {
            byte[] body;
            try
            {           
                StringWriter stw = new StringWriter();
                stw.WriteLine("System Status Details");
                Logger.WriteSystemInfo(stw, false);                
                stw.WriteLine("System Uptime Details");
                Logger.WriteUptimeInfo(stw); 

                // Sections are written in this fixed order, not in order of severity.
                DumpLog(stw, LoggingLevel.Critical);
                DumpLog(stw, LoggingLevel.Debug);
                DumpLog(stw, LoggingLevel.Error);
                DumpLog(stw, LoggingLevel.TraceCommands);
                DumpLog(stw, LoggingLevel.Warning);

                body = System.Text.Encoding.UTF8.GetBytes(stw.ToString());

                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Type", "text/plain");
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Disposition", "attachment; filename=\"Device.log\"");
                // Set from the encoded byte count, not the string length, because UTF-8 can use
                // more than one byte per character.
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Length", body.Length.ToString());
                statusCode = 200;
            }
            catch
            {
                statusCode = 500;
                body = new byte[0];
            }
            
            return body;
        }

        /// <summary>
        /// Writes one titled section per log; levels with no log here are skipped without output.
        /// Each section ends with a blank line.
        /// </summary>
        private static void DumpLog(TextWriter tw, LoggingLevel level)
        {
            string logname = string.Empty;
            List<LogEntry> entries = null;
            switch (level)
            {
                case LoggingLevel.Critical:
                    entries = Logger.CriticalLog;
                    logname = "Critical Log";
                    break;
                case LoggingLevel.Debug:
                    entries = Logger.DebugLog;
                    logname = "Debug Log";
                    break;
                case LoggingLevel.Error:
                    entries = Logger.ErrorLog;
                    logname = "Error Log";
                    break;
                case LoggingLevel.TraceCommands:
                    entries = Logger.TracedCommsLog;
                    logname = "Traced Commands Log";
                    break;
                case LoggingLevel.Warning:
                    entries = Logger.WarnLog;
                    logname = "Warning Log";
                    break;
                default:
                    return;
            }

            tw.WriteLine(string.Concat("Details for: ", logname));
            if (entries.Count == 0)
            {
                tw.WriteLine("   No data");
            }
            else
            {
                // The count is read once, so entries added while writing are left out of this
                // dump.
                int count = entries.Count;
                for (int iLoop = 0; iLoop < count; iLoop++)
                {
                    tw.WriteLine(entries[iLoop].ToString());
                }
            }
            tw.WriteLine("");
        }
    }
}
