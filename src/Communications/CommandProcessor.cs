/*
 * Receives device loop command messages from the controller, picks a handler by the message's
 * function code, and applies the command to configuration, status, the card reader manager, the
 * system clock, the data flash or a firmware download in progress. ProcessCommand is the single
 * entry point. Each handler casts the message to its expected type and returns false when the cast
 * or the message's own parsing fails, and ProcessCommand turns that into one error log. The object
 * is a process-wide singleton that CreateInstance must build before Instance is read. Firmware
 * download keeps state across calls, bank by bank, in the fields below.
 */
namespace Solrovia.Peripheral.Communications
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Common.Status;
    using Solrovia.Peripheral.Common.Utils;

    using Solrovia.Peripheral.Messaging.BinaryXmlMessages;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx3000;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx5000;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx7500;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx7500.Legacy;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8603;

    using Solrovia.Peripheral.CardReader;
    using Solrovia.Peripheral.Hal;
    // Hal has its own FileAccess/FileShare (the CE flags); the file stream here wants System.IO's.
    using FileAccess = System.IO.FileAccess;
    using FileShare = System.IO.FileShare;

    /// <summary>
    /// Command Processor - Parses device loop command messages from the controller and executes them.
    /// </summary>
    public class CommandProcessor
    {
        /// <summary>
        /// Path of the file the firmware image is assembled in. An erase command recreates it, and
        /// the last bank of a download closes it before firmwareUpdater.PerformUpdate is called.
        /// </summary>
        const string firmwareDownloadFileName = @"\RestrictedRegion\Download\Firmware";
        /// <summary>
        /// Number of the bank most recently requested from the controller. An erase resets it to 0,
        /// and it is incremented after each bank is written. It is sent again unchanged when a
        /// bank's checksum fails.
        /// </summary>
        int firmwareBankToDownload;
        /// <summary>
        /// Open download target between an erase command and the end-of-download bank, and null
        /// otherwise. While it is null, software download fragments are dropped.
        /// </summary>
        FileStream firmwareDownloadFile;
        /// <summary>
        /// Bank last written to the file, used to drop a repeated fragment of that bank. It starts
        /// at -1 and an erase sets it back to -1, so no bank numbered from 0 up matches it at the
        /// start of a download.
        /// </summary>
        int lastFirmwareBankDownloaded = -1;
        /// <summary>
        /// Assembly buffer for one 256-byte bank. Fragments are copied in at their bank offset. It
        /// is refilled with 0xFF after each erase, successful write or checksum failure, so bytes
        /// no fragment covered stay 0xFF both in the checksum and in the written bank.
        /// </summary>
        readonly byte[] currentFirmwareBank = new byte[256];

        /// <summary>
        /// Set once through CreateInstance. PerformUpdate is called on it when the bank flagged as
        /// the end of the download has been written.
        /// </summary>
        readonly IFirmwareUpdater firmwareUpdater = null;
        /// <summary>
        /// Receives every card reader command this class decodes: initialization, access responses,
        /// security level display, degraded memory changes, card deletions, and format masks and
        /// parity.
        /// </summary>
        readonly ICardReaderManager cardReaderManager = null;

        #region Creator, Instance and Constructors

        /// <summary>
        /// Set only by CreateInstance, and null until that has been called.
        /// </summary>
        static CommandProcessor instance;

        /// <summary>
        /// Creates the singleton instance and sets the download handler if specified.
        /// </summary>
        /// <param name="firmwareUpdater">The firmware update handler.</param>
        /// <param name="cardReaderManager">The card reader manager.</param>
        /// <returns>The singleton instance.</returns>
        public static CommandProcessor CreateInstance(IFirmwareUpdater firmwareUpdater, ICardReaderManager cardReaderManager)
        {
            // Only the first call builds the object. Later calls return the existing instance
            // unchanged and ignore the updater and card reader manager passed to them.
            if (instance == null)
            {
                instance = new CommandProcessor(firmwareUpdater, cardReaderManager);
            }

            return instance;
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        /// <value>The singleton instance.</value>
        public static CommandProcessor Instance
        {
            get
            {
                // Reading Instance before CreateInstance logs an error and then returns null. A
                // caller at that stage gets a null reference rather than an exception from here.
                if (instance == null)
                {
                    instanceMustBeCreated();
                }

                return instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Solrovia.Peripheral.Communications.CommandProcessor"/> class. 
        /// </summary>
        CommandProcessor(IFirmwareUpdater firmwareUpdater, ICardReaderManager cardReaderManager)
        {
            this.firmwareUpdater = firmwareUpdater;
            this.cardReaderManager = cardReaderManager;
        }

        /// <summary>
        /// Only logs. It neither creates the instance nor throws.
        /// </summary>
        static void instanceMustBeCreated()
        {
            Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "Instance must be created before usage. Call CreateInstance() method before using this property.");
        }

        #endregion Creator, Instance and Constructors

        /// <summary>
        /// Process a device loop command.
        /// </summary>
        /// <param name="message">The message that was received.</param>
        /// <param name="connection">The connection that the message was received on.</param>
        public void ProcessCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            // Set when a recognized command's handler reports failure. Unknown function codes log
            // their own error and leave it false, so a message that does not throw produces at
            // most one of the two error logs.
            bool parseProblemFound = false;

            try
            {
                // A configuration changer is opened for each command and disposed when the command
                // ends, including when a handler throws. Every configuration change a handler
                // makes therefore falls inside the scope of one changer.
                using (ConfigurationManager.ConfigurationChanger changeConfiguration = ConfigurationManager.Instance.CreateConfigurationChanger())
                {
                    // Broadcast messages are dispatched on BroadcastCommandCode and others on
                    // CommandCode. The card delete and degraded memory broadcasts appear in both
                    // tables and reach the same handlers either way.
                    if (message.Broadcast)
                    {
                        switch (message.FunctionCode)
                        {
                            case (int)BroadcastCommandCode.SetSystemTimeBroadcast:
                                if (!processSetSystemTimeBroadcastCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)BroadcastCommandCode.CardReaderModifyDegradedMemoryBroadcast:
                                if (!processCardReaderModifyDegradedMemoryBroadcastCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)BroadcastCommandCode.CardReaderDeleteCardBroadcast:
                                if (!processCardReaderDeleteRawCardBroadcastCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            default:
                                // Unknown broadcast codes are logged with the raw message bytes
                                // from Offset for Length, in the hyphen-separated hex form
                                // BitConverter.ToString produces. parseProblemFound stays false
                                // for them.
                                Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "Could not process received broadcast command! (" + BitConverter.ToString(message.Data, message.Offset, message.Length) + ")!");
                                break;
                        }
                    }
                    else
                    {
                        switch (message.FunctionCode)
                        {
                            // Request handlers like this one pass the connection the request
                            // arrived on to the status manager's response processor, which sends
                            // the reply. They fail only when the message is not of the expected
                            // type.
                            case (int)CommandCode.RequestInputStates:
                                if (!processRequestInputStatesCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetOutputsLegacy:
                                if (!processSetOutputsLegacyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RequestTamperAndPowerSupplyState:
                                if (!processRequestTamperAndPowerSupplyStateCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RequestErrorCounts:
                                if (!processRequestErrorCountsCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RequestVersionNumber:
                                if (!processRequestVersionNumberCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetOnboardInputResistanceValuesLegacy:
                                if (!processSetOnboardInputResistanceValuesLegacyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetInputHitCountsLegacy:
                                if (!processSetInputHitCountsLegacyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetEndOfLineResistorTolerancesLegacy:
                                if (!processSetEndOfLineResistorTolerancesLegacyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetResolutionForAnalogInputsLegacy:
                                if (!processSetResolutionForAnalogInputsLegacyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetExpansionInputResistanceValuesLegacy:
                                if (!processSetExpansionInputResistanceValuesLegacyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetConfiguredInputsLegacy:
                                // The cast is done here rather than in the handler. A message of
                                // the wrong type reaches the handler as null, and the handler
                                // returns false.
                                SetConfiguredInputsLegacyCommand setConfiguredInputsCommand = message as SetConfiguredInputsLegacyCommand;

                                if (!processSetConfiguredInputsLegacyCommand(setConfiguredInputsCommand))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetConfiguredOutputsLegacy:
                                SetConfiguredOutputsLegacyCommand setConfiguredOutputsCommand = message as SetConfiguredOutputsLegacyCommand;

                                if (!processSetConfiguredOutputsLegacyCommand(setConfiguredOutputsCommand))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.CardReaderNotifyReader:
                                if (!processCardReaderNotifyReaderCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            // All four access response variants share one handler. It casts to
                            // CardReaderControllerAccessResponseCommand, so each variant must
                            // arrive parsed as that type or a subclass of it, or the handler
                            // reports a parse problem.
                            case (int)CommandCode.CardReaderControllerAccessResponseLegacy:
                            case (int)CommandCode.CardReaderControllerAccessResponseLegacyConfigurable:
                            case (int)CommandCode.CardReaderControllerAccessResponse:
                            case (int)CommandCode.CardReaderControllerAccessResponseConfigurable:
                                if (!processCardReaderAccessCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            // Legacy, configurable and current initialize variants all go through
                            // one handler, which casts them to CardReaderInitializeCommand.
                            case (int)CommandCode.CardReaderInitializeLegacy:
                            case (int)CommandCode.CardReaderInitializeConfigurableLegacy:
                            case (int)CommandCode.CardReaderInitialize:
                            case (int)CommandCode.CardReaderInitializeConfigurable:
                                if (!processCardReaderInitializeCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            // The four degraded memory variants share the per-device handler. The
                            // broadcast form has its own handler further down.
                            case (int)CommandCode.CardReaderModifyDegradedMemoryLegacy:
                            case (int)CommandCode.CardReaderModifyDegradedMemoryLegacyConfigurable:
                            case (int)CommandCode.CardReaderModifyDegradedMemory:
                            case (int)CommandCode.CardReaderModifyDegradedMemoryConfigurable:
                                if (!processCardReaderModifyDegradedMemoryCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            // Code mask and parity variants below are grouped the same way, four
                            // codes to one handler each.
                            case (int)CommandCode.CardReaderSetMultiFormatCodeMasksLegacy:
                            case (int)CommandCode.CardReaderSetMultiFormatCodeMasksLegacyConfigurable:
                            case (int)CommandCode.CardReaderSetMultiFormatCodeMasks:
                            case (int)CommandCode.CardReaderSetMultiFormatCodeMasksConfigurable:
                                if (!processCardReaderSetMultiFormatCodeMasksCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.CardReaderSetMultiFormatParityConfigLegacy:
                            case (int)CommandCode.CardReaderSetMultiFormatParityConfigLegacyConfigurable:
                            case (int)CommandCode.CardReaderSetMultiFormatParityConfig:
                            case (int)CommandCode.CardReaderSetMultiFormatParityConfigConfigurable:
                                if (!processCardReaderSetMultiFormatParityConfigCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            // Erase starts a firmware download session. Software download commands
                            // are only written to the file after an erase has opened it.
                            case (int)CommandCode.EraseProgramMemory:
                                if (!processEraseProgramMemoryCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RestartDevice:
                                if (!processRestartDeviceCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SoftwareDownload:
                                if (!processSoftwareDownloadCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RequestExpansionCardStatus:
                                if (!processExpansionCardStatusCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetExpansionCardConfiguration:
                                if (!processSetExpansionCardConfigurationCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetConfiguredInputs:
                                if (!processSetConfiguredInputsCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetInputHitCounts:
                                if (!processSetInputHitCountsCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetConfiguredOutputs:
                                if (!processSetConfiguredOutputsCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetInputResistanceValues:
                                if (!processSetInputResistanceValuesCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetEndOfLineResistorTolerances:
                                if (!processSetInputEndOfLineResistorTolerancesCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetResolutionForAnalogInputs:
                                if (!processSetResolutionForAnalogInputsCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetOutputsCommandCode:
                                if (!processSetOutputsCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetControllerMessaging:
                                SetControllerMessaging controllerMessagingCommand = message as SetControllerMessaging;

                                if (!processSetControllerMessaging(controllerMessagingCommand))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RequestOsdpReaderInfo:
                                if (!processRequestOsdpReaderInfoCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetPortBaudRate:
                                if (!processSetBaudRateCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetOsdpEncryptionKey:
                                if (!processSetOsdpEncryptionKeyCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetDeviceFlags:
                                SetDeviceFlags deviceFlagsCommand = message as SetDeviceFlags;

                                if (!processSetDeviceFlags(deviceFlagsCommand))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            // Broadcast-type card delete and degraded memory commands that arrive
                            // without the broadcast marker are handled exactly as in the broadcast
                            // table above.
                            case (int)CommandCode.CardReaderDeleteCardBroadcast:
                                if (!processCardReaderDeleteRawCardBroadcastCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.CardReaderModifyDegradedMemoryBroadcast:
                                if (!processCardReaderModifyDegradedMemoryBroadcastCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetSystemTime:
                                if (!processSetSystemTimeCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.RequestSerialNumber:
                                if (!processRequestSerialNumberCommand(message, connection))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            case (int)CommandCode.SetSerialNumber:
                                if (!processSetSerialNumberCommand(message))
                                {
                                    parseProblemFound = true;
                                }

                                break;

                            default:
                                // Unknown command codes are logged with the raw bytes and do not
                                // set parseProblemFound.
                                Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "Could not process received command! (" + BitConverter.ToString(message.Data, message.Offset, message.Length) + ")!");
                                break;
                        }
                    }

                    // One log covers every handler that returned false. The bytes are taken from
                    // the message again, so the log does not depend on what the handler did with
                    // them.
                    if (parseProblemFound)
                    {
                        Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "Could not parse received command (" + BitConverter.ToString(message.Data, message.Offset, message.Length) + ")!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any handler, or from disposing the changer, end up here. They
                // are logged and not rethrown, so ProcessCommand does not pass them to its caller.
                Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "ProcessCommand caught an exception : " + ex);
            }
        }

        /// <summary>
        /// Sets the clock from a SetSystemTimeCommand. Returns false when the message is of another
        /// type, when its time fails to parse or parses to DateTime.MinValue, or when setting the
        /// clock throws, which is logged.
        /// </summary>
        bool processSetSystemTimeCommand(DeviceLoopMessageBase message)
        {
            try
            {
                SetSystemTimeCommand setSystemTimeCommand = message as SetSystemTimeCommand;

                if (setSystemTimeCommand != null)
                {
                    DateTime time;

                    if (setSystemTimeCommand.GetConfiguration(out time))
                    {
                        // DateTime.MinValue is rejected rather than applied, so a message carrying
                        // it leaves the clock untouched and counts as a parse problem.
                        if (time != DateTime.MinValue)
                        {
                            // Each field is copied into the native structure as a short. dayOfWeek
                            // comes from the DayOfWeek enum, where Sunday is 0 and Saturday is 6.
                            SystemTimeStructure systemTime = new SystemTimeStructure();

                            systemTime.second = (short)time.Second;
                            systemTime.minute = (short)time.Minute;
                            systemTime.hour = (short)time.Hour;
                            systemTime.day = (short)time.Day;
                            systemTime.month = (short)time.Month;
                            systemTime.year = (short)time.Year;
                            systemTime.dayOfWeek = (short)time.DayOfWeek;

                            setSystemTime(systemTime);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;
            }
            catch
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "Set System Time: Unable to set system time.");

                return false;
            }
        }

        /// <summary>
        /// Same steps as processSetSystemTimeCommand, for the broadcast message type. Only the type
        /// cast and the log text differ.
        /// </summary>
        bool processSetSystemTimeBroadcastCommand(DeviceLoopMessageBase message)
        {
            try
            {
                SetSystemTimeBroadcastCommand setSystemTimeBroadcastCommand = message as SetSystemTimeBroadcastCommand;

                if (setSystemTimeBroadcastCommand != null)
                {
                    DateTime time;

                    if (setSystemTimeBroadcastCommand.GetConfiguration(out time))
                    {
                        if (time != DateTime.MinValue)
                        {
                            SystemTimeStructure systemTime = new SystemTimeStructure();

                            systemTime.second = (short)time.Second;
                            systemTime.minute = (short)time.Minute;
                            systemTime.hour = (short)time.Hour;
                            systemTime.day = (short)time.Day;
                            systemTime.month = (short)time.Month;
                            systemTime.year = (short)time.Year;
                            systemTime.dayOfWeek = (short)time.DayOfWeek;

                            setSystemTime(systemTime);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                return false;
            }
            catch
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.CommandProcessor, () => "Set System Time Broadcast: Unable to set system time.");

                return false;
            }
        }

        /// <summary>
        /// In this order: records the UTC time before the change in the device status, logs it at
        /// debug, traced comms and warning level, sets the clock through
        /// NativeMethods.SetSystemTime, records and logs the time after, marks the time as received
        /// from the controller, and has the configuration manager update its system time.
        /// </summary>
        void setSystemTime(SystemTimeStructure time)
        {
            // Read before the clock changes, so it holds the device's own time at the moment the
            // controller's update arrived.
            DateTime timeBeforeControllerUpdate = DateTime.UtcNow;
            StatusManager.Instance.Device.SystemTimeBeforeControllerUpdate = timeBeforeControllerUpdate;

            string timeUpdateMessage = "Received time update from controller on " + timeBeforeControllerUpdate.ToLongDateString() + " " + timeBeforeControllerUpdate.ToLongTimeString();

            Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => timeUpdateMessage);
            Logger.LogTracedCommsMessage(LoggerClassPrefixes.CommandProcessor, () => timeUpdateMessage);
            Logger.LogWarnMessage(LoggerClassPrefixes.CommandProcessor, () => timeUpdateMessage);

            // Building a DateTime from the fields checks them. An impossible date such as 31
            // February throws ArgumentOutOfRangeException here, before the native call, and the
            // calling handler catches it, logs it and returns false. The fields are taken as UTC.
            DateTime timeTemp = new DateTime(time.year, time.month, time.day, time.hour, time.minute, time.second, DateTimeKind.Utc);

            // Fields are written back from the checked DateTime. dayOfWeek is not recomputed and
            // keeps the value taken from the message's time.
            time.year = (short)timeTemp.Year;
            time.month = (short)timeTemp.Month;
            time.day = (short)timeTemp.Day;
            time.hour = (short)timeTemp.Hour;
            time.minute = (short)timeTemp.Minute;
            time.second = (short)timeTemp.Second;

            // The structure goes by reference to the native clock setter. Everything before this
            // line only prepares and checks it.
            NativeMethods.SetSystemTime(ref time);

            // Read after the change, so the before and after status values together show the jump
            // the controller's time caused.
            DateTime timeAfterControllerUpdate = DateTime.UtcNow;
            timeUpdateMessage = "System time set to: " + timeAfterControllerUpdate.ToLongDateString() + " " + timeAfterControllerUpdate.ToLongTimeString();
            Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => timeUpdateMessage);
            Logger.LogTracedCommsMessage(LoggerClassPrefixes.CommandProcessor, () => timeUpdateMessage);
            Logger.LogWarnMessage(LoggerClassPrefixes.CommandProcessor, () => timeUpdateMessage);
            StatusManager.Instance.Device.SystemTimeAfterControllerUpdate = timeAfterControllerUpdate;
            StatusManager.Instance.Device.SystemTimeReceivedFromController = true;
            // Runs last, after the new clock and the received flag are in place.
            ConfigurationManager.Instance.UpdateSystemTime();
        }

        bool processRequestInputStatesCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            RequestInputStatesCommand requestInputStatesCommand = message as RequestInputStatesCommand;

            if (requestInputStatesCommand != null)
            {
                StatusManager.Instance.DeviceResponseProcessor.SendCurrentInputStatuses(connection);
                return true;
            }

            return false;
        }

        #region -----*** Legacy Commands ***-----

        /// <summary>
        /// Legacy set outputs. Onboard states always go to the onboard owner from point 0, and
        /// expansion states are split between the four cards by array length.
        /// </summary>
        bool processSetOutputsLegacyCommand(DeviceLoopMessageBase message)
        {
            SetOutputsLegacyCommand setOutputsCommand = message as SetOutputsLegacyCommand;

            if (setOutputsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setOutputsCommand.ToString());

                bool[] onboardOutputs, expansionOutputs;
                setOutputsCommand.GetOutputStates(out onboardOutputs, out expansionOutputs);

                // Status manager needs to be updated

                // Update onboard outputs
                StatusManager.Instance.Outputs.Update(OwnerType.Onboard, 0, onboardOutputs);

                // With 8 or more expansion states, elements 4 to 7 go to Card1 and 0 to 3 go to
                // Card2. With 16 or more, 8 to 11 go to Card4 and everything from 12 on goes to
                // Card3. For a 16-element array that gives Card2 [0..3], Card1 [4..7], Card4
                // [8..11] and Card3 [12..15]. Fewer than 8 states update no card.
                if (expansionOutputs != null)
                {
                    // Handle 020 parse
                    if (expansionOutputs.Length >= 8)
                    {
                        StatusManager.Instance.Outputs.Update(OwnerType.Card1, 0,
                                                              expansionOutputs.Skip(4).Take(4).ToArray());
                        StatusManager.Instance.Outputs.Update(OwnerType.Card2, 0, expansionOutputs.Take(4).ToArray());
                    }

                    // Handle 420 parse
                    if (expansionOutputs.Length >= 16)
                    {
                        StatusManager.Instance.Outputs.Update(OwnerType.Card4, 0,
                                                              expansionOutputs.Skip(8).Take(4).ToArray());
                        StatusManager.Instance.Outputs.Update(OwnerType.Card3, 0, expansionOutputs.Skip(12).ToArray());
                    }
                }

                // Returns true whatever the output updates above returned.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the tamper and power supply status on the connection the request came in on.
        /// </summary>
        bool processRequestTamperAndPowerSupplyStateCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            RequestTamperAndPowerSupplyStateCommand requestTamperAndPowerSupplyStateCommand = message as RequestTamperAndPowerSupplyStateCommand;

            if (requestTamperAndPowerSupplyStateCommand != null)
            {
                StatusManager.Instance.DeviceResponseProcessor.SendTamperAndPowerSupplyStatus(connection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Error counts are answered the same way, through the response processor and on the
        /// requesting connection.
        /// </summary>
        bool processRequestErrorCountsCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            RequestErrorCountsCommand requestErrorCountsCommand = message as RequestErrorCountsCommand;

            if (requestErrorCountsCommand != null)
            {
                StatusManager.Instance.DeviceResponseProcessor.SendErrorCountsResponse(connection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the OSDP reader device information responses on the requesting connection.
        /// </summary>
        bool processRequestOsdpReaderInfoCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            RequestOsdpReaderInfoCommand requestOsdpReaderInfoCommand = message as RequestOsdpReaderInfoCommand;

            if (requestOsdpReaderInfoCommand != null)
            {
                StatusManager.Instance.DeviceResponseProcessor.SendOsdpReaderDeviceInfoResponses(connection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the version number response on the requesting connection.
        /// </summary>
        bool processRequestVersionNumberCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            RequestVersionNumberCommand requestVersionNumberCommand = message as RequestVersionNumberCommand;

            if (requestVersionNumberCommand != null)
            {
                StatusManager.Instance.DeviceResponseProcessor.SendVersionNumberResponse(connection);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Legacy onboard resistance values go to logical inputs 1 to 8 in order, with element i
        /// setting input i + 1. Inputs for which the configuration manager returns null are
        /// skipped.
        /// </summary>
        bool processSetOnboardInputResistanceValuesLegacyCommand(DeviceLoopMessageBase message)
        {
            SetOnboardInputResistanceValuesLegacyCommand setOnboardInputResistanceValuesCommand = message as SetOnboardInputResistanceValuesLegacyCommand;

            if (setOnboardInputResistanceValuesCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setOnboardInputResistanceValuesCommand.ToString());

                int[] alarmResistances, secureResistances;
                setOnboardInputResistanceValuesCommand.GetResistanceValues(out alarmResistances, out secureResistances);

                // Bounded by the alarm array and by 8. secureResistances is indexed with the same
                // i, so it must be at least as long as alarmResistances. Otherwise the
                // IndexOutOfRangeException reaches ProcessCommand, which catches and logs it.
                for (int i = 0; i < alarmResistances.Length && i < 8; i++)
                {
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[i + 1];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.AlarmResistance = alarmResistances[i];
                        inputConfiguration.SecureResistance = secureResistances[i];
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Legacy hit counts cover logical inputs 1 to 24, with element i setting input i + 1.
        /// </summary>
        bool processSetInputHitCountsLegacyCommand(DeviceLoopMessageBase message)
        {
            SetInputHitCountsLegacyCommand setInputHitCountsCommand = message as SetInputHitCountsLegacyCommand;

            if (setInputHitCountsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setInputHitCountsCommand.ToString());

                int[] hitCounts;
                setInputHitCountsCommand.GetInputHitCounts(out hitCounts);

                for (int i = 0; i < hitCounts.Length && i < 24; i++)
                {
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[i + 1];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.HitCount = hitCounts[i];
                    }
                }

                // The tamper hit count comes from its own property and is set even when the hit
                // count array is empty.
                ConfigurationManager.Instance.TamperHitCount = setInputHitCountsCommand.TamperHitCount;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Element i of up to 24 tolerances sets the tolerance of logical input i + 1. Extra
        /// elements are ignored.
        /// </summary>
        bool processSetEndOfLineResistorTolerancesLegacyCommand(DeviceLoopMessageBase message)
        {
            SetEndOfLineResistorTolerancesLegacyCommand setEndOfLineResistorTolerancesCommand = message as SetEndOfLineResistorTolerancesLegacyCommand;

            if (setEndOfLineResistorTolerancesCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setEndOfLineResistorTolerancesCommand.ToString());

                ResistorTolerance[] tolerances;
                setEndOfLineResistorTolerancesCommand.GetEndOfLineResistorTolerances(out tolerances);

                for (int i = 0; i < tolerances.Length && i < 24; i++)
                {
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[i + 1];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.Tolerance = tolerances[i];
                    }
                }

                return true;
            }

            return false;
        }

        bool processSetResolutionForAnalogInputsLegacyCommand(DeviceLoopMessageBase message)
        {
            SetResolutionForAnalogInputsLegacyCommand setResolutionForAnalogInputsCommand = message as SetResolutionForAnalogInputsLegacyCommand;

            if (setResolutionForAnalogInputsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setResolutionForAnalogInputsCommand.ToString());

                int[] resolutions;
                setResolutionForAnalogInputsCommand.GetResolutionForAnalogInputs(out resolutions);

                for (int i = 0; i < resolutions.Length && i < 24; i++)
                {
                    // A resolution of zero or below is skipped, so that input keeps its current
                    // resolution. For [12, 0, 8], inputs 1 and 3 change and input 2 does not.
                    if (resolutions[i] > 0) // Ignore any undefined resoultions
                    {
                        InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[i + 1];

                        if (inputConfiguration != null)
                        {
                            inputConfiguration.AnalogInputResolution = resolutions[i];
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Legacy expansion resistances start after the 8 onboard inputs, at the command's starting
        /// point.
        /// </summary>
        bool processSetExpansionInputResistanceValuesLegacyCommand(DeviceLoopMessageBase message)
        {
            SetExpansionInputResistanceValuesLegacyCommand setExpansionInputResistanceValuesCommand = message as SetExpansionInputResistanceValuesLegacyCommand;

            if (setExpansionInputResistanceValuesCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setExpansionInputResistanceValuesCommand.ToString());

                int[] alarmResistances, secureResistances;
                setExpansionInputResistanceValuesCommand.GetResistanceValues(out alarmResistances, out secureResistances);

                // Element i sets logical input 8 + StartingPointNumber + i + 1, and the loop stops
                // before that would pass 24. With StartingPointNumber 4, element 0 sets input 13
                // and at most 12 elements are used, the last of them setting input 24.
                for (int i = 0; i < alarmResistances.Length && 8 + setExpansionInputResistanceValuesCommand.StartingPointNumber + i < 24; i++)
                {
                    int logicalID = 8 + setExpansionInputResistanceValuesCommand.StartingPointNumber + i + 1;
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.AlarmResistance = alarmResistances[i];
                        inputConfiguration.SecureResistance = secureResistances[i];
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Legacy configured inputs: element i sets ReportPoint of logical input i + 1, for at most
        /// 24 elements. Extra elements are ignored, and inputs past the end of a shorter array keep
        /// their value.
        /// </summary>
        bool processSetConfiguredInputsLegacyCommand(SetConfiguredInputsLegacyCommand setConfiguredInputsCommand)
        {
            if (setConfiguredInputsCommand == null)
            {
                return false;
            }

            Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setConfiguredInputsCommand.ToString());

            bool[] configuration;
            setConfiguredInputsCommand.GetConfiguredInputs(out configuration);
            int count = Math.Min(24, configuration.Length);

            for (int i = 0; i < count; i++)
            {
                var logicalID = i + 1;
                InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                if (inputConfiguration != null)
                {
                    inputConfiguration.ReportPoint = configuration[i];
                }
            }

            return true;
        }

        /// <summary>
        /// Owner-relative form. Points are numbered within the owner from startingPointNumber, and
        /// LogicalInputId turns each one into a configuration index.
        /// </summary>
        bool processSetConfiguredInputsCommand(DeviceLoopMessageBase message)
        {
            SetConfiguredInputsCommand setConfiguredInputsCommand = message as SetConfiguredInputsCommand;

            if (setConfiguredInputsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setConfiguredInputsCommand.ToString());

                OwnerType owner;
                int startingPointNumber;
                bool[] configuration;
                setConfiguredInputsCommand.GetConfiguredInputs(out owner, out startingPointNumber, out configuration);

                // The number applied is the smaller of the owner's input count and the array
                // length. With an owner of 8 inputs and 10 values, only the first 8 values are
                // used.
                for (int i = 0; i < Math.Min(ConfigurationManager.Instance.Inputs.InputsCountForOwner(owner), configuration.Length); i++)
                {
                    int logicalID = ConfigurationManager.Instance.Inputs.LogicalInputId(owner, startingPointNumber + i);
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.ReportPoint = configuration[i];
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same owner-relative scheme for outputs: at most the owner's output count is applied,
        /// each point mapped through LogicalOutputId.
        /// </summary>
        bool processSetConfiguredOutputsCommand(DeviceLoopMessageBase message)
        {
            SetConfiguredOutputsCommand setConfiguredOutputsCommand = message as SetConfiguredOutputsCommand;

            if (setConfiguredOutputsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setConfiguredOutputsCommand.ToString());

                OwnerType owner;
                int startingPointNumber;
                bool[] configuration;
                setConfiguredOutputsCommand.GetConfiguredOutputs(out owner, out startingPointNumber, out configuration);

                for (int i = 0; i < Math.Min(ConfigurationManager.Instance.Outputs.OutputsCountForOwner(owner), configuration.Length); i++)
                {
                    int logicalID = ConfigurationManager.Instance.Outputs.LogicalOutputId(owner, startingPointNumber + i);
                    OutputConfiguration outputConfiguration = ConfigurationManager.Instance.Outputs[logicalID];

                    if (outputConfiguration != null)
                    {
                        outputConfiguration.IsConfigured = configuration[i];
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike the other setters, the result comes straight from the status manager's Update. A
        /// rejected update therefore counts as a parse problem in ProcessCommand.
        /// </summary>
        bool processSetOutputsCommand(DeviceLoopMessageBase message)
        {
            SetOutputsCommand setOutputsCommand = message as SetOutputsCommand;

            if (setOutputsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setOutputsCommand.ToString());

                OwnerType owner;
                int startingPointNumber;
                bool[] outputStates;
                setOutputsCommand.GetOutputStates(out owner, out startingPointNumber, out outputStates);

                return StatusManager.Instance.Outputs.Update(owner, startingPointNumber, outputStates);
            }

            return false;
        }

        bool processSetInputHitCountsCommand(DeviceLoopMessageBase message)
        {
            SetInputHitCountsCommand setInputHitCountsCommand = message as SetInputHitCountsCommand;

            if (setInputHitCountsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setInputHitCountsCommand.ToString());

                OwnerType owner;
                int startingPointNumber;
                int[] hitCounts;
                setInputHitCountsCommand.GetInputHitCounts(out owner, out startingPointNumber, out hitCounts);

                // A tamper owner carries a single value. Any other count leaves TamperHitCount as
                // it was, yet the command still counts as handled.
                if (owner == OwnerType.Tamper)
                {
                    if (hitCounts.Length == 1)
                    {
                        ConfigurationManager.Instance.TamperHitCount = hitCounts[0];
                    }
                }
                else
                {
                    // Non-tamper owners use the same owner-relative mapping and bound as the
                    // configured inputs command.
                    for (int i = 0; i < Math.Min(ConfigurationManager.Instance.Inputs.InputsCountForOwner(owner), hitCounts.Length); i++)
                    {
                        int logicalID = ConfigurationManager.Instance.Inputs.LogicalInputId(owner, startingPointNumber + i);
                        InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                        if (inputConfiguration != null)
                        {
                            inputConfiguration.HitCount = hitCounts[i];
                        }
                    }
                }

                return true;
            }

            return false;
        }

        bool processSetInputResistanceValuesCommand(DeviceLoopMessageBase message)
        {
            SetInputResistanceValuesCommand setInputResistanceValuesCommand = message as SetInputResistanceValuesCommand;

            if (setInputResistanceValuesCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setInputResistanceValuesCommand.ToString());

                // The InputResistanceValues messaging flag is set before the values are read, so
                // it is set even when the message carries no values. A later
                // SetControllerMessaging command replaces it.
                ConfigurationManager.Instance.ControllerMessaging = ConfigurationManager.Instance.ControllerMessaging.SetFlags(MessagingFlags.InputResistanceValues);

                OwnerType owner;
                ResistanceValueType resistanceValueType;
                int startingPointNumber;
                int[] resistanceValues;
                setInputResistanceValuesCommand.GetResistanceValues(out owner, out resistanceValueType, out startingPointNumber, out resistanceValues);

                for (int i = 0; i < Math.Min(ConfigurationManager.Instance.Inputs.InputsCountForOwner(owner), resistanceValues.Length); i++)
                {
                    int logicalID = ConfigurationManager.Instance.Inputs.LogicalInputId(owner, startingPointNumber + i);
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                    if (inputConfiguration != null)
                    {
                        // resistanceValueType picks which resistance SetResistanceValue changes,
                        // so one message sets one kind of value for a run of inputs.
                        inputConfiguration.SetResistanceValue(resistanceValueType, resistanceValues[i]);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Owner-relative tolerances, applied with the same bound and mapping as the other
        /// owner-relative input setters.
        /// </summary>
        bool processSetInputEndOfLineResistorTolerancesCommand(DeviceLoopMessageBase message)
        {
            SetEndOfLineResistorTolerancesCommand setInputEndOfLineResistorTolerancesCommand = message as SetEndOfLineResistorTolerancesCommand;

            if (setInputEndOfLineResistorTolerancesCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setInputEndOfLineResistorTolerancesCommand.ToString());

                OwnerType owner;
                int startingPointNumber;
                ResistorTolerance[] tolerances;
                setInputEndOfLineResistorTolerancesCommand.GetEndOfLineResistorTolerances(out owner, out startingPointNumber, out tolerances);

                for (int i = 0; i < Math.Min(ConfigurationManager.Instance.Inputs.InputsCountForOwner(owner), tolerances.Length); i++)
                {
                    int logicalID = ConfigurationManager.Instance.Inputs.LogicalInputId(owner, startingPointNumber + i);
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.Tolerance = tolerances[i];
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike the legacy form, every resolution is applied here, including zero.
        /// </summary>
        bool processSetResolutionForAnalogInputsCommand(DeviceLoopMessageBase message)
        {
            SetResolutionForAnalogInputsCommand setResolutionForAnalogInputsCommand = message as SetResolutionForAnalogInputsCommand;

            if (setResolutionForAnalogInputsCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setResolutionForAnalogInputsCommand.ToString());

                OwnerType owner;
                int startingPointNumber;
                int[] resolutions;
                setResolutionForAnalogInputsCommand.GetAnalogInputsResolutionValue(out owner, out startingPointNumber, out resolutions);

                for (int i = 0; i < Math.Min(ConfigurationManager.Instance.Inputs.InputsCountForOwner(owner), resolutions.Length); i++)
                {
                    int logicalID = ConfigurationManager.Instance.Inputs.LogicalInputId(owner, startingPointNumber + i);
                    InputConfiguration inputConfiguration = ConfigurationManager.Instance.Inputs[logicalID];

                    if (inputConfiguration != null)
                    {
                        inputConfiguration.AnalogInputResolution = resolutions[i];
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Legacy configured outputs: at most 16 elements, with element i setting IsConfigured of
        /// logical output i + 1.
        /// </summary>
        bool processSetConfiguredOutputsLegacyCommand(SetConfiguredOutputsLegacyCommand setConfiguredOutputsCommand)
        {
            if (setConfiguredOutputsCommand == null)
            {
                return false;
            }

            Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => setConfiguredOutputsCommand.ToString());

            bool[] configuration;
            setConfiguredOutputsCommand.GetConfiguredOutputs(out configuration);
            int count = Math.Min(16, configuration.Length);

            for (int i = 0; i < count; i++)
            {
                var logicalID = i + 1;
                OutputConfiguration outputConfiguration = ConfigurationManager.Instance.Outputs[logicalID];

                if (outputConfiguration != null)
                {
                    outputConfiguration.IsConfigured = configuration[i];
                }
            }

            return true;
        }

        /// <summary>
        /// Initializes the reader on the given port through the card reader manager and then adds a
        /// status entry for it. Returns false when the message is of another type, fails to parse
        /// or yields no config. Any exception is logged at debug level and also gives false.
        /// </summary>
        bool processCardReaderInitializeCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            CardReaderPortType readerPort;
            ReaderInitializationConfig config;
            bool configFieldWasPresent;
            try
            {
                CardReaderInitializeCommand requestCardReaderInitializeCommand = message as CardReaderInitializeCommand;

                if (requestCardReaderInitializeCommand != null)
                {
                    Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => requestCardReaderInitializeCommand.ToString());

                    if (requestCardReaderInitializeCommand.GetConfiguration(out readerPort, out config, out configFieldWasPresent))
                    {
                        if (config != null)
                        {
                            // The manager call comes first. If it throws, no status entry is
                            // added.
                            this.cardReaderManager.InitializeReader(readerPort, config, configFieldWasPresent);
                            // The reader is registered once, as the card alarms number it.
                            lock (StatusManager.Instance.Readers.Items)
                            {
                                // The lock is taken on the Items list object, so it only excludes
                                // code that locks that same list. The check and the add both
                                // happen under it, so two initializations of one port add one
                                // entry. The new entry starts Online.
                                if (!StatusManager.Instance.Readers.Items.Exists(reader => reader.LogicalId == (int)readerPort))
                                {
                                    StatusManager.Instance.Readers.Items.Add(new ReaderStatus { LogicalId = (int)readerPort, OnlineTamperStatus = ReaderOnlineTamperStatus.Online });
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader initialization command.");

                return false;
            }
        }

        /// <summary>
        /// Hands a controller access response for a reader port to the card reader manager. Returns
        /// false on a wrong type, a failed parse or a null response, and on any exception, which is
        /// logged at debug level.
        /// </summary>
        bool processCardReaderAccessCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            CardReaderControllerAccessResponseCommand responseCommand;
            CardReaderPortType readerPort;
            CardReaderCommandDataConfig response;
            try
            {
                responseCommand = message as CardReaderControllerAccessResponseCommand;

                if (responseCommand != null)
                {
                    if (responseCommand.GetConfiguration(out readerPort, out response))
                    {
                        if (response != null)
                        {
                            // The port from the message selects the reader, and the decoded
                            // response is passed on as it stands.
                            cardReaderManager.ProcessControllerCommand(readerPort, response);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
                
                return true;
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader access command.");

                return false;
            }
        }

        bool processCardReaderNotifyReaderCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            CardReaderDisplaySecurityLevelCommand notifyReaderCommand;
            try
            {
                notifyReaderCommand = message as CardReaderDisplaySecurityLevelCommand;

                if (notifyReaderCommand != null)
                {
                    CardReaderDisplaySecurityLevelConfig response = notifyReaderCommand.GetConfiguration();

                    if (response != null)
                    {
                        // Readers is a bit mask in which bit n means reader n. For 0x05 the
                        // manager is called for readers 0 and 2.
                        byte readerFlags = response.Readers;
                        byte readerNumber = 0;
                        // Shifting right stops the loop after the highest set bit. A mask of 0
                        // calls nothing and still returns true.
                        while (readerFlags > 0)
                        {
                            if ((readerFlags & 1) == 1)
                            {
                                cardReaderManager.ProcessDisplaySecurityLevelCommand(readerNumber, response);
                            }
                            readerFlags >>= 1;
                            readerNumber++;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader security level command.");
            }

            // Reached when the message is of another type, or when something above threw.
            return false;
        }

        bool processCardReaderModifyDegradedMemoryCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            CardReaderModifyDegradedMemoryCommand modifyDegradedMemoryCommand;
            CardReaderPortType readerPort;
            ReaderDegradedMemoryConfig degradedMemoryConfig;
            try
            {
                modifyDegradedMemoryCommand = message as CardReaderModifyDegradedMemoryCommand;

                if (modifyDegradedMemoryCommand != null)
                {
                    if (modifyDegradedMemoryCommand.GetConfiguration(out readerPort, out degradedMemoryConfig))
                    {
                        if (degradedMemoryConfig != null)
                        {
                            // FirstCardRaw is passed along with the parsed config, so the manager
                            // also receives the card bytes as they arrived.
                            cardReaderManager.ProcessDegradedModeLegacyCodeActionForThisDevice(readerPort, degradedMemoryConfig, modifyDegradedMemoryCommand.FirstCardRaw);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader degraded memory command.");

                return false;
            }
        }

        bool processCardReaderDeleteRawCardBroadcastCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            try
            {
                CardReaderDeleteRawCardBroadcastCommand deleteCommand = message as CardReaderDeleteRawCardBroadcastCommand;

                if (deleteCommand != null)
                {
                    byte[] commandCardNumber = deleteCommand.CardNumber;

                    byte[] cardNumber;
                    // Card numbers shorter than CardDataLength are copied into a zero-filled array
                    // of that length, so 3 bytes become those 3 followed by zeros. A longer one
                    // makes Buffer.BlockCopy throw, which is caught and gives false.
                    if (commandCardNumber.Length == CardReaderUtilityFunctions.CardDataLength)
                    {
                        cardNumber = commandCardNumber;
                    }
                    else
                    {
                        cardNumber = new byte[CardReaderUtilityFunctions.CardDataLength];
                        Buffer.BlockCopy(commandCardNumber, 0, cardNumber, 0, commandCardNumber.Length);
                    }

                    // This command carries no degraded memory config, so null is passed along with
                    // the padded number and the bit length from the message.
                    cardReaderManager.ProcessDeleteCardBroadcast(null, cardNumber, deleteCommand.CardBitLength);

                    return true;
                }
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader delete raw card broadcast command.");
            }

            return false;
        }

        bool processCardReaderModifyDegradedMemoryBroadcastCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            try
            {
                CardReaderModifyDegradedMemoryBroadcastCommand modifyDegradedMemoryCommand = message as CardReaderModifyDegradedMemoryBroadcastCommand;

                if (modifyDegradedMemoryCommand != null)
                {
                    ReaderDegradedMemoryConfig degradedMemoryConfig;

                    if (modifyDegradedMemoryCommand.GetConfiguration(out degradedMemoryConfig))
                    {
                        if (degradedMemoryConfig != null)
                        {
                            // The message is treated as a deletion, with bit length 0, only when
                            // none of MasterCardStore, AddCode, ModifyFacility or CardRange is set
                            // and a first card is present. Every other combination goes to the
                            // degraded mode action.
                            if (!degradedMemoryConfig.MasterCardStore && !degradedMemoryConfig.AddCode && !degradedMemoryConfig.ModifyFacility && !degradedMemoryConfig.CardRange && degradedMemoryConfig.FirstCard != null)
                            {
                                // Strange combination of commands for add/delete a card
                                cardReaderManager.ProcessDeleteCardBroadcast(degradedMemoryConfig, modifyDegradedMemoryCommand.FirstCardRaw, 0);
                            }
                            else
                            {
                                // All other config for different actions

                                cardReaderManager.ProcessDegradedModeLegacyCodeActionBroadcast(degradedMemoryConfig, modifyDegradedMemoryCommand.FirstCardRaw);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader degraded memory broadcast command.");

                return false;
            }
        }

        /// <summary>
        /// Passes a reader's new format mask to the manager. It fails on a wrong type, a failed
        /// parse, a null mask or any exception.
        /// </summary>
        bool processCardReaderSetMultiFormatCodeMasksCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            CardReaderSetNewCodeMaskCommand setNewCodeMaskCommand;
            CardReaderPortType readerPort;
            CardFormatMasksConfig formatMask;
            try
            {
                setNewCodeMaskCommand = message as CardReaderSetNewCodeMaskCommand;

                if (setNewCodeMaskCommand != null)
                {
                    if (setNewCodeMaskCommand.GetConfiguration(out readerPort, out formatMask))
                    {
                        if (formatMask != null)
                        {
                            cardReaderManager.ProcessFormatMask(readerPort, formatMask);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader format command.");

                return false;
            }
        }

        /// <summary>
        /// Passes the parity config together with the number of data bits decoded from the same
        /// message. It fails on the same conditions as the mask handler.
        /// </summary>
        bool processCardReaderSetMultiFormatParityConfigCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            CardReaderSetNewParityMaskCommand setNewParityMaskCommand;
            CardReaderPortType readerPort;
            CardFormatParityConfig formatParityMask;
            int numberOfDataBits;
            try
            {
                setNewParityMaskCommand = message as CardReaderSetNewParityMaskCommand;

                if (setNewParityMaskCommand != null)
                {
                    if (setNewParityMaskCommand.GetConfiguration(out readerPort, out formatParityMask, out numberOfDataBits))
                    {
                        if (formatParityMask != null)
                        {
                            cardReaderManager.ProcessFormatParity(readerPort, formatParityMask, numberOfDataBits);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => "Failed to process reader parity command.");

                return false;
            }
        }

        bool processEraseProgramMemoryCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            EraseProgramMemoryCommand commandMessage = message as EraseProgramMemoryCommand;

            if (commandMessage != null)
            {
                // Request bank 0
                this.firmwareBankToDownload = 0;
                // -1 keeps bank 0 of this download from being taken for a repeat of a bank written
                // by an earlier one.
                this.lastFirmwareBankDownloaded = -1;
                // The bank 0 request is sent before the file is prepared. The first argument, 2,
                // is the same in every bank request in this class.
                CommunicationsManager.Instance.SendMessage(new BankDownloadRequest(2, this.firmwareBankToDownload), connection);

                // A download still open from an earlier erase is given up. Its stream is disposed
                // and the file deleted, with File.Exists checked every 100 ms until it reports the
                // file gone.
                if (this.firmwareDownloadFile != null)
                {
                    this.firmwareDownloadFile.Dispose();

                    while (true)
                    {
                        Thread.Sleep(100);

                        if (!File.Exists(firmwareDownloadFileName))
                        {
                            break;
                        }

                        File.Delete(firmwareDownloadFileName);
                    }
                }

                // FileMode.Create creates the file or truncates an existing one, and
                // FileShare.None refuses other opens of it while the download runs.
                this.firmwareDownloadFile = new FileStream(firmwareDownloadFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                // Filled with 0xFF so bank 0 starts from the same blank state as every later bank.
                for (int i = 0; i < this.currentFirmwareBank.Length; i++)
                {
                    this.currentFirmwareBank[i] = 0xFF;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        bool processRestartDeviceCommand(DeviceLoopMessageBase message)
        {
            RestartDeviceCommand commandMessage = message as RestartDeviceCommand;

            if (commandMessage != null)
            {
                // Only prints to the console and sets Application.Closing. Nothing else in this
                // method acts on the restart.
                Console.WriteLine("Restart Device Command Processed.");
                Application.Closing = true;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Receives one fragment of the current bank. When the block ends, it either asks for the
        /// bank again or writes it and moves on, and the final block starts the firmware update.
        /// </summary>
        bool processSoftwareDownloadCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            SoftwareDownloadCommand commandMessage = message as SoftwareDownloadCommand;

            if (commandMessage != null)
            {
                // A fragment of the bank already written is acknowledged without being copied
                // again. The check compares only with the last written bank, not with the bank
                // being requested.
                if (commandMessage.Bank == this.lastFirmwareBankDownloaded)
                {
                    // Deal with the possibility of packets arriving multiple times
                    return true;
                }

                // Without an open file, before any erase or after the download has finished,
                // fragments are dropped and still reported as handled.
                if (this.firmwareDownloadFile != null)
                {
                    int startByteIndex;
                    int length;
                    byte[] softwareFragment;
                    // GetPayload gives the message's buffer with the fragment's start index and
                    // length. The copy lands at BankOffset in the 256-byte bank, and a fragment
                    // reaching past byte 255 throws, which ProcessCommand catches and logs.
                    commandMessage.GetPayload(out softwareFragment, out startByteIndex, out length);

                    // Assemble the firmware downloaded in bank fragments
                    Buffer.BlockCopy(softwareFragment, startByteIndex, this.currentFirmwareBank, commandMessage.BankOffset, length);

                    // Only a fragment flagged EndOfBlock completes a bank. Earlier fragments just
                    // fill the buffer.
                    if ((commandMessage.SoftwareDownloadFlags & DownloadFlags.EndOfBlock) != 0)
                    {
                        // Calculate bank checksum
                        int bankChecksum = 0;

                        for (int i = 0; i < this.currentFirmwareBank.Length; i++)
                        {
                            bankChecksum += this.currentFirmwareBank[i];
                        }

                        // The bank is accepted when the low byte of minus its byte sum equals
                        // BankChecksum, which means the bytes and the checksum add up to a
                        // multiple of 256. If the bytes sum to 0x1234, -0x1234 as a byte is 0xCC,
                        // so BankChecksum must be 0xCC. All 256 bytes count, 0xFF filler included.
                        if ((byte)(bankChecksum * -1) != commandMessage.BankChecksum)
                        {
                            // Request the bank again if there was a mismatch
                            CommunicationsManager.Instance.SendMessage(new BankDownloadRequest(2, this.firmwareBankToDownload), connection);

                            // Reset the bank
                            for (int i = 0; i < this.currentFirmwareBank.Length; i++)
                            {
                                this.currentFirmwareBank[i] = 0xFF;
                            }
                        }
                        else
                        {
                            // Write out to file
                            this.firmwareDownloadFile.Write(this.currentFirmwareBank, 0, this.currentFirmwareBank.Length);

                            // EndOfDownload is looked at only on a bank that passed its checksum,
                            // after that bank has been written. Each written bank adds all 256
                            // buffer bytes to the file, even if fragments covered fewer.
                            if ((commandMessage.SoftwareDownloadFlags & DownloadFlags.EndOfDownload) != 0)
                            {
                                // End of file has been reached
                                this.firmwareDownloadFile.Dispose();
                                // Clearing the field makes later fragments drop until the next
                                // erase opens a new file.
                                this.firmwareDownloadFile = null;

                                // Launch firmware update
                                this.firmwareUpdater.PerformUpdate();
                            }
                            else
                            {
                                // Request the next bank
                                this.lastFirmwareBankDownloaded = this.firmwareBankToDownload;
                                // The bank just written becomes the one whose repeats are ignored,
                                // and the next number is requested.
                                this.firmwareBankToDownload++;
                                CommunicationsManager.Instance.SendMessage(new BankDownloadRequest(2, this.firmwareBankToDownload), connection);

                                // Reset the bank
                                for (int i = 0; i < this.currentFirmwareBank.Length; i++)
                                {
                                    this.currentFirmwareBank[i] = 0xFF;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }
        #endregion -----*** Legacy Commands ***-----

        bool processExpansionCardStatusCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            RequestExpansionCardStatusCommand commandMessage = message as RequestExpansionCardStatusCommand;

            if (commandMessage != null)
            {
                // Logs the command, then has the status manager produce the expansion card report.
                // No reply is built here.
                Logger.LogDebugMessage(Solrovia.Peripheral.Common.LoggerClassPrefixes.CommandProcessor, () => String.Format("Expansion card status command. {0}.", commandMessage));

                StatusManager.Instance.ExpansionCards.TriggerExpansionCardsReport();

                return true;
            }

            return false;
        }

        bool processRequestSerialNumberCommand(DeviceLoopMessageBase message, ConnectionType connection)
        {
            // Serial number requests are answered by the response processor on the requesting
            // connection.
            RequestSerialNumberCommand requestSerialNumberCommand = message as RequestSerialNumberCommand;

            if (requestSerialNumberCommand != null)
            {
                StatusManager.Instance.DeviceResponseProcessor.SendSerialNumberResponse(connection);
                return true;
            }

            return false;
        }

        static bool fctPassedFlag()
        {
            byte[] fctPassCode = new byte[1];

            // True only when the read succeeds and the single byte read with these arguments
            // equals 89. A failed read counts as not passed.
            if (DataFlash.Instance.ReadData(1057, 66, fctPassCode))
            {
                if (fctPassCode[0] == 89)
                    return true;
            }

            return false;
        }

        bool processSetSerialNumberCommand(DeviceLoopMessageBase message)
        {
            // Operations to check for FCT completion is overkill but is a double-check and provides us with an opportunity to control behaviour at a later date

            SetSerialNumberCommand setSerialNumberCommand = message as SetSerialNumberCommand;

            if (setSerialNumberCommand == null)
                return false;

            bool fctPassed = fctPassedFlag();
            bool existingSerialValid = SerialNumberAgent.IsSerialNumberValid(ConfigurationManager.Instance.SerialNumber);

            // The serial is refused only when both checks fail. A unit that already has a valid
            // serial can be given a new one without the FCT flag, and a unit with the flag set can
            // be given its first. A refusal only logs and does not set the LED status.
            if (!existingSerialValid && !fctPassed)
            {
                Logger.LogErrorMessage(Solrovia.Peripheral.Common.LoggerClassPrefixes.CommandProcessor, () => "Can't set serial number of a unit that hasn't passed FCT");

                return false;
            }

            // The serial is stored as its ASCII bytes. Under Encoding.ASCII, characters outside
            // ASCII become '?'.
            byte[] serialNumberData = System.Text.Encoding.ASCII.GetBytes(setSerialNumberCommand.SerialNumber);
            bool status = SerialNumberAgent.Instance.Update(serialNumberData);

            // A failed flash write marks a data flash access error and stops before the
            // configuration or the MAC address is touched.
            if (!status)
            {
                StatusLed.AddStatus(SystemStatus.DataFlashAccessError);
                return false;
            }

            // Strictly speaking we do not need to read back the data after a set as it has already been via Update()
            byte[] readData = new byte[SerialNumberAgent.MaxSerialNumberLength];

            status = SerialNumberAgent.Instance.Read(ref readData);

            // SequenceEqual also compares lengths, so the buffer that Read leaves in readData must
            // hold exactly the written bytes for the configuration to be updated. The value Read
            // returned is overwritten in both branches.
            if (readData.SequenceEqual(serialNumberData))
            {
                ConfigurationManager.Instance.SerialNumber = setSerialNumberCommand.SerialNumber;
                // The stored configuration value is compared with the command's serial using the
                // invariant culture, so status ends true only if the value reads back the same.
                status = String.Compare(ConfigurationManager.Instance.SerialNumber, setSerialNumberCommand.SerialNumber, CultureInfo.InvariantCulture, CompareOptions.None) == 0;
            }
            else
            {
                // A serial number that does not read back as written was not set: no MAC is written.
                status = false;
            }

            if (status)
            {
                byte[] macAddress = DeviceMacAddress.Empty;

                try
                {
                    // Also setup first two bytes of the MAC address
                    string[] serialNumberComponents = setSerialNumberCommand.SerialNumber.Split('-');
                    // Only a serial with exactly three hyphen-separated parts changes the MAC. The
                    // third part is parsed as an int, and its low 16 bits are split into two
                    // bytes: for 1234 (0x04D2), the major byte is 0x04 and the minor 0xD2. Other
                    // serials write the Empty MAC bytes as they are.
                    if (serialNumberComponents.Length == 3)
                    {
                        // Int32.Parse throws on a part that is not a number. The catch below turns
                        // that into false, and the LED status is set.
                        int serialNumberAsInt = Int32.Parse(serialNumberComponents[2]);
                        macAddress[DeviceMacAddress.MacAddressMajorIndex] = (byte)(serialNumberAsInt >> 8);
                        macAddress[DeviceMacAddress.MacAddressMinorIndex] = (byte)serialNumberAsInt;
                    }

                    DataFlashConfig config = new DataFlashConfig(DataFlash.Instance);

                    config.MacAddress = macAddress;

                    status = config.Update();
                }
                catch
                {
                    status = false;
                }
            }

            // Any failure from the read-back onward also raises the data flash access error on the
            // status LED.
            if (!status)
            {
                StatusLed.AddStatus(SystemStatus.DataFlashAccessError);
            }

            return status;
        }

        bool processSetExpansionCardConfigurationCommand(DeviceLoopMessageBase message)
        {
            SetExpansionCardConfigurationCommand configurationCommand = message as SetExpansionCardConfigurationCommand;

            if (configurationCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => configurationCommand.ToString());

                ExpansionCardConfiguration[] configurations;
                // Both arrays start at each enum's zero value for every slot. Slots that no
                // configuration names keep that value and are written to the configuration too, so
                // a message replaces the whole slot table.
                ExpansionCardType[] cardTypes = new ExpansionCardType[ExpansionCardManager.SlotCount];
                ExpansionCardConfigurationPortType[] cardPorts = new ExpansionCardConfigurationPortType[ExpansionCardManager.SlotCount];

                configurationCommand.GetConfiguration(out configurations);

                // At most SlotCount configurations are read. A port outside Port1 to Port4 is
                // skipped, and when two configurations name the same port the later one wins.
                for (int i = 0; i < Math.Min(configurations.Length, ExpansionCardManager.SlotCount); i++)
                {
                    int slotNumber = getSlotNumberFromPhysicalPort(configurations[i].PhysicalPort);

                    if (slotNumber >= 0)
                    {
                        cardTypes[slotNumber] = getCardTypeFromConfiguration(configurations[i].CardType);
                        cardPorts[slotNumber] = configurations[i].PortType;
                    }
                }

                for (int i = 0; i < ExpansionCardManager.SlotCount; i++)
                {
                    // Expansions is indexed from 1, so slot 0 is written to Expansions[1].
                    ConfigurationManager.Instance.Expansions[i + 1].Type = cardTypes[i];
                    ConfigurationManager.Instance.Expansions[i + 1].PortType = cardPorts[i];
                }

                return true;
            }

            return false;
        }

        int getSlotNumberFromPhysicalPort(ExpansionCardConfigurationPhysicalPort port)
        {
            // Port1 to Port4 map to slots 0 to 3. Any other port gives -1, which the caller skips.
            switch (port)
            {
                case ExpansionCardConfigurationPhysicalPort.Port1:
                    return 0;
                case ExpansionCardConfigurationPhysicalPort.Port2:
                    return 1;
                case ExpansionCardConfigurationPhysicalPort.Port3:
                    return 2;
                case ExpansionCardConfigurationPhysicalPort.Port4:
                    return 3;
                default:
                    return -1;
            }
        }

        ExpansionCardType getCardTypeFromConfiguration(ExpansionCardConfigurationExpansionCardType type)
        {
            // Types without a mapping become NoExpansion.
            switch (type)
            {
                case ExpansionCardConfigurationExpansionCardType.CardOfInputs:
                    return ExpansionCardType.CardOfInputs;
                case ExpansionCardConfigurationExpansionCardType.CardOfInputsAndRelayOutputs:
                    return ExpansionCardType.CardOfInputsAndRelayOutputs;
                case ExpansionCardConfigurationExpansionCardType.CardOf8Doors:
                    return ExpansionCardType.CardOf8Doors;
                case ExpansionCardConfigurationExpansionCardType.OSDPCardReader:
                    return ExpansionCardType.OSDPCardReader;
                case ExpansionCardConfigurationExpansionCardType.Wiegand16InputsAndTTL16OutputDoorCardReader:
                    return ExpansionCardType.Wiegand16InputsAndTTL16OutputDoorCardReader;
                case ExpansionCardConfigurationExpansionCardType.TTL16InputsAndRelayOutputsDoorCardReader:
                    return ExpansionCardType.TTL16InputsAndRelayOutputsDoorCardReader;
                case ExpansionCardConfigurationExpansionCardType.Wiegand16InputsAndRelay16OutputDoorCardReader:
                    return ExpansionCardType.Wiegand16InputsAndRelay16OutputDoorCardReader;
                default:
                    return ExpansionCardType.NoExpansion;
            }
        }

        bool processSetControllerMessaging(SetControllerMessaging controllerMessagingCommand)
        {
            if (controllerMessagingCommand == null)
            {
                return false;
            }

            MessagingFlags controllerMessaging;
            if (!controllerMessagingCommand.GetConfiguration(out controllerMessaging))
            {
                return false;
            }

            Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => controllerMessagingCommand.ToString());

            // The decoded flags replace the stored messaging flags outright, including an
            // InputResistanceValues flag set earlier by a resistance command.
            ConfigurationManager.Instance.ControllerMessaging = controllerMessaging;

            // With LocalCommunications set, every input gets the same defaults: not reported, hit
            // count 3, 1 percent tolerance, alarm 20000, secure 10000, masking and range reduction
            // 0. Every output becomes unconfigured, so earlier controller settings do not carry
            // over.
            if (controllerMessaging.Has(MessagingFlags.LocalCommunications))
            {
                foreach (var inputConfiguration in ConfigurationManager.Instance.Inputs.Items)
                {
                    inputConfiguration.ReportPoint = false;
                    inputConfiguration.HitCount = 3;
                    inputConfiguration.Tolerance = ResistorTolerance.Percent1;
                    inputConfiguration.AlarmResistance = 20000;
                    inputConfiguration.SecureResistance = 10000;
                    inputConfiguration.MaskingResistance = 0;
                    inputConfiguration.RangeReductionResistance = 0;
                }

                foreach (var outputConfiguration in ConfigurationManager.Instance.Outputs.Items)
                {
                    outputConfiguration.IsConfigured = false;
                }
            }

            return true;
        }

        bool processSetBaudRateCommand(DeviceLoopMessageBase message)
        {
            SetPortBaudRateCommand baudRateCommand = message as SetPortBaudRateCommand;

            if (baudRateCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => baudRateCommand.ToString());

                // The baud rate is stored as given, with no range check here.
                ConfigurationManager.Instance.OsdpBaudRate = baudRateCommand.BaudRate;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the key's string form as the OSDP secure channel base key, replacing the previous
        /// one.
        /// </summary>
        bool processSetOsdpEncryptionKeyCommand(DeviceLoopMessageBase message)
        {
            SetOsdpEncryptionKeyCommand encryptionKeyCommand = message as SetOsdpEncryptionKeyCommand;

            if (encryptionKeyCommand != null)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => encryptionKeyCommand.ToString());

                ConfigurationManager.Instance.OsdpSecureChannelBaseKey = encryptionKeyCommand.EncryptionKeyAsString;

                return true;
            }

            return false;
        }

        bool processSetDeviceFlags(SetDeviceFlags deviceFlagsCommand)
        {
            if (deviceFlagsCommand == null)
            {
                return false;
            }

            DeviceFlags deviceFlags;
            if (!deviceFlagsCommand.GetConfiguration(out deviceFlags))
            {
                return false;
            }

            Logger.LogDebugMessage(LoggerClassPrefixes.CommandProcessor, () => deviceFlagsCommand.ToString());

            // Only BeepReaderWhenCardPresent is read from the flags. Other bits in the message
            // change nothing here.
            ConfigurationManager.Instance.BeepReaderWhenCardPresent = deviceFlags.Has(DeviceFlags.BeepReaderWhenCardPresent);

            return true;
        }
    }
}
