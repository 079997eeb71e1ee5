namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The controller's notify-reader command: the security level to show, at each reader whose
    /// bit is set in Readers (bit 0 = reader 1).
    /// </summary>
    public class CardReaderDisplaySecurityLevelConfig
    {
        public byte Readers { get; set; }

        public byte SecurityLevel { get; set; }
    }
}
