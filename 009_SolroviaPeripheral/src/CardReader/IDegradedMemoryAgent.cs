using System;
using System.Collections.Generic;
using Solrovia.Peripheral.AccessControl;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The degraded (offline) card memory: the cards that may enter while the controller is
    /// away, plus the reader settings and master cards kept with them in data flash.
    /// </summary>
    public interface IDegradedMemoryAgent : IDisposable
    {
        event EventHandler<EventArgs> CardLoadingFinished;

        event EventHandler<EventArgs> RequestReadersConfiguration;

        object CardsLock { get; }

        Dictionary<byte[], CardMetadataRecord> Cards { get; }

        ReaderInitializationConfig Reader1InitializationConfig { get; set; }

        AccessPointFormatConfig[] Reader1AccessPointFormatConfig { get; set; }

        ReaderInitializationConfig Reader2InitializationConfig { get; set; }

        AccessPointFormatConfig[] Reader2AccessPointFormatConfig { get; set; }

        AccessPointLegacyCardRecord Reader1MasterCard { get; }

        void SetReader1MasterCard(byte[] code, byte[] issue, byte[] facility);

        AccessPointLegacyCardRecord Reader2MasterCard { get; }

        void SetReader2MasterCard(byte[] code, byte[] issue, byte[] facility);

        bool DegradedMemoryOffline { get; }

        bool LoadingFinish { get; }

        int ActiveCards { get; }

        int CorruptedPages { get; }

        DegradedMemoryAgentResultCode CardExists(byte[] cardData, int cardLength, out int pageIndex);

        DegradedMemoryAgentResultCode ProcessCommand(DegradedMemoryAgentCommand method);

        DegradedMemoryAgentResultCode AddCard(byte[] cardData, int cardLength);

        DegradedMemoryAgentResultCode DeleteCard(byte[] cardData, int cardLength);

        DegradedMemoryAgentResultCode DeleteAll();
    }
}
