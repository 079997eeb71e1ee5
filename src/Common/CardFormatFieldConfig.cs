namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Where one field (code, facility or issue) sits in the card data: Offset and Length in
    /// UnitType units, counted from the first bit received. A Length of 0 means the field is absent.
    /// </summary>
    public class CardFormatFieldConfig
    {
        public CardConfigFieldType UnitType { get; set; }

        public int Offset { get; set; }

        public int Length { get; set; }
    }
}
