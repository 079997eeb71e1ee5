namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The kinds of card an expansion slot can hold. NoExpansion (0) is an empty or unconfigured
    /// slot. The value is the type code the card gives in its identity.
    /// </summary>
    public enum ExpansionCardType
    {
        NoExpansion = 0,
        CardOfInputs,
        CardOfInputsAndRelayOutputs,
        CardOf8Doors,
        OSDPCardReader,
        Wiegand16InputsAndTTL16OutputDoorCardReader,
        TTL16InputsAndRelayOutputsDoorCardReader,
        Wiegand16InputsAndRelay16OutputDoorCardReader,
        Solrovia8207StarCoupler
    }
}
