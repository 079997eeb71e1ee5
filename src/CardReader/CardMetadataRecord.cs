using System;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// What the degraded memory keeps with each card: when it was added or loaded, whether it
    /// still has to be written to flash, and its slot.
    /// </summary>
    public class CardMetadataRecord
    {
        public DateTime LastUsed { get; set; }

        public bool NewCard { get; set; }

        public int PageNumber { get; set; }
    }
}
