namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    using System;

    /// <summary>
    /// The function codes of the commands a controller sends to one device. Every value is
    /// distinct, as CommandProcessor switches on them.
    /// </summary>
    public enum CommandCode
    {
        RequestInputStates = 0x01,
        SetOutputsLegacy = 0x02,
        RequestTamperAndPowerSupplyState = 0x03,
        RequestErrorCounts = 0x04,
        RequestVersionNumber = 0x05,
        SetOnboardInputResistanceValuesLegacy = 0x06,
        SetInputHitCountsLegacy = 0x07,
        SetEndOfLineResistorTolerancesLegacy = 0x0F,
        SetResolutionForAnalogInputsLegacy = 0x10,
        SetExpansionInputResistanceValuesLegacy = 0x14,
        SetConfiguredInputsLegacy = 0x15,
        SetConfiguredOutputsLegacy = 0x16,
        CardReaderControllerAccessResponseLegacy = 0x1C,
        CardReaderInitializeLegacy = 0x1D,
        CardReaderModifyDegradedMemoryLegacy = 0x1E,
        CardReaderControllerAccessResponseLegacyConfigurable = 0x21,
        CardReaderInitializeConfigurableLegacy = 0x22,
        CardReaderModifyDegradedMemoryLegacyConfigurable = 0x23,
        CardReaderSetMultiFormatCodeMasksLegacy = 0x24,
        CardReaderSetMultiFormatCodeMasksLegacyConfigurable = 0x25,
        CardReaderSetMultiFormatParityConfigLegacy = 0x26,
        CardReaderSetMultiFormatParityConfigLegacyConfigurable = 0x27,
        EraseProgramMemory = 0x2A,
        RestartDevice = 0x2B,
        SoftwareDownload = 0x2C,
        CardReaderControllerAccessResponse = 0x30,
        CardReaderControllerAccessResponseConfigurable = 0x31,
        CardReaderInitialize = 0x32,
        CardReaderInitializeConfigurable = 0x33,
        CardReaderModifyDegradedMemory = 0x34,
        CardReaderModifyDegradedMemoryConfigurable = 0x35,
        CardReaderSetMultiFormatCodeMasks = 0x36,
        CardReaderSetMultiFormatCodeMasksConfigurable = 0x37,
        CardReaderSetMultiFormatParityConfig = 0x38,
        CardReaderSetMultiFormatParityConfigConfigurable = 0x39,
        CardReaderNotifyReader = 0x3A,
        RequestExpansionCardStatus = 0x40,
        SetExpansionCardConfiguration = 0x41,
        SetConfiguredInputs = 0x42,
        SetInputHitCounts = 0x43,
        SetConfiguredOutputs = 0x44,
        SetInputResistanceValues = 0x45,
        SetEndOfLineResistorTolerances = 0x46,
        SetResolutionForAnalogInputs = 0x47,
        SetOutputsCommandCode = 0x48,
        SetControllerMessaging = 0x49,
        RequestOsdpReaderInfo = 0x4A,
        SetPortBaudRate = 0x4B,
        SetOsdpEncryptionKey = 0x4C,
        SetDeviceFlags = 0x4D,
        CardReaderDeleteCardBroadcast = 0xFA,
        CardReaderModifyDegradedMemoryBroadcast = 0xFB,
        SetSystemTime = 0xFC,
        RequestSerialNumber = 0xFD,
        SetSerialNumber = 0xFE
    }

    /// <summary>
    /// The function codes of the commands broadcast to every device (DeviceLoopFrame's broadcast
    /// address). A broadcast is acted on and never answered.
    /// </summary>
    public enum BroadcastCommandCode
    {
        SetSystemTimeBroadcast = 0x01,
        CardReaderModifyDegradedMemoryBroadcast = 0x03,
        CardReaderDeleteCardBroadcast = 0x04
    }

    /// <summary>
    /// The flags of a software download fragment.
    /// </summary>
    [Flags]
    public enum DownloadFlags
    {
        None = 0,

        /// <summary>The fragment completes its 256-byte bank; the bank checksum is valid.</summary>
        EndOfBlock = 0x01,

        /// <summary>The bank is the last of the image.</summary>
        EndOfDownload = 0x02
    }
}
