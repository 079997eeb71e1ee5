namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Results of the degraded memory agent. Success is the card reader manager's name for
    /// Successful.
    /// </summary>
    public enum DegradedMemoryAgentResultCode
    {
        Successful = 0,
        CardFound,
        CardNotFound,
        DegradedMemoryOffline,
        NullCardData,
        InvalidCardData,
        LoadingFromDatabaseIsInProgresss,
        CantDeleteCardFromDatabase,
        CantAddCardToLists,
        CantDeleteCardFromLists,

        Success = Successful
    }
}
