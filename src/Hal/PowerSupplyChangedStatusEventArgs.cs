/*
 * Carries a power-supply status as event data; the status is set once in the constructor and only
 * read afterwards.
 */
using System;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Event data for charge status changed event.
    /// </summary>
    public class PowerSupplyChangedStatusEventArgs : EventArgs
    {
        private readonly PowerSupplyStatus status;

        public PowerSupplyChangedStatusEventArgs(PowerSupplyStatus status)
        {
            this.status = status;
        }

        public PowerSupplyStatus Status
        {
            get { return status; }
        }
    }
}
