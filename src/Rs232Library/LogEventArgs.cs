/*
 * Carries one log message string to event handlers; the text is fixed at construction.
 */
using System;

namespace Rs232Library
{
    public class LogEventArgs : EventArgs
    {
        private readonly string message;

        public LogEventArgs(string message)
        {
            this.message = message;
        }

        public string Message
        {
            get { return message; }
        }
    }
}
