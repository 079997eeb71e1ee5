namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// A reader's initialization from the controller: its type, the door input polarities, the
    /// strike and feedback times (in seconds) and patterns, and the keypad settings. Two records
    /// are Equal when every setting is the same.
    /// </summary>
    public class ReaderInitializationConfig
    {
        public ReaderInitializationConfig()
        {
            Designators = new CardFormatDesignators();
        }

        public CardReaderType ReaderType { get; set; }

        public bool StrikeNegative { get; set; }

        public bool EgressNegative { get; set; }

        public bool ContactNegative { get; set; }

        public bool ProcessEgressLocally { get; set; }

        public bool KeepStrikeDuringEgress { get; set; }

        public bool StrikeRelayNormallyClosed { get; set; }

        public bool StoreCodeLocally { get; set; }

        /// <summary>
        /// Strike time in seconds.
        /// </summary>
        public double StrikeDuration { get; set; }

        public bool AcceptLedFlashEnabled { get; set; }

        /// <summary>
        /// Accept feedback time in seconds.
        /// </summary>
        public double AcceptLedFlashTime { get; set; }

        public CardReaderBuzzerType AcceptBuzzer { get; set; }

        public bool DeniedLedFlashEnabled { get; set; }

        /// <summary>
        /// Denied feedback time in seconds.
        /// </summary>
        public double DeniedLedFlashTime { get; set; }

        public CardReaderBuzzerType DeniedBuzzer { get; set; }

        public bool InvalidLedFlashEnabled { get; set; }

        /// <summary>
        /// Invalid scan feedback time in seconds.
        /// </summary>
        public double InvalidLedFlashTime { get; set; }

        public CardReaderBuzzerType InvalidBuzzer { get; set; }

        /// <summary>
        /// Number of PIN digits sent as one entry.
        /// </summary>
        public int KeypadNoDigitsToEnter { get; set; }

        /// <summary>
        /// Keypad inactivity time in seconds.
        /// </summary>
        public int KeypadInactivityTimer { get; set; }

        public bool KeypadSendKeyWithPin { get; set; }

        /// <summary>
        /// Designators reported with the built-in Wiegand 26 format.
        /// </summary>
        public CardFormatDesignators Designators { get; set; }

        public override bool Equals(object obj)
        {
            ReaderInitializationConfig other = obj as ReaderInitializationConfig;
            return other != null &&
                other.ReaderType == ReaderType &&
                other.StrikeNegative == StrikeNegative &&
                other.EgressNegative == EgressNegative &&
                other.ContactNegative == ContactNegative &&
                other.ProcessEgressLocally == ProcessEgressLocally &&
                other.KeepStrikeDuringEgress == KeepStrikeDuringEgress &&
                other.StrikeRelayNormallyClosed == StrikeRelayNormallyClosed &&
                other.StoreCodeLocally == StoreCodeLocally &&
                other.StrikeDuration == StrikeDuration &&
                other.AcceptLedFlashEnabled == AcceptLedFlashEnabled &&
                other.AcceptLedFlashTime == AcceptLedFlashTime &&
                other.AcceptBuzzer == AcceptBuzzer &&
                other.DeniedLedFlashEnabled == DeniedLedFlashEnabled &&
                other.DeniedLedFlashTime == DeniedLedFlashTime &&
                other.DeniedBuzzer == DeniedBuzzer &&
                other.InvalidLedFlashEnabled == InvalidLedFlashEnabled &&
                other.InvalidLedFlashTime == InvalidLedFlashTime &&
                other.InvalidBuzzer == InvalidBuzzer &&
                other.KeypadNoDigitsToEnter == KeypadNoDigitsToEnter &&
                other.KeypadInactivityTimer == KeypadInactivityTimer &&
                other.KeypadSendKeyWithPin == KeypadSendKeyWithPin &&
                object.Equals(other.Designators, Designators);
        }

        public override int GetHashCode()
        {
            return (int)ReaderType ^ StrikeDuration.GetHashCode() ^ (KeypadNoDigitsToEnter << 8);
        }
    }
}
