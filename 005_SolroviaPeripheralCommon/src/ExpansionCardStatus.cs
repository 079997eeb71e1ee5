namespace Solrovia.Peripheral.Common
{
    using System;

    /// <summary>
    /// An expansion slot's status as reported to the controller: the card's own status byte
    /// (the bits of Hal's ExpansionCardStatusByte), or NotFitted when the slot holds no card.
    /// </summary>
    [Flags]
    public enum ExpansionCardStatus
    {
        Online = 0x00,
        StatusLedIsGood = 0x01,
        ConfigValid = 0x02,
        PowerOnSelfTestPass = 0x04,
        InvalidData = 0x08,
        TamperActive = 0x10,
        FuseBlown = 0x20,
        BootloaderReady = 0x40,
        DeviceRestarted = 0x80,
        NotFitted = 0x100
    }
}
