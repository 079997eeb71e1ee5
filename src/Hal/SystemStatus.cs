using System;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// What the status LED shows. Flags, so several conditions can be held at once; StatusLed
    /// gives a pattern only to the exact values it knows (and to any value holding DctListInvalid).
    /// </summary>
    [Flags]
    public enum SystemStatus
    {
        Okay = 0x0000,
        Incomplete = 0x0001,
        LoaderOpMode = 0x0002,
        Lockdown = 0x0004,
        DctListInvalid = 0x0008,
        OpFwUpdateMode = 0x0010,
        FirmwareUpdating = 0x0020,
        FlashFailure = 0x0040,
        SpiInitializeFailed = 0x0080,
        CommsFault = 0x0100,
        FatalError = 0x0200,
        DataFlashAccessError = 0x0400
    }
}
