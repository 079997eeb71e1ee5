namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The colours of the two-pin status LED.
    /// </summary>
    public enum LedColor
    {
        None,
        Green,
        Red,
        Both
    }
}
