using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Solrovia.Peripheral.WebServer;

using Solrovia.Peripheral.Common;
using Solrovia.Configuration;

namespace Solrovia.Peripheral.Website.Views
{
    /// <summary>
    /// Sends system information, uptime and all five logs as one plain-text file download. Any
    /// exception gives 500 with an empty body.
    /// </summary>
    internal class GetEventLogAllPage : StrongTypedViewBase
    {
        public GetEventLogAllPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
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
            try
            {
                StringWriter stringWriter = new StringWriter();

                stringWriter.WriteLine("System Status Details");
                Logger.WriteSystemInfo(stringWriter, false);

                stringWriter.WriteLine("System Uptime Details");
                Logger.WriteUptimeInfo(stringWriter);
                
                DumpLog(stringWriter, ConfigurationCommon.LoggingLevel.Critical);
                DumpLog(stringWriter, ConfigurationCommon.LoggingLevel.Debug);
                DumpLog(stringWriter, ConfigurationCommon.LoggingLevel.Error);
                DumpLog(stringWriter, ConfigurationCommon.LoggingLevel.TracedComms);
                DumpLog(stringWriter, ConfigurationCommon.LoggingLevel.Warn);

                byte[] content = System.Text.Encoding.UTF8.GetBytes(stringWriter.ToString());

                // The attachment disposition makes the browser save the text as Device.log instead
                // of showing it.
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Type", "text/plain");
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Disposition", "attachment; filename=\"Device.log\"");         //Name the file.
                // Content-Length is the UTF-8 byte count, not the string length, since multi-byte
                // characters make them differ.
                HttpHeader.Set(ref responseAdditionalHeaders, "Content-Length", content.Length.ToString());

                statusCode = 200;

                return content;
            }
            catch
            {
                statusCode = 500;
                return new byte[0];
            }
        }

        /// <summary>
        /// Writes a titled section for one log, oldest entry first, followed by a blank line. An
        /// empty log is written as "No data".
        /// </summary>
        private static void DumpLog(TextWriter tw, ConfigurationCommon.LoggingLevel level)
        {
            string title = string.Empty;
            List<string> log = null;
            switch (level)
            {
                case ConfigurationCommon.LoggingLevel.Critical:
                    log = Logger.CriticalLog;
                    title = "Critical Log";
                    break;
                case ConfigurationCommon.LoggingLevel.Debug:
                    log = Logger.DebugLog;
                    title = "Debug Log";
                    break;
                case ConfigurationCommon.LoggingLevel.Error:
                    log = Logger.ErrorLog;
                    title = "Error Log";
                    break;
                case ConfigurationCommon.LoggingLevel.TracedComms:
                    log = Logger.TracedCommsLog;
                    title = "Traced Commands Log";
                    break;
                case ConfigurationCommon.LoggingLevel.Warn:
                    log = Logger.WarnLog;
                    title = "Warning Log";
                    break;
                // Unknown levels write nothing at all, not even a title.
                default:
                    return;     //Do not do anything for unknown types
            }

            tw.WriteLine("Details for: " + title);
            if (log.Count == 0)
            {
                tw.WriteLine("   No data");
            }
            else
            {
                // The count is read once, so entries added during the dump are left out of this
                // section.
                int count = log.Count;
                for (int i = 0; i < count; i++)
                {
                    tw.WriteLine(log[i]);
                }
            }

            tw.WriteLine("");
        }
    }
}
