/*
 * JSON page of log events: the page number and its entries, highest list index first.
 */
using System;
using System.Collections.Generic;

namespace Solrovia.Peripheral.Website.Views.Json
{
    public class LogEvents
    {
        public Int32 PageNumber;
        public List<LogEvent> Events = new List<LogEvent>();
    }

    public class LogEvent
    {
        public Int32 LogPosition;
        public string TimeSpan;
        public string Description;
    }
}
