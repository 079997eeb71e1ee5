namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// A raw card for the raw card data alarm: the number of bits read and the data, first bit
    /// in the most significant bit of Data[0].
    /// </summary>
    public class CardReaderDataSendDataRawConfig
    {
        public int NumberOfBits { get; set; }

        public CardReaderType ReaderType { get; set; }

        public byte[] Data { get; set; }
    }
}
