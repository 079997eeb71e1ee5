/*
 * Lists the outcomes the degraded memory agent reports; Successful is 0 and the others number on
 * in the order written.
 */
namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Results of the degraded memory agent.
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
        CantDeleteCardFromLists
    }
}
