/*
 * Declares the card reader manager's calls: reader setup, controller commands, the display
 * security level, degraded-mode card memory actions for one reader or for no named reader, and
 * card format masks and parity.
 */
namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// What the device-loop command processor asks of the card reader manager.
    /// </summary>
    public interface ICardReaderManager
    {
        void InitializeReader(CardReaderPortType readerNumber, ReaderInitializationConfig config, bool configFieldWasPresent);

        void ProcessControllerCommand(CardReaderPortType readerNumber, CardReaderCommandDataConfig command);

        /// <summary>
        /// Unlike the other calls, this one takes the reader number as a byte, not a
        /// CardReaderPortType.
        /// </summary>
        void ProcessDisplaySecurityLevelCommand(byte readerNumber, CardReaderDisplaySecurityLevelConfig config);

        void ProcessDegradedModeLegacyCodeActionForThisDevice(CardReaderPortType readerNumber, ReaderDegradedMemoryConfig degConfig, byte[] firstCardRaw);

        /// <summary>
        /// Names the card by its bytes and bit length, not by a raw first-card record.
        /// </summary>
        void ProcessDeleteCardBroadcast(ReaderDegradedMemoryConfig degConfig, byte[] cardNumber, int cardBitLength);

        void ProcessDegradedModeLegacyCodeActionBroadcast(ReaderDegradedMemoryConfig degConfig, byte[] firstCardRaw);

        void ProcessFormatMask(CardReaderPortType readerNumber, CardFormatMasksConfig mask);

        void ProcessFormatParity(CardReaderPortType readerNumber, CardFormatParityConfig parity, int numberOfDataBits);
    }
}
