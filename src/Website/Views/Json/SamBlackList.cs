namespace Solrovia.Peripheral.Website.Views.Json
{
    /// <summary>
    /// JSON wrapper for the card blacklist.
    /// </summary>
    public class JsonSamBlackList
    {
        public JasonSamBlackListItem[] Items;
    }

    public class JasonSamBlackListItem
    {
        public long SerialNumber;
        public long CounterValue;

        public JasonSamBlackListItem(long serialNumber, long counterValue)
        {
            SerialNumber = serialNumber;
            CounterValue = counterValue;
        }

        /// <summary>
        /// A parameterless constructor so JSON deserialization can create items.
        /// </summary>
        public JasonSamBlackListItem() : this(0, 0)
        {

        }
    }
}
