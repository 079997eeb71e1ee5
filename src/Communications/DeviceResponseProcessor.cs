/*
 * Builds device loop messages from configuration, status, expansion card and reader state, and
 * hands each one to CommunicationsManager.Instance for sending. The class is a lazily created
 * singleton: CreateInstance must run before Instance is read, and the constructor caches the
 * firmware versions and running boot image from ConfigurationManager. Every public send method
 * does nothing when CommunicationsManager.Instance is null. Methods that take a ConnectionType
 * reply over that connection; the rest use the single-argument SendMessage. Input statuses come
 * from getInputsStatus, and analog alarms are grouped into runs of consecutive points before
 * sending.
 */
using System;
using System.Collections.Generic;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Configuration;
using Solrovia.Peripheral.Common.Status;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8603;
using ReaderStatus = Solrovia.Peripheral.Common.Status.ReaderStatus;
using InputStatus = Solrovia.Peripheral.Common.InputStatus;

namespace Solrovia.Peripheral.Communications
{
    public class DeviceResponseProcessor : IDeviceResponseProcessor
    {
        /// <summary>
        /// Creates the single instance on the first call and returns that same object on later
        /// calls. The constructor dereferences ConfigurationManager.Instance, so configuration must
        /// already be available when this is first called.
        /// </summary>
        public static DeviceResponseProcessor CreateInstance()
        {
            if (instance == null)
            {
                instance = new DeviceResponseProcessor();
            }
            return instance;
        }

        /// <summary>
        /// Unlike CreateInstance, this never creates the object. Before CreateInstance has run, it
        /// logs an error and returns null, so callers get null rather than an exception.
        /// </summary>
        public static IDeviceResponseProcessor Instance
        {
            get
            {
                if (instance == null)
                {
                    instanceMustBeCreated();
                }

                return instance;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, which replaces all three versions
        /// with configured values. These defaults are therefore never what
        /// SendVersionNumberResponse reports.
        /// </summary>
        private FirmwareVersion applicationVersion = new FirmwareVersion("01.00");
        private FirmwareVersion bootloaderVersion = new FirmwareVersion("01.00");
        private FirmwareVersion osVersion = new FirmwareVersion("01.00");
        private BootImage8603 runningImage;

        private static DeviceResponseProcessor instance;

        /// <summary>
        /// Versions and the running image are read once here and cached. SendVersionNumberResponse
        /// reports the values present when the instance was created, not any later configuration
        /// change.
        /// </summary>
        private DeviceResponseProcessor()
        {
            applicationVersion = new FirmwareVersion(ConfigurationManager.Instance.ApplicationVersion);
            bootloaderVersion = new FirmwareVersion(ConfigurationManager.Instance.BootloaderVersion);
            osVersion = new FirmwareVersion(ConfigurationManager.Instance.OSVersion);
            runningImage = ConfigurationManager.Instance.RunningImage;
        }

        /// <summary>
        /// Only logs the problem; the Instance getter still returns the null field afterwards.
        /// </summary>
        private static void instanceMustBeCreated()
        {
            Logger.LogErrorMessage(LoggerClassPrefixes.DeviceResponseProcessor, () =>
                "Instance must be created before usage. Call CreateInstance() method before using this property.");
        }

        /// <summary>
        /// Sends caller-supplied tamper, power and reader states through the one-argument
        /// SendMessage. The overload below reads the same three values from StatusManager and
        /// replies on a given connection instead.
        /// </summary>
        public void SendTamperAndPowerSupplyStatus(bool tamperActive, PowerSupplyStatus powerSupplyStatus,
            ReaderOnlineTamperStatus[] readersStatus)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            var message = new TamperOrPowerChangedStateAlarm(tamperActive, powerSupplyStatus, readersStatus);
            CommunicationsManager.Instance.SendMessage(message);
        }

        public void SendTamperAndPowerSupplyStatus(ConnectionType connection)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            var message = new TamperOrPowerChangedStateAlarm(StatusManager.Instance.Device.TamperActive,
                StatusManager.Instance.Device.PowerSupplyStatus, StatusManager.Instance.Readers.ReadersStatus);
            CommunicationsManager.Instance.SendMessage(message, connection);
        }

        public void SendCurrentExpansionCardStatuses(ExpansionCardStatus[] expansionCardStatus)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new ExpansionCardChangedStateAlarm(expansionCardStatus));
        }

        /// <summary>
        /// Builds the same ExpansionCardChangedStateAlarm as SendCurrentExpansionCardStatuses, over
        /// the same default route.
        /// </summary>
        public void SendCurrentLegacyExpansionCardStatuses(ExpansionCardStatus[] expansionCardStatus)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new ExpansionCardChangedStateAlarm(expansionCardStatus));
        }

        public void SendCurrentExpansionCardTypes(ExpansionCardType[] expansionCardTypes)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new ExpansionCardTypesAlarm(expansionCardTypes));
        }

        /// <summary>
        /// Send the current input statuses
        /// </summary>
        /// <param name="connection">The connection to send this data over</param>
        public void SendCurrentInputStatuses(ConnectionType connection)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            // Either flag selects per-owner reporting of every input point, including analog
            // readings. Otherwise only the onboard card and the first two 8204 input cards are
            // reported, as fixed 8-point legacy blocks without analog values.
            if (ConfigurationManager.Instance.ControllerMessaging.Has(MessagingFlags.Backcompatibility) ||
                ConfigurationManager.Instance.ControllerMessaging.Has(MessagingFlags.AllInputPoints))
            {
                foreach (var owner in ConfigurationManager.GetOwnerTypes())
                {
                    // Only the onboard card and the four 8204 input cards send analog readings;
                    // every other owner type sends digital statuses only.
                    if (owner == OwnerType.EightConMainCard)
                    {
                        CommunicationsManager.Instance.SendMessage(
                            new AnalogInputStatesResponse(owner,
                                OnboardInputs.Instance.CurrentAdcReadings),
                            connection);
                    }
                    else if (owner == OwnerType.Solrovia8204InputCard1 || owner == OwnerType.Solrovia8204InputCard2 ||
                             owner == OwnerType.Solrovia8204InputCard3 || owner == OwnerType.Solrovia8204InputCard4)
                    {
                        // The owner enum offset gives the card index, e.g. Solrovia8204InputCard3
                        // minus Solrovia8204InputCard1 is 2.
                        var iec = ExpansionCardManager.Instance.InputExpansionCard(owner - OwnerType.Solrovia8204InputCard1)
                            as Solrovia8204InputCard;
                        // An empty slot or a card of another type skips the analog message, but
                        // its digital statuses are still requested by the loop below.
                        if (iec != null)
                        {
                            CommunicationsManager.Instance.SendMessage(
                                new AnalogInputStatesResponse(owner,
                                    iec.GetAdcReadings()),
                                connection);
                        }
                    }

                    // getInputsStatus supplies the statuses. Each part that GetPart returns
                    // (called with 0 and 50) becomes one InputsChangedStateAlarm carrying that
                    // part's starting point and data.
                    foreach (var part in MessageGenericPart<InputStatus>.GetPart(0, getInputsStatus(owner),
                        50))
                    {
                        CommunicationsManager.Instance.SendMessage(
                            new InputsChangedStateAlarm(owner, part.StartingPoint,
                                part.Data), connection);
                    }
                }
            }
            else // otherwise, aggregate inputs back to their legacy points (exclude analog types)
            {
                var onboardStatuses = getInputsStatus(OwnerType.EightConMainCard);
                // getInputsStatus always builds 8 statuses for the onboard card, so this check
                // passes whenever this branch runs.
                if (onboardStatuses.Length == 8)
                {
                    CommunicationsManager.Instance.SendMessage(
                        new OnboardInputChangedStateAlarm(onboardStatuses),
                        connection);
                }

                var legacyStatuses1 = getInputsStatus(OwnerType.Solrovia8204InputCard1);
                // An empty slot or a non-8204 card gives an empty array here, so no legacy block
                // is sent for it.
                if (legacyStatuses1.Length == 8)
                {
                    var ips =
                        new InputPoint[8];
                    for (var i = 0; i < ips.Length; i++)
                    {
                        // Card 1 inputs are offset by 8, so its input 3 becomes legacy point 11.
                        ips[i] = new InputPoint(i + 8,
                            legacyStatuses1[i]);
                    }

                    CommunicationsManager.Instance.SendMessage(
                        new LegacyInputChangedStateAlarm(ips),
                        connection);
                }
                
                var legacyStatuses2 = getInputsStatus(OwnerType.Solrovia8204InputCard2);
                if (legacyStatuses2.Length == 8)
                {
                    var ips =
                        new InputPoint[8];
                    for (var i = 0; i < ips.Length; i++)
                    {
                        // Card 2 uses offset 16, so its input 0 is legacy point 16. Cards 3 and 4
                        // have no legacy block and send nothing in this mode.
                        ips[i] = new InputPoint(i + 16,
                            legacyStatuses2[i]);
                    }

                    CommunicationsManager.Instance.SendMessage(
                        new LegacyInputChangedStateAlarm(ips),
                        connection);
                }
            }
        }

        /// <summary>
        /// Returns one status per input point of the owner, indexed from 0. The onboard card always
        /// yields 8. Owners outside the Solrovia8204InputCard1 to ENCPowerExtender1 enum range
        /// yield an empty array, as does an empty slot.
        /// </summary>
        private InputStatus[] getInputsStatus(OwnerType owner)
        {
            if (owner == OwnerType.EightConMainCard)
            {
                var boardInputsCount = 8;
                var inputStatus = new InputStatus[boardInputsCount];
                for (var i = 0; i < boardInputsCount; i++)
                {
                    inputStatus[i] = OnboardInputs.Instance.GetInputPointStatus(i);
                }

                return inputStatus;
            }

            // This range test relies on the enum order. The input cards come first and
            // ENCPowerExtender1 last, and owners in between get their slot index from the
            // subtraction below.
            if (owner < OwnerType.Solrovia8204InputCard1 || owner > OwnerType.ENCPowerExtender1)
            {
                return new InputStatus[0];
            }

            var inputCount = 0;
            // The slot index is the enum offset from Solrovia8204InputCard1, so
            // Solrovia8204InputCard2 reads slot 1. For the power extender, this lookup is replaced
            // on the next lines by FirstStarExpansionCard.
            var ecBase = ExpansionCardManager.Instance.GetExpansionCard(owner - OwnerType.Solrovia8204InputCard1);
            if (owner == OwnerType.ENCPowerExtender1)
            {
                // The count of 124 is fixed here and used for whatever card FirstStarExpansionCard
                // returns, as long as it is not null.
                inputCount = 124;
                ecBase = ExpansionCardManager.Instance.FirstStarExpansionCard;
            }

            if (ecBase != null)
            {
                // A Solrovia8204InputCard reports its 8 inputs and the power extender the 124
                // counted above; any other card type yields an empty array.
                if (owner != OwnerType.ENCPowerExtender1)
                {
                    inputCount = ecBase is Solrovia8204InputCard ? Solrovia8204InputCard.InputCount : 0;
                }

                var inputStatus = new InputStatus[inputCount];
                for (var i = 0; i < inputCount; i++)
                {
                    inputStatus[i] = ecBase.GetInputPointStatus(i);
                }

                return inputStatus;
            }

            return new InputStatus[0];
        }

        public void SendErrorCountsResponse(ConnectionType connection)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(
                new ErrorCountsResponse((CounterManager.GetCounter("ParityErrors")),
                    (CounterManager.GetCounter("ChecksumErrors")),
                    (CounterManager.GetCounter("DataErrors")),                    
                    (CounterManager.GetCounter("ContentionTimeouts"))),
                connection);
        }

        public void SendVersionNumberResponse(ConnectionType connection)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(
                new VersionResponse(applicationVersion, bootloaderVersion, osVersion, runningImage), connection);
        }

        public void SendSerialNumberResponse(ConnectionType connection)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            var serial = ConfigurationManager.Instance.SerialNumber;
            // A null or empty serial number sends no response at all, so the requester gets no
            // reply rather than an empty value.
            if (!string.IsNullOrEmpty(serial))
            {
                CommunicationsManager.Instance.SendMessage(new SerialNumberResponse(serial), connection);
            }
        }

        public void SendOsdpReaderDeviceInfoResponses(ConnectionType connection)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            // Sends exactly one OsdpReaderInfoResponse per reader, including readers without an
            // OSDP interface.
            var readers = StatusManager.Instance.Readers.Items;
            foreach (var reader in readers)
            {
                var readerLoopAddr = reader.LogicalId;

                var model = 0;
                var hardwareRevision = 0;

                DeviceLoopMessageBase response;
                // Only the Osdp bit is tested, so a reader with other interface bits set as well
                // still takes the detailed path.
                if ((reader.Interface & ReaderInterfacesMask.Osdp) == ReaderInterfacesMask.Osdp)
                {
                    var manufacturer = reader.Manufacturer;
                    // model and hardwareRevision start at 0 and are passed by ref to the
                    // TryParseInt extension along with the reader's text.
                    model.TryParseInt(reader.Model, ref model);
                    hardwareRevision.TryParseInt(reader.HardwareRevision, ref hardwareRevision);
                    int serialNumber;
                    try
                    {
                        // Int32.Parse throws on null, non-numeric or out-of-range text; for
                        // example "9999999999" overflows int. Each of these cases reports serial
                        // number 0.
                        serialNumber = Int32.Parse(reader.SerialNumber);
                    }
                    catch
                    {
                        serialNumber = 0;
                    }

                    int major;
                    int minor;
                    int build;
                    try
                    {
                        // A null or unparsable firmware version reports 0.0.0; a two-part version
                        // such as "2.5" has no build (Build -1) and reports build 0.
                        var version = new Version(reader.FirmwareVersion);
                        major = version.Major;
                        minor = version.Minor;
                        build = Math.Max(0, version.Build);
                    }
                    catch
                    {
                        major = 0;
                        minor = 0;
                        build = 0;
                    }

                    response = new OsdpReaderInfoResponse(readerLoopAddr, manufacturer, model, hardwareRevision,
                        serialNumber,
                        major, minor, build);
                }
                else
                {
                    // Readers without OSDP get a response carrying only their loop address.
                    response = new OsdpReaderInfoResponse(readerLoopAddr);
                }

                CommunicationsManager.Instance.SendMessage(response, connection);
            }
        }

        /// <summary>
        /// Reports a single input point over the default route. The message carries the unmasked
        /// status rather than the masked one, the ADC value and the configured UL model.
        /// </summary>
        public void SendInputChangedStateAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, int pointNumberOnParent)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(
                new InputChangedStateAlarm(owner, pointNumberOnParent, inputStatus.UnmaskedStatus,
                    inputStatus.AdcValue, ConfigurationManager.Instance.ULModel));
        }

        /// <summary>
        /// The alarm is addressed by legacyPointNumberOnParent, the flat legacy numbering used by
        /// the legacy blocks above, and carries the unmasked status.
        /// </summary>
        public void SendLegacyInputChangedStateAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, int pointNumberOnParent,
            int legacyPointNumberOnParent)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(
                new LegacyInputChangedStateAlarm(legacyPointNumberOnParent, inputStatus.UnmaskedStatus));
        }

        public void SendLegacyAnalogInputChangedAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, int pointNumberOnParent,
            int legacyPointNumberOnParent)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            // legacy analog point changes are only sent for single input points
            var analogInputPoints = new AnalogInputPoint[1];
            analogInputPoints[0] = new AnalogInputPoint(legacyPointNumberOnParent, inputStatus.AdcValue);
            CommunicationsManager.Instance.SendMessage(
                new LegacyAnalogInputChangedAlarm(analogInputPoints));
        }

        /// <summary>
        /// Groups the given statuses by owner and point number, then sends each run of consecutive
        /// point numbers as one AnalogInputChangedAlarm with its starting point and ADC values.
        /// Null or empty input sends nothing, null entries are skipped, and statuses whose owner is
        /// not among GetOwnerTypes are never sent.
        /// </summary>
        public void SendAnalogInputChangedAlarm(Solrovia.Peripheral.Common.Status.InputStatus[] inputStatuses)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            if (inputStatuses == null || inputStatuses.Length == 0)
            {
                return;
            }

            int pointNumber;
            OwnerType owner;
            // get all the input points on a owner type and condense into consecutive values to reduce pattern checks in port daemon (sort on pointNumber in list)
            foreach (var ownerType in ConfigurationManager.GetOwnerTypes())
            {
                var analogInputPoints = new SortedList<int, Solrovia.Peripheral.Common.Status.InputStatus>(); // sort key = pointNumber
                foreach (var inputStatus in inputStatuses)
                {
                    if (inputStatus == null)
                    {
                        continue;
                    }
                    // The lookup is repeated inside the owner loop, so every status is resolved
                    // once for each configured owner type.
                    ConfigurationManager.Instance.Inputs.GetOwnerAndPointNumber(inputStatus.LogicalId, out owner,
                        out pointNumber);
                    if (owner != ownerType)
                    {
                        continue;
                    }

                    // When two statuses map to the same point, the later one in the array replaces
                    // the earlier one.
                    if (analogInputPoints.ContainsKey(pointNumber))
                    {
                        analogInputPoints.Remove(pointNumber);
                    }
                    analogInputPoints.Add(pointNumber, inputStatus);
                }

                if (analogInputPoints.Count <= 0) continue;

                var values = new List<int>();
                var firstKeyWaiting = false; // flag to indicate if first key should be used or not
                int startingPoint, currentPoint;
                startingPoint = currentPoint = -1; // point number 0 is valid so currentPoint must use -ve number

                // SortedList enumerates keys in ascending order. For example, points 0, 1, 2, 5
                // and 6 form runs 0-2 and 5-6. The gap before 5 sends (start 0, three values)
                // inside the loop, and (start 5, two values) is sent after it.
                foreach (var key in analogInputPoints.Keys)
                {
                    if (!firstKeyWaiting)
                    {
                        firstKeyWaiting = true;
                        startingPoint = key;
                        currentPoint = key;
                        values.Add(analogInputPoints[key].AdcValue);
                        continue;
                    }

                    if (key == currentPoint + 1) // should be next from last (all analog inputs start at 0)
                    {
                        currentPoint = key;
                        values.Add(analogInputPoints[key].AdcValue);
                    }
                    else // not next from last so send what we have and start new sequence
                    {
                        sendAnalogInputChangedAlarm(ownerType, startingPoint, values.ToArray());
                        values.Clear();
                        startingPoint = key;
                        currentPoint = key;
                        values.Add(analogInputPoints[key].AdcValue);
                    }
                }

                // Flushes the final run, which the loop itself never sends because only a gap
                // triggers a send there.
                if (values.Count > 0)
                {
                    sendAnalogInputChangedAlarm(ownerType, startingPoint, values.ToArray());
                }
            }
        }

        /// <summary>
        /// Has no null check on CommunicationsManager.Instance; its caller has already returned
        /// when that is null.
        /// </summary>
        private void sendAnalogInputChangedAlarm(OwnerType ownerType, int startingPoint, int[] analogValues)
        {
            CommunicationsManager.Instance.SendMessage(
                new AnalogInputChangedAlarm(ownerType, startingPoint, analogValues));
        }

        /// <summary>
        /// Sends whole-owner analog values without a starting point over the default route. Like
        /// the helper above, it does not check CommunicationsManager.Instance for null.
        /// </summary>
        private void sendAnalogInputsChangedAlarm(OwnerType ownerType, int[] analogValues)
        {
            CommunicationsManager.Instance.SendMessage(
                new AnalogInputStatesResponse(ownerType, analogValues));
        }

        /// <summary>
        /// Each card reader method below wraps its arguments in the matching alarm type and sends
        /// it over the default route. Each does nothing when CommunicationsManager.Instance is
        /// null.
        /// </summary>
        public void SendCardReaderCardDataRawSendAlarm(CardReaderPortType readerNumber,
            CardReaderDataSendDataRawConfig config)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new CardReaderCardDataRawSendAlarm(readerNumber, config));
        }

        public void SendCardReaderCardDataSendAlarm(CardReaderPortType readerNumber,
            CardReaderDataSendDataConfig config)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new CardReaderCardDataSendAlarm(readerNumber, config));
        }

        public void SendCardReaderUnauthorizedCardDataRawSendAlarm(CardReaderPortType readerNumber,
            CardReaderDataSendDataRawConfig config)
        {
            // The same null guard as the other methods, written as a positive check around the
            // send.
            if (CommunicationsManager.Instance != null)
            {
                CommunicationsManager.Instance.SendMessage(
                    new CardReaderUnauthorizedCardDataRawSendAlarm(readerNumber, config));
            }
        }

        public void SendCardReaderUnauthorizedCardDataSendAlarm(CardReaderPortType readerNumber,
            CardReaderDataSendDataConfig config)
        {
            if (CommunicationsManager.Instance != null)
            {
                CommunicationsManager.Instance.SendMessage(
                    new CardReaderUnauthorizedCardDataSendAlarm(readerNumber, config));
            }
        }

        public void SendCardReaderEventMessageAlarm(CardReaderEventDataConfig eventData)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new CardReaderEventMessageAlarm(eventData));
        }

        public void SendCardReaderEventMessageRawAlarm(CardReaderEventRawDataConfig eventData)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new CardReaderEventMessageRawAlarm(eventData));
        }

        public void SendCardReaderInputChangeAlarm(CardReaderPortType readerNumber,
            ReaderInputStatusChangeConfig config)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(new CardReaderInputChangeAlarm(readerNumber, config));
        }

        public void SendCardReaderNumberInputAlarm(CardReaderPortType readerNumber, CardReaderType readerType,
            byte[] keys)
        {
            if (CommunicationsManager.Instance == null)
            {
                return;
            }

            CommunicationsManager.Instance.SendMessage(
                new CardReaderNumberInputAlarm(readerNumber, readerType, keys));
        }
    }
}
