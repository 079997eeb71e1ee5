namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The controller's degraded memory command: the action flags and the card(s) it names
    /// (code 5 bytes, facility 2 bytes, issue 1 byte). SecondCard is the end of a range.
    /// </summary>
    public class ReaderDegradedMemoryConfig
    {
        public bool MasterCardStore { get; set; }

        public bool AddCode { get; set; }

        public bool ModifyFacility { get; set; }

        public bool CardRange { get; set; }

        public ReaderDegradedCardRecord FirstCard { get; set; }

        public ReaderDegradedCardRecord SecondCard { get; set; }
    }
}
