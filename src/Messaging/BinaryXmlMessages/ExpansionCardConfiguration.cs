namespace Solrovia.Peripheral.Messaging.BinaryXmlMessages
{
    /// <summary>
    /// One expansion slot's configuration as the controller sends it
    /// (SetExpansionCardConfigurationCommand): the slot's physical port, the card type and the
    /// port type. The names follow the controller's message schema (element + attribute).
    /// </summary>
    public class ExpansionCardConfiguration
    {
        public ExpansionCardConfigurationPhysicalPort PhysicalPort { get; set; }

        public ExpansionCardConfigurationExpansionCardType CardType { get; set; }

        public ExpansionCardConfigurationPortType PortType { get; set; }
    }

    /// <summary>
    /// The expansion slot; 0 names none.
    /// </summary>
    public enum ExpansionCardConfigurationPhysicalPort
    {
        None = 0,
        Port1 = 1,
        Port2 = 2,
        Port3 = 3,
        Port4 = 4
    }

    /// <summary>
    /// The card the controller expects in a slot; 0 names none.
    /// </summary>
    public enum ExpansionCardConfigurationExpansionCardType
    {
        None = 0,
        CardOfInputs = 1,
        CardOfInputsAndRelayOutputs = 2,
        CardOf8Doors = 3,
        OSDPCardReader = 4,
        Wiegand16InputsAndTTL16OutputDoorCardReader = 5,
        TTL16InputsAndRelayOutputsDoorCardReader = 6,
        Wiegand16InputsAndRelay16OutputDoorCardReader = 7
    }

    /// <summary>
    /// How a slot's card is reached, as the controller numbers it; the settings keep the value as
    /// sent. The program names no port type but the default.
    /// </summary>
    public enum ExpansionCardConfigurationPortType
    {
        None = 0
    }
}
