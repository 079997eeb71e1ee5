namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The state of the enclosure tamper switch. Neither value is 0xFF, which Pcb keeps for
    /// "not known yet".
    /// </summary>
    public enum TamperStatus
    {
        Open = 0,
        Closed = 1
    }
}
