using System;

namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Measures the time since it was made or last reset.
    /// </summary>
    public class TimeLimit
    {
        private long start;

        public TimeLimit()
        {
            Reset();
        }

        /// <summary>
        /// Starts measuring again from now.
        /// </summary>
        public void Reset()
        {
            start = Environment.TickCount64;
        }

        /// <summary>
        /// Milliseconds since the last reset.
        /// </summary>
        public long ElapsedTime
        {
            get { return Environment.TickCount64 - start; }
        }
    }
}
