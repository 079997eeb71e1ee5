namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// One data flash page of the degraded memory (264 bytes).
    /// </summary>
    public interface IDegradedMemoryRecord
    {
        /// <summary>
        /// Reads the record from a page; false (record unchanged) when the page is blank, erased or
        /// not a valid record of this kind.
        /// </summary>
        bool Deserialize(byte[] pageData);
    }
}
