using System;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// An access granted while the controller was offline, kept until it can be sent.
    /// </summary>
    public class AccessPointEventRecordBase
    {
        public CardReaderPortType ReaderNumber { get; set; }

        public DateTime AccessDateTime { get; set; }
    }

    /// <summary>
    /// An offline access by a decoded card.
    /// </summary>
    public class AccessPointEventRecordLegacy : AccessPointEventRecordBase
    {
        public byte[] Code { get; set; }

        public byte[] Issue { get; set; }

        public byte[] Facility { get; set; }
    }

    /// <summary>
    /// An offline access by a raw card.
    /// </summary>
    public class AccessPointEventRecordRaw : AccessPointEventRecordBase
    {
        public int CardLength { get; set; }

        public byte[] CardData { get; set; }
    }
}
