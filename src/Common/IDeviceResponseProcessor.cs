/*
 * Declares what the device sends to the controller: tamper and power status, expansion card types
 * and statuses, input, error-count, version and serial-number replies, OSDP reader information,
 * and alarms for input changes and card reader events. Several calls come in pairs: a current and
 * a Legacy form, or a decoded and a Raw form of the same data.
 */
namespace Solrovia.Peripheral.Common
{
    using Solrovia.Peripheral.Communications;

    /// <summary>
    /// Sends the device's replies and alarms to the controller (Communications.DeviceResponseProcessor).
    /// The forms with a connection answer a request on the connection it came on; the others
    /// go out on the default connection.
    /// </summary>
    public interface IDeviceResponseProcessor
    {
        /// <summary>
        /// This form is given the tamper, power-supply and per-reader values to send; the form
        /// below takes only the connection.
        /// </summary>
        void SendTamperAndPowerSupplyStatus(bool tamperActive, PowerSupplyStatus powerSupplyStatus, ReaderOnlineTamperStatus[] readersStatus);

        void SendTamperAndPowerSupplyStatus(ConnectionType connection);

        void SendCurrentExpansionCardStatuses(ExpansionCardStatus[] expansionCardStatus);

        /// <summary>
        /// Takes the same statuses as the call above; the Legacy name marks the older form of the
        /// message.
        /// </summary>
        void SendCurrentLegacyExpansionCardStatuses(ExpansionCardStatus[] expansionCardStatus);

        void SendCurrentExpansionCardTypes(ExpansionCardType[] expansionCardTypes);

        void SendCurrentInputStatuses(ConnectionType connection);

        void SendErrorCountsResponse(ConnectionType connection);

        void SendVersionNumberResponse(ConnectionType connection);

        void SendSerialNumberResponse(ConnectionType connection);

        void SendOsdpReaderDeviceInfoResponses(ConnectionType connection);

        /// <summary>
        /// The InputStatus named here in full is the Status class's type, not the InputStatus enum
        /// of this namespace.
        /// </summary>
        void SendInputChangedStateAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, int pointNumberOnParent);

        /// <summary>
        /// Besides the point number on its owner, the Legacy form also takes the point's legacy
        /// number.
        /// </summary>
        void SendLegacyInputChangedStateAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, int pointNumberOnParent, int legacyPointNumberOnParent);

        void SendLegacyAnalogInputChangedAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, int pointNumberOnParent, int legacyPointNumberOnParent);

        /// <summary>
        /// Carries the statuses of many inputs in one call; the Legacy analog alarm above carries
        /// one input.
        /// </summary>
        void SendAnalogInputChangedAlarm(Solrovia.Peripheral.Common.Status.InputStatus[] inputStatuses);

        void SendCardReaderNumberInputAlarm(CardReaderPortType readerNumber, CardReaderType readerType, byte[] keys);

        void SendCardReaderInputChangeAlarm(CardReaderPortType readerNumber, ReaderInputStatusChangeConfig config);

        /// <summary>
        /// The Raw form takes CardReaderEventRawDataConfig; the form below takes the decoded event
        /// data.
        /// </summary>
        void SendCardReaderEventMessageRawAlarm(CardReaderEventRawDataConfig eventData);

        void SendCardReaderEventMessageAlarm(CardReaderEventDataConfig eventData);

        void SendCardReaderCardDataSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config);

        void SendCardReaderCardDataRawSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config);

        /// <summary>
        /// Authorized and unauthorized card data each have a decoded form and a Raw form.
        /// </summary>
        void SendCardReaderUnauthorizedCardDataSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config);

        void SendCardReaderUnauthorizedCardDataRawSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config);
    }
}
