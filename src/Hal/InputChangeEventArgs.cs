/*
 * Event data carrying four values, highReading, input, trouble and duration, fixed in the
 * constructor and exposed only through read-only getters, so every handler given the same instance
 * sees the same values.
 */
using System;

namespace Solrovia.Peripheral.Hal
{
    public class InputChangeEventArgs : EventArgs
    {
        private readonly int highReading;
        private readonly int input;
        private readonly bool trouble;
        private readonly int duration;

        /// <summary>
        /// Arguments are stored as given, without range or consistency checks.
        /// </summary>
        public InputChangeEventArgs(int highReading, int input, bool trouble, int duration)
        {
            this.highReading = highReading;
            this.input = input;
            this.trouble = trouble;
            this.duration = duration;
        }

        public int HighReading
        {
            get
            {
                return highReading;
            }
        }

        public int Input
        {
            get
            {
                return input;
            }
        }

        public bool Trouble
        {
            get
            {
                return trouble;
            }
        }

        public int Duration
        {
            get
            {
                return duration;
            }
        }
    }
}
