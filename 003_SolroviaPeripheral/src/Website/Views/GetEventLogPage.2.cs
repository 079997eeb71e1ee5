using System;
using System.Collections.Generic;

using Solrovia.Peripheral.WebServer;
using Solrovia.Peripheral.Common;
using Solrovia.Configuration;
using CodeBetter.Json;
using Solrovia.Peripheral.Website.Views.Json;

namespace Solrovia.Peripheral.Website.Views
{
    /// <summary>
    /// Returns one page of a single event log as JSON; entries are listed newest first, and each
    /// timestamp and description is URL-encoded.
    /// </summary>
    internal class GetEventLogPage : StrongTypedViewBase
    {
        public GetEventLogPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            CustomResponseBody = true;
        }

        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        /// <summary>
        /// Any failed parameter check returns 500 with an empty body, and so does any exception. A
        /// non-GET request keeps the initial 404.
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            byte[] content = new byte[0];
            int code = 404;

            try
            {
                if (requestMethod == HttpServerMethod.Get)
                {
                    // LogType defaults to Critical. A number outside the enum falls through to the
                    // default case below, which also reads the critical log.
                    string logType = RequestParameter.Get(ref requestGet, "LogType", ((int)ConfigurationCommon.LoggingLevel.Critical).ToString());
                    int logLevel = 0;
                    if (string.IsNullOrEmpty(logType) || !ParseAssistant.TryParse(logType, ref logLevel))
                    {
                        statusCode = 500;
                        return new byte[0];
                    }
                    ConfigurationCommon.LoggingLevel level = (ConfigurationCommon.LoggingLevel)logLevel;
                    
                    string wantedFirstLogPositionStr = RequestParameter.Get(ref requestGet, "FirstLogPosition", "0");
                    int wantedFirstLogPosition = 0;
                    if (string.IsNullOrEmpty(wantedFirstLogPositionStr) || !ParseAssistant.TryParse(wantedFirstLogPositionStr, ref wantedFirstLogPosition))
                    {
                        statusCode = 500;
                        return new byte[0];
                    }
                    // FirstLogPosition is a page number counted back from the newest entry, not an
                    // entry index.
                    if (wantedFirstLogPosition < 0)
                    {
                        statusCode = 500;
                        return new byte[0];
                    }

                    string pageSizeStr = RequestParameter.Get(ref requestGet, "PageSize", "10");
                    int pageSize = 0;
                    if (string.IsNullOrEmpty(pageSizeStr) || !ParseAssistant.TryParse(pageSizeStr, ref pageSize))
                    {
                        statusCode = 500;
                        return new byte[0];
                    }

                    string directionStr = RequestParameter.Get(ref requestGet, "Direction", "0");
                    int direction = 0;
                    if (string.IsNullOrEmpty(directionStr) || !ParseAssistant.TryParse(directionStr, ref direction))
                    {
                        statusCode = 500;
                        return new byte[0];
                    }
                    else if (direction < -1 || direction > 1)
                    {
                        statusCode = 500;
                        return new byte[0];
                          
                    }

                    List<string> log = null;
                    switch (level)
                    { 
                        case ConfigurationCommon.LoggingLevel.Critical:
                            {
                                log = Logger.CriticalLog;
                            }
                            break;
                        case ConfigurationCommon.LoggingLevel.Debug:
                            {
                                log = Logger.DebugLog ;
                            }
                            break;
                        case ConfigurationCommon.LoggingLevel.Error:
                            {
                                log = Logger.ErrorLog ;
                            }
                            break;
                        case ConfigurationCommon.LoggingLevel.TracedComms :
                            {
                                log = Logger.TracedCommsLog;
                            }
                            break;
                        case ConfigurationCommon.LoggingLevel.Warn:
                            {
                                log = Logger.WarnLog;
                            }
                            break;
                        default:
                            {
                                log = Logger.CriticalLog  ;
                            }
                            break;
                    }

                    // A requested page size larger than the log is replaced by 25, not by the log
                    // count. For example, PageSize 50 on a 30-entry log becomes 25.
                    if (pageSize > log.Count)
                    {
                        pageSize = 25;
                    }

                    // The page is moved first, then clamped at 0. If the moved page starts past
                    // the oldest entry, it steps back one page, so paging past the end stays on
                    // the last page.
                    wantedFirstLogPosition += direction;
                    if (wantedFirstLogPosition < 0)
                    {
                        wantedFirstLogPosition = 0;
                    }
                    if (wantedFirstLogPosition * pageSize > log.Count - 1)
                    {
                        wantedFirstLogPosition--;
                    }

                    // Page p starts p*pageSize entries before the newest. With 30 entries,
                    // pageSize 10 and p 1, indexFirst = 29 - 10 = 19.
                    int indexFirst = log.Count - 1 - wantedFirstLogPosition * pageSize;
                    if (indexFirst > log.Count - 1)
                    {
                        indexFirst = log.Count - 1;
                    }
                    else if (indexFirst < 0)
                    {
                        indexFirst = 0;
                    }

                    // The range from indexFirst down to indexLast is inclusive, so a full page
                    // holds pageSize + 1 entries (19 down to 9).
                    int indexLast = indexFirst - pageSize;

                    // When the page would run below index 0, it is pinned to the oldest entries.
                    // With 30 entries and pageSize 10, this gives 10 down to 0.
                    if (indexLast < 0)
                    {
                        indexLast = 0;
                        indexFirst = log.Count <= pageSize ? log.Count - 1 : pageSize;
                        
                    }

                    LogEvents events = new LogEvents();
                    // The reported page number can still be -1 when the log is empty, because of
                    // the step back above, so it is clamped to 0 here.
                    events.PageNumber = wantedFirstLogPosition < 0 ? 0 : wantedFirstLogPosition;

                    for (int i = indexFirst; i >= indexLast; i--)
                    {
                        string eventString = log[i];
                        // Each entry must contain ": ". Without it, IndexOf returns -1, Substring
                        // throws, and the catch turns that into a 500.
                        string timeSpan = eventString.Substring(0, eventString.IndexOf(": "));
                        string description = eventString.Substring(eventString.IndexOf(": ") + 2);
                        events.Events.Add
                        (
                            new LogEvent()
                            {
                                LogPosition = i,
                                TimeSpan = HttpUtility.UrlEncode(timeSpan),
                                Description = HttpUtility.UrlEncode(description)
                            }
                        );
                    }

                    code = 200;

                    content = System.Text.Encoding.UTF8.GetBytes(Converter.Serialize(events));
                }

            }
            catch
            {
                code = 500;
                content = new byte[0];
            }

            statusCode = code;
            return content;
        }
    }
}
