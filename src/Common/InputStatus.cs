namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// State of an input point. Closed is the secure (inactive) state and Open the active one;
    /// the card reader manager names them Off and On. Tamper, ShortCircuit and OpenCircuit are the
    /// supervised line faults.
    /// </summary>
    public enum InputStatus
    {
        Off = 0,
        On = 1,
        Tamper = 2,
        ShortCircuit = 3,
        OpenCircuit = 4,

        Closed = Off,
        Open = On
    }
}
