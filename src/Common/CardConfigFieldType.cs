namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Unit of the offset and length of a card format field.
    /// </summary>
    public enum CardConfigFieldType
    {
        Bits = 0
    }
}
