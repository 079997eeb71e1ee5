using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Everything the card reader manager holds for one reader: the settings from the controller,
    /// the card sent last and waiting for the controller's answer, and the keypad entry.
    /// </summary>
    public class AccessPointConfiguration
    {
        public AccessPointConfiguration()
        {
            DeviceLoopConfig = new AccessPointDeviceLoopConfig();
            LastRequestToController = new LastRequestToController();
            KeypadState = new KeypadState();
        }

        public AccessPointDeviceLoopConfig DeviceLoopConfig { get; private set; }

        public LastRequestToController LastRequestToController { get; private set; }

        public KeypadState KeypadState { get; private set; }
    }

    /// <summary>
    /// A reader's settings from the controller: its initialization (ReaderIsNotSet until the
    /// controller sends one), its master card and its four configurable card formats.
    /// </summary>
    public class AccessPointDeviceLoopConfig
    {
        public const int NumberOfFormats = 4;

        public AccessPointDeviceLoopConfig()
        {
            ReaderInitializationRecord = new ReaderInitializationConfig();
            MasterCard = new ReaderMasterCardRecord();
            AccessPointCardFormats = new AccessPointFormatConfig[NumberOfFormats];
            for (int index = 0; index < NumberOfFormats; index++)
            {
                AccessPointCardFormats[index] = new AccessPointFormatConfig();
            }
        }

        public ReaderInitializationConfig ReaderInitializationRecord { get; set; }

        public ReaderMasterCardRecord MasterCard { get; private set; }

        public AccessPointFormatConfig[] AccessPointCardFormats { get; private set; }
    }
}
