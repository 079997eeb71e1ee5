/*
 * Turns a received device-loop frame into a command object. The frame's address picks the code
 * table, the function code picks the class, and the whole frame goes to that class's constructor,
 * which reads the address, code and data from it again. Broadcast frames are matched only against
 * BroadcastCommandCode, and all others only against CommandCode, so one byte can name different
 * commands in the two tables. The factory keeps no state, and each result depends only on the
 * frame given.
 */
namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx3000;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx5000;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx7500;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx7500.Legacy;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8603;

    /// <summary>
    /// Turns a received frame into the command class its function code names, which is the class
    /// CommandProcessor casts the message to. A code no command has gives a plain
    /// DeviceLoopMessageBase, which CommandProcessor logs as not processable.
    /// </summary>
    public static class DeviceLoopMessageFactory
    {
        /// <summary>
        /// Create itself checks neither the frame's length nor its checksum; the DeviceLoopFrame
        /// calls and the chosen constructor read the frame as it is given.
        /// </summary>
        public static DeviceLoopMessageBase Create(byte[] frame)
        {
            // The code is read once and cast to either enum below. A value that neither enum names
            // still switches and falls to the default case.
            int functionCode = DeviceLoopFrame.FunctionCode(frame);

            // The address test has to come first because the code values overlap. For example,
            // 0x01 sent to the broadcast address gives SetSystemTimeBroadcastCommand, while 0x01
            // sent to a device address gives RequestInputStatesCommand.
            if (DeviceLoopFrame.Address(frame) == DeviceLoopFrame.BroadcastAddress)
            {
                switch ((BroadcastCommandCode)functionCode)
                {
                    case BroadcastCommandCode.SetSystemTimeBroadcast:
                        return new SetSystemTimeBroadcastCommand(frame);
                    case BroadcastCommandCode.CardReaderModifyDegradedMemoryBroadcast:
                        return new CardReaderModifyDegradedMemoryBroadcastCommand(frame);
                    case BroadcastCommandCode.CardReaderDeleteCardBroadcast:
                        return new CardReaderDeleteRawCardBroadcastCommand(frame);
                    // A broadcast frame whose code exists only in CommandCode, such as 0x02, also
                    // ends up here, because device command codes are never tried for broadcasts.
                    default:
                        return new DeviceLoopMessageBase(frame);
                }
            }

            switch ((CommandCode)functionCode)
            {
                case CommandCode.RequestInputStates:
                    return new RequestInputStatesCommand(frame);
                case CommandCode.SetOutputsLegacy:
                    return new SetOutputsLegacyCommand(frame);
                case CommandCode.RequestTamperAndPowerSupplyState:
                    return new RequestTamperAndPowerSupplyStateCommand(frame);
                case CommandCode.RequestErrorCounts:
                    return new RequestErrorCountsCommand(frame);
                case CommandCode.RequestVersionNumber:
                    return new RequestVersionNumberCommand(frame);
                case CommandCode.SetOnboardInputResistanceValuesLegacy:
                    return new SetOnboardInputResistanceValuesLegacyCommand(frame);
                case CommandCode.SetInputHitCountsLegacy:
                    return new SetInputHitCountsLegacyCommand(frame);
                case CommandCode.SetEndOfLineResistorTolerancesLegacy:
                    return new SetEndOfLineResistorTolerancesLegacyCommand(frame);
                case CommandCode.SetResolutionForAnalogInputsLegacy:
                    return new SetResolutionForAnalogInputsLegacyCommand(frame);
                case CommandCode.SetExpansionInputResistanceValuesLegacy:
                    return new SetExpansionInputResistanceValuesLegacyCommand(frame);
                case CommandCode.SetConfiguredInputsLegacy:
                    return new SetConfiguredInputsLegacyCommand(frame);
                case CommandCode.SetConfiguredOutputsLegacy:
                    return new SetConfiguredOutputsLegacyCommand(frame);
                // Code 0x3A is built as CardReaderDisplaySecurityLevelCommand, a class named
                // differently from its enum member.
                case CommandCode.CardReaderNotifyReader:
                    return new CardReaderDisplaySecurityLevelCommand(frame);
                // The four access-response codes (0x1C, 0x21, 0x30, 0x31) share one class, so the
                // type alone does not tell them apart; the message's FunctionCode property still
                // holds the code that arrived. The same holds for the initialize, degraded-memory,
                // code-mask and parity groups below.
                case CommandCode.CardReaderControllerAccessResponseLegacy:
                case CommandCode.CardReaderControllerAccessResponseLegacyConfigurable:
                case CommandCode.CardReaderControllerAccessResponse:
                case CommandCode.CardReaderControllerAccessResponseConfigurable:
                    return new CardReaderControllerAccessResponseCommand(frame);
                case CommandCode.CardReaderInitializeLegacy:
                case CommandCode.CardReaderInitializeConfigurableLegacy:
                case CommandCode.CardReaderInitialize:
                case CommandCode.CardReaderInitializeConfigurable:
                    return new CardReaderInitializeCommand(frame);
                case CommandCode.CardReaderModifyDegradedMemoryLegacy:
                case CommandCode.CardReaderModifyDegradedMemoryLegacyConfigurable:
                case CommandCode.CardReaderModifyDegradedMemory:
                case CommandCode.CardReaderModifyDegradedMemoryConfigurable:
                    return new CardReaderModifyDegradedMemoryCommand(frame);
                case CommandCode.CardReaderSetMultiFormatCodeMasksLegacy:
                case CommandCode.CardReaderSetMultiFormatCodeMasksLegacyConfigurable:
                case CommandCode.CardReaderSetMultiFormatCodeMasks:
                case CommandCode.CardReaderSetMultiFormatCodeMasksConfigurable:
                    return new CardReaderSetNewCodeMaskCommand(frame);
                case CommandCode.CardReaderSetMultiFormatParityConfigLegacy:
                case CommandCode.CardReaderSetMultiFormatParityConfigLegacyConfigurable:
                case CommandCode.CardReaderSetMultiFormatParityConfig:
                case CommandCode.CardReaderSetMultiFormatParityConfigConfigurable:
                    return new CardReaderSetNewParityMaskCommand(frame);
                case CommandCode.EraseProgramMemory:
                    return new EraseProgramMemoryCommand(frame);
                case CommandCode.RestartDevice:
                    return new RestartDeviceCommand(frame);
                case CommandCode.SoftwareDownload:
                    return new SoftwareDownloadCommand(frame);
                case CommandCode.RequestExpansionCardStatus:
                    return new RequestExpansionCardStatusCommand(frame);
                case CommandCode.SetExpansionCardConfiguration:
                    return new SetExpansionCardConfigurationCommand(frame);
                case CommandCode.SetConfiguredInputs:
                    return new SetConfiguredInputsCommand(frame);
                case CommandCode.SetInputHitCounts:
                    return new SetInputHitCountsCommand(frame);
                case CommandCode.SetConfiguredOutputs:
                    return new SetConfiguredOutputsCommand(frame);
                case CommandCode.SetInputResistanceValues:
                    return new SetInputResistanceValuesCommand(frame);
                case CommandCode.SetEndOfLineResistorTolerances:
                    return new SetEndOfLineResistorTolerancesCommand(frame);
                case CommandCode.SetResolutionForAnalogInputs:
                    return new SetResolutionForAnalogInputsCommand(frame);
                case CommandCode.SetOutputsCommandCode:
                    return new SetOutputsCommand(frame);
                case CommandCode.SetControllerMessaging:
                    return new SetControllerMessaging(frame);
                case CommandCode.RequestOsdpReaderInfo:
                    return new RequestOsdpReaderInfoCommand(frame);
                case CommandCode.SetPortBaudRate:
                    return new SetPortBaudRateCommand(frame);
                case CommandCode.SetOsdpEncryptionKey:
                    return new SetOsdpEncryptionKeyCommand(frame);
                case CommandCode.SetDeviceFlags:
                    return new SetDeviceFlags(frame);
                // When sent to a single device address, 0xFA and 0xFB build the same classes as
                // broadcast codes 0x04 and 0x03. The message's Broadcast property is false here,
                // because the base constructor derives it from the address.
                case CommandCode.CardReaderDeleteCardBroadcast:
                    return new CardReaderDeleteRawCardBroadcastCommand(frame);
                case CommandCode.CardReaderModifyDegradedMemoryBroadcast:
                    return new CardReaderModifyDegradedMemoryBroadcastCommand(frame);
                // A device-addressed 0xFC gives the base SetSystemTimeCommand rather than its
                // broadcast subclass; both read the same seven-byte time.
                case CommandCode.SetSystemTime:
                    return new SetSystemTimeCommand(frame);
                case CommandCode.RequestSerialNumber:
                    return new RequestSerialNumberCommand(frame);
                case CommandCode.SetSerialNumber:
                    return new SetSerialNumberCommand(frame);
                // A device-addressed code reaches this case when no case above lists it, including
                // values such as 0x08 that CommandCode does not name.
                default:
                    return new DeviceLoopMessageBase(frame);
            }
        }
    }
}
