/*
 * Carries one door's degraded-memory and supervised-egress flags, keyed by its logical id.
 */
using System;

namespace Solrovia.Peripheral.Website
{
    public class DoorConfigurationItems
    {
        public Int32 LogicalId { get; set; }

        public Boolean DegradedMemoryEnabled { get; set; }

        public Boolean SupervisedInputForEgressDoor { get; set; }
    }
}
