/*
 * Answers a GET for one page of an in-memory log as UTF-8 JSON. The query picks the log, a page
 * position, a page size and a step of -1, 0 or 1 from that position. The position is stepped and
 * clamped, then turned into a descending run of list indexes that starts at the log's highest
 * index, so page 0 holds the last entries in the list. Each entry is split into a time stamp and a
 * description, and both are URL-encoded. Bad parameters and any exception give status 500 with an
 * empty body, and other methods get 404.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Solrovia.Configuration.ConfigurationCommon;
using Solrovia.Peripheral.Common;
using CodeBetter.Json;
using Solrovia.Peripheral.Website.Views.Json;
using Solrovia.Peripheral.WebServer;

namespace Solrovia.Peripheral.Website.Views
{
    internal class GetEventLogPage : StrongTypedViewBase
    {
        public GetEventLogPage(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost,ref session)
        {
            CustomResponseBody = true;
        }

        /// <summary>
        /// Returns an empty string; this page's body is built as bytes by GenerateRaw.
        /// </summary>
        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            const String attributeNameLogType = "LogType";
            const String attributeNameFirstLogPosition = "FirstLogPosition";
            const String attributeNamePageSize = "PageSize";
            const String attributeNameDirection = "Direction";

            try 
            {
	            if (requestMethod == HttpServerMethod.Get)
	            {
	                // Parse query string parameters...

                    String logTypeString = RequestParameter.Get(ref requestGet, attributeNameLogType, 0.ToString());
                    // Each parameter is read as text and parsed as an integer; an empty value or
                    // text that does not parse ends the request with 500.
                    Int32 logTypeValue = 0;
                    if (string.IsNullOrEmpty(logTypeString) || !ParseAssistant.TryParse(logTypeString, out logTypeValue))
                    {
                        statusCode = (int)HttpStatusCode.InternalServerError;
                        return new Byte[0];
                    }

                    // The integer is cast with no range check, so a value matching no case below
                    // reads the critical log.
                    LoggingLevel logType = (LoggingLevel)logTypeValue;

                    String firstLogPositionString = RequestParameter.Get(ref requestGet, attributeNameFirstLogPosition, 0.ToString());
                    Int32 firstLogPosition = 0;
                    if (string.IsNullOrEmpty(firstLogPositionString) || !ParseAssistant.TryParse(firstLogPositionString, out firstLogPosition))
                    {
                        statusCode = (int)HttpStatusCode.InternalServerError;
                        return new Byte[0];
                    }
                    // Page positions count from 0 at the highest list index; negative positions
                    // are rejected.
                    if (firstLogPosition < 0)
                    {
                        statusCode = (int)HttpStatusCode.InternalServerError;
                        return new Byte[0];
                    }

                    String pageSizeString = RequestParameter.Get(ref requestGet, attributeNamePageSize, 10.ToString());
                    Int32 pageSize = 0;
                    if (string.IsNullOrEmpty(pageSizeString) || !ParseAssistant.TryParse(pageSizeString, out pageSize))
                    {
                        statusCode = (int)HttpStatusCode.InternalServerError;
                        return new Byte[0];
                    }

                    String directionString = RequestParameter.Get(ref requestGet, attributeNameDirection, 0.ToString());
                    Int32 direction = 0;
                    if (string.IsNullOrEmpty(directionString) || !ParseAssistant.TryParse(directionString, out direction))
                    {
                        statusCode = (int)HttpStatusCode.InternalServerError;
                        return new Byte[0];
                    }
                    // The step moves one page: -1 toward the highest indexes, 1 toward index 0,
                    // and 0 keeps the position.
                    if ((direction < -1) || (direction > 1))
                    {
                        statusCode = (int)HttpStatusCode.InternalServerError;
                        return new Byte[0];
                    }

                    // Get event log items...

                    List<String> logItems = null;
                    // Trace selects the traced communications log rather than a log named after
                    // the level.
                    switch (logType)
                    {
                        case LoggingLevel.Critical:
                            {
                                logItems = Logger.CriticalLog;
                                break;
                            }
                        case LoggingLevel.Debug:
                            {
                                logItems = Logger.DebugLog;
                                break;
                            }
                        case LoggingLevel.Error:
                            {
                                logItems = Logger.ErrorLog;
                                break;
                            }
                        case LoggingLevel.Trace:
                            {
                                logItems = Logger.TracedCommsLog;
                                break;
                            }
                        case LoggingLevel.Warn:
                            {
                                logItems = Logger.WarnLog;
                                break;
                            }
                        default:
                            {
                                logItems = Logger.CriticalLog;
                                break;
                            }
                    }

                    if (pageSize > logItems.Count)
		            {
		                pageSize = 25;
		            }

                    // Example with 30 entries and a page size of 10: position 2 with direction 1
                    // becomes 3.
                    firstLogPosition += direction;
                    if (firstLogPosition < 0)
                    {
                        firstLogPosition = 0;
                    }
                    // Continuing the example, 3 * 10 = 30 is past the last index 29, so the
                    // position goes back to 2; only one step back is made.
                    if ((firstLogPosition * pageSize) > (logItems.Count - 1))
                    {
                        firstLogPosition -= 1;
                    }
                    // Continuing the example, 29 - 2 * 10 = 9, so the page starts at index 9.
                    Int32 firstEventLogItemIndex = (logItems.Count - 1) - (firstLogPosition * pageSize);
                    if (firstEventLogItemIndex > (logItems.Count - 1))
                    {
                        firstEventLogItemIndex = logItems.Count - 1;
                    }
                    else if (firstEventLogItemIndex < 0)
                    {
                        firstEventLogItemIndex = 0;
                    }

                    // Here 9 - 10 + 1 = 0, so the page runs from index 9 down to index 0.
                    Int32 lastEventLogItemIndex = firstEventLogItemIndex - pageSize + 1;
                    // Near the oldest end the page restarts from index pageSize - 1, or from the
                    // last entry when the log is not longer than one page.
                    if (lastEventLogItemIndex < 0)
                    {
                        lastEventLogItemIndex = 0;
                        firstEventLogItemIndex = logItems.Count <= pageSize ? (logItems.Count - 1) : pageSize - 1;
                    }

                    // Construct response...

                    LogEvents logEvents = new LogEvents();
                    // With an empty log the checks above leave the position at -1 and the first
                    // index at -1, so the loop below runs no times and page 0 is sent with no
                    // events.
                    logEvents.PageNumber = firstLogPosition < 0 ? 0 : firstLogPosition;

                    // The loop includes both bounds, so a page holds pageSize entries. Example:
                    // 19 down to 10 is 10 entries.
                    for (Int32 index = firstEventLogItemIndex; index >= lastEventLogItemIndex; index--)
                    {
                        String logItem = logItems[index];

                        // The split is at the first ": ", so "a: b: c" gives the time stamp "a"
                        // and the description "b: c". An entry without ": " makes Substring throw,
                        // which the catch turns into 500.
                        String logItemSubstringTimeStamp = logItem.Substring(0, logItem.IndexOf(": "));
                        String logItemSubstringEvent = logItem.Substring(logItem.IndexOf(": ") + 2);

                        LogEvent logEvent = new LogEvent();

                        logEvent.LogPosition = index;
                        // The TimeSpan field carries the time stamp text, URL-encoded like the
                        // description before JSON serialization.
                        logEvent.TimeSpan = HttpUtility.UrlEncode(logItemSubstringTimeStamp);
                        logEvent.Description = HttpUtility.UrlEncode(logItemSubstringEvent);

                        logEvents.Events.Add(logEvent);
                    }
                    statusCode = (int)HttpStatusCode.OK;

                    return Encoding.UTF8.GetBytes(Converter.Serialize(logEvents));
	            }

	            // Any method other than GET reaches this point.
	            statusCode = (int)HttpStatusCode.NotFound;
	            return new Byte[0];
	        }
            catch
	        {
                // Every exception lands here, including a log entry that has no separator.
                statusCode = (int)HttpStatusCode.InternalServerError;
                return new Byte[0];
	        }
        }
    }
}
