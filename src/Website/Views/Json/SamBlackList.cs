/*
 * JSON form of a SAM blacklist as an array of serial-number and counter-value pairs; the
 * parameterless constructor chains to the two-argument one with zeros.
 */
namespace Solrovia.Peripheral.Website.Views.Json
{
    public class JsonSamBlackList
    {
        public JsonSamBlackListItem[] Items;
    }

    public class JsonSamBlackListItem
    {
        public long SerialNumber;
        public long CounterValue;

        public JsonSamBlackListItem(long serialNumber, long counterValue)
        {
            SerialNumber = serialNumber;
            CounterValue = counterValue;
        }

        public JsonSamBlackListItem() : this(0, 0)
        {

        }
    }
}
