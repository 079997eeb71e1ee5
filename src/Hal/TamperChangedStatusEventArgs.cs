/*
 * Carries one tamper flag, fixed at construction, as event data for handlers of tamper status
 * changes.
 */
using System;

namespace Solrovia.Peripheral.Hal
{
    public class TamperChangedStatusEventArgs : EventArgs
    {
        private readonly bool tamper;

        public TamperChangedStatusEventArgs(bool tamper)
        {
            this.tamper = tamper;
        }

        public bool Tamper
        {
            get { return tamper; }
        }
    }
}
