/*
 * Dispatches each non-broadcast device-loop message by its function code to a private handler,
 * which checks the message's runtime type and, for the query commands, gathers state from the
 * onboard inputs, the PCB, the counters or the configuration and sends one reply through
 * CommunicationsManager. The version numbers and the running image are read from
 * ConfigurationManager once, in the static constructor, and every later version request shares
 * them. A handler returns false only when the message is not of the type its code implies, and
 * only that result makes ProcessCommand log the raw bytes as a critical failure. The set and
 * restart handlers return true at once without reading the message.
 */
using System;

using Solrovia.Peripheral.Common;

using Solrovia.Peripheral.Messaging.DeviceLoopMessages;

using Solrovia.Peripheral.Hal;

using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8603;

using Solrovia.Peripheral.Common.Configuration;

namespace Solrovia.Peripheral.Communications
{
    public static class CommandProcessor
    {
        /// <summary>
        /// These starting values do not last: static field initializers run before the static
        /// constructor body, which replaces all three with values from configuration.
        /// </summary>
        static FirmwareVersion applicationVersion = new FirmwareVersion("01.00");
        static FirmwareVersion bootloaderVersion = new FirmwareVersion("01.00");
        static FirmwareVersion osVersion = new FirmwareVersion("01.00");

        /// <summary>
        /// Running image reported in each version reply; assigned once, in the static constructor.
        /// </summary>
        static BootImage8603 runningImage;

        /// <summary>
        /// Runs once, before the first use of any member, so the versions and image are a snapshot
        /// of configuration at that moment and later configuration changes never reach
        /// VersionResponse. If anything here throws, the type fails to initialise and each later
        /// call to ProcessCommand throws TypeInitializationException to its caller, outside the
        /// method's own catch.
        /// </summary>
        static CommandProcessor()
        {
            applicationVersion = new FirmwareVersion(ConfigurationManager.Instance.ApplicationVersion);
            bootloaderVersion = new FirmwareVersion(ConfigurationManager.Instance.BootloaderVersion);
            osVersion = new FirmwareVersion(ConfigurationManager.Instance.OSVersion);

            runningImage = ConfigurationManager.Instance.RunningImage;
        }

        /// <summary>
        /// Entry point for each received message. Any exception raised inside, including one from a
        /// null message or from a handler, is caught and logged as an error, so it never reaches
        /// the caller.
        /// </summary>
        public static void ProcessCommand(DeviceLoopMessageBase message)
        {
            // Becomes true only when a handler returns false. That means the message object was
            // not of the type its function code implies, and it alone triggers the critical log
            // below.
            bool parseFailed = false;

            try
            {
                // Broadcast messages skip the switch entirely, so no handler runs, no reply is
                // sent and nothing is logged for them.
                if (message.Broadcast)
                {
                    parseFailed = false;
                }
                else
                {
                    // Each case calls its handler and sets parseFailed when it returns false; the
                    // break inside the true branch leaves the switch just as the trailing break
                    // does, so both paths end the case.
                    switch (message.FunctionCode)
                    {
                        // handshake
                        // querystatus
                        // read
                        case RequestInputStatesCommand.FunctionCodeValue:
                            if (processRequestInputStatesCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // write and verify

                        // set output (LED, Flag, PanicAlarm) states
                        case SetOutputsCommand.FunctionCodeValue:
                            if (processSetOutputsCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // request input state messages

                        // request tamper message

                        // request power supply states
                        case RequestTamperAndPowerSupplyStateCommand.FunctionCodeValue:
                            if (processRequestTamperAndPowerSupplyStateCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // request parity/checksum/data errors
                        case RequestErrorCountsCommand.FunctionCodeValue:
                            if (processRequestErrorCountsCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // request firmware version
                        case RequestVersionNumberCommand.FunctionCodeValue:
                            if (processRequestVersionNumberCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // set input resistance values
                        case SetOnboardInputResistanceValuesCommand.FunctionCodeValue:
                            if (processSetOnboardInputResistanceValuesCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // set input hit count
                        case SetInputHitCountsCommand.FunctionCodeValue:
                            if (processSetInputHitCountsCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // set master/slave behaviour

                        // set end of line resistor tolerances
                        case SetEndOfLineResistorTolerancesCommand.FunctionCodeValue:
                            if (processSetEndOfLineResistorTolerancesCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;


                        // set ADC resolution
                        case SetResolutionForAnalogInputsCommand.FunctionCodeValue:
                            if (processSetResolutionForAnalogInputsCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // set counter flash period

                        // expansion inputs
                        case SetExpansionInputResistanceValuesCommand.FunctionCodeValue:
                            if (processSetExpansionInputResistanceValuesCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // set configured inputs
                        case SetConfiguredInputsCommand.FunctionCodeValue:
                            if (processSetConfiguredInputsCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // set configured outputs
                        case SetConfiguredOutputsCommand.FunctionCodeValue:
                            if (processSetConfiguredOutputsCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;
                        
                        // Check running image

                        // Change running image

                        // Restart device
                        case RestartDeviceCommand.FunctionCodeValue:
                            if (processRestartDeviceCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // Request printed serial number
                        case RequestSerialNumberCommand.FunctionCodeValue:
                            if (processRequestSerialNumberCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // Set printed serial number
                        case SetSerialNumberCommand.FunctionCodeValue:
                            if (processSetSerialNumberCommand(message))
                            {
                                break;
                            }
                            else
                            {
                                parseFailed = true;
                            }
                            break;

                        // Request Linux logs
                        // Set logging information

                        // Reader specific messages

                        default:
                            // Function codes without a case land here and are dropped; parseFailed
                            // stays false, so an unknown code is neither answered nor logged.
                            break;
                    }
                }

                if (parseFailed)
                {
                    // BitConverter.ToString renders only the message's own slice of Data, from
                    // Offset for Length bytes, as hyphen-separated hex; for example the bytes 0x01
                    // and 0xAB give 01-AB. The text is built inside a lambda handed to the logger.
                    Logger.LogCriticalMessage(LoggerClassPrefixes.COM, () => { return "Could not parse received command (" + BitConverter.ToString(message.Data, message.Offset, message.Length) + ")!"; });
                }
            }
            catch (Exception ex)
            {
                // Exception.ToString includes the type, message and stack trace; the exception is
                // swallowed after logging.
                Logger.LogErrorMessage(LoggerClassPrefixes.COM, () => { return "ProcessCommand caught an exception : " + ex; });
            }
        }
        /// <summary>
        /// Answers an input-state request by reading the 16 onboard inputs, indices 0 to 15 in
        /// order, and sending them together in one OnboardInputChangedStateAlarm. Returns false,
        /// sending nothing, when the message is not a RequestInputStatesCommand.
        /// </summary>
        private static bool processRequestInputStatesCommand(DeviceLoopMessageBase message)
        {
            RequestInputStatesCommand command = message as RequestInputStatesCommand;

            if (null != command)
            {
                // Array size and loop bound must stay equal; a larger bound would throw
                // IndexOutOfRangeException, which ProcessCommand catches and logs as an error
                // rather than as a parse failure.
                InputStatus[] states = new InputStatus[16];
                
                for (int onboardInput = 0; onboardInput < 16; ++onboardInput)
                {
                    states[onboardInput] = OnboardInputs.Instance.GetInputPointStatus(onboardInput);
                }

                CommunicationsManager.SendMessage(new OnboardInputChangedStateAlarm(states));
            }
            else
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns true without reading the message, so this code is accepted without any reply or
        /// parse-failure log.
        /// </summary>
        private static bool processSetOutputsCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        /// <summary>
        /// Replies with the tamper and power-supply states read from Pcb at the moment of the
        /// request.
        /// </summary>
        private static bool processRequestTamperAndPowerSupplyStateCommand(DeviceLoopMessageBase message)
        {
            RequestTamperAndPowerSupplyStateCommand command = message as RequestTamperAndPowerSupplyStateCommand;

            if (null != command)
            {
                // No reader tamper statuses are included; the cast only gives the null argument an
                // array type.
                CommunicationsManager.SendMessage(new TamperOrPowerChangedStateAlarm(Pcb.Tamper, Pcb.PowerSupplyStatus, (ReaderOnlineTamperStatus[])null));
            }
            else
            {
                return false;
            }
            
            return true;
        }
        /// <summary>
        /// Replies with four counters in the order parity, checksum, data errors, then contention
        /// timeouts. Each counter is looked up by the string name of its CounterIndex member, so
        /// renaming a member changes the key that is looked up.
        /// </summary>
        private static bool processRequestErrorCountsCommand(DeviceLoopMessageBase message)
        {
            RequestErrorCountsCommand command = message as RequestErrorCountsCommand;

            if (null != command)
            {
                CommunicationsManager.SendMessage(new ErrorCountsResponse(CounterManager.GetCounter(CounterIndex.ParityErrors.ToString()), CounterManager.GetCounter(CounterIndex.ChecksumErrors.ToString()), CounterManager.GetCounter(CounterIndex.DataErrors.ToString()), CounterManager.GetCounter(CounterIndex.ContentionTimeouts.ToString())));
            }
            else
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Sends the version snapshot taken in the static constructor; nothing beyond the message's
        /// type is read from the request.
        /// </summary>
        private static bool processRequestVersionNumberCommand(DeviceLoopMessageBase message)
        {
            RequestVersionNumberCommand command = message as RequestVersionNumberCommand;

            if (null != command)
            {
                CommunicationsManager.SendMessage(new VersionResponse(applicationVersion, bootloaderVersion, osVersion, runningImage));
            }
            else
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// This handler and those following it, through the restart handler, ignore the message and
        /// return true, so their codes are accepted with no effect and no reply.
        /// </summary>
        private static bool processSetOnboardInputResistanceValuesCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processSetInputHitCountsCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processSetEndOfLineResistorTolerancesCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processSetResolutionForAnalogInputsCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processSetExpansionInputResistanceValuesCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processSetConfiguredInputsCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processSetConfiguredOutputsCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        private static bool processRestartDeviceCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
        /// <summary>
        /// Replies with the configured serial number. Returns false only for a message of the wrong
        /// type.
        /// </summary>
        private static bool processRequestSerialNumberCommand(DeviceLoopMessageBase message)
        {
            RequestSerialNumberCommand command = message as RequestSerialNumberCommand;

            if (null != command)
            {
                // Read on every request rather than cached, unlike the version fields.
                string serialNumber = ConfigurationManager.Instance.SerialNumber;

                // With no configured serial number, nothing is sent yet the method still returns
                // true, so the requester gets no reply and no failure is logged.
                if (null != serialNumber)
                {
                    CommunicationsManager.SendMessage(new SerialNumberResponse(serialNumber));
                }
            }
            else
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns true without storing anything, so no serial number is written and no reply is
        /// sent.
        /// </summary>
        private static bool processSetSerialNumberCommand(DeviceLoopMessageBase message)
        {
            return true;
        }
    }
}
