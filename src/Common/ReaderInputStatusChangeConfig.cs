namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The four door inputs of a reader for the reader input change alarm.
    /// </summary>
    public class ReaderInputStatusChangeConfig
    {
        public CardReaderType ReaderType { get; set; }

        public InputStatus ContactState { get; set; }

        public InputStatus EgressState { get; set; }

        public InputStatus StrikeState { get; set; }

        public InputStatus SpareState { get; set; }
    }
}
