namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The controller's access response for a reader: what to do with the strike, the spare
    /// output, the buzzer and the accept (green) and denied (red) LEDs, and whether to keep the
    /// card just sent in degraded memory. Each part is applied only when its Included flag is set.
    /// A ModifyNormal part changes the background pattern; a nonzero CurrentTime (seconds) plays
    /// CurrentType for that long.
    /// </summary>
    public class CardReaderCommandDataConfig
    {
        public bool StrikeIncluded { get; set; }

        public CardReaderStrikeType StrikeState { get; set; }

        public int StrikeTime { get; set; }

        public bool StrikeTimeInMinutes { get; set; }

        public bool BuzzerIncluded { get; set; }

        public bool BuzzerModifyNormal { get; set; }

        public CardReaderBuzzerType BuzzerModifyNormalType { get; set; }

        public CardReaderBuzzerType BuzzerCurrentType { get; set; }

        public int BuzzerCurrentTime { get; set; }

        public bool AcceptLedIncluded { get; set; }

        public bool AcceptLedModifyNormal { get; set; }

        public CardReaderLedType AcceptLedModifyNormalType { get; set; }

        public CardReaderLedType AcceptLedCurrentType { get; set; }

        public int AcceptLedCurrentTime { get; set; }

        public bool DeniedLedIncluded { get; set; }

        public bool DeniedLedModifyNormal { get; set; }

        public CardReaderLedType DeniedLedModifyNormalType { get; set; }

        public CardReaderLedType DeniedLedCurrentType { get; set; }

        public int DeniedLedCurrentTime { get; set; }

        public bool OutputIncluded { get; set; }

        public CardReaderOutputType OutputState { get; set; }

        public int OutputTime { get; set; }

        public bool OutputTimeInMinutes { get; set; }

        public bool StoreCardInDegradedMemory { get; set; }
    }
}
