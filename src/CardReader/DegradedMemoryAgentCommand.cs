namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Commands to the degraded memory agent. None (0) means no queued command. The agent acts on
    /// Stop, StartFast, StartNormal, ForceListsUpdateProcess, RestartFast and
    /// LoadCardsFromDatabase; the card reader manager names its commands by what happened, and
    /// each of those names is the agent command it needs: the agent loads its cards when it is
    /// created, saves at once and then hourly when the readers are configured, when the link is
    /// lost and when the cards change, and stops saving while the readers are not configured.
    /// </summary>
    public enum DegradedMemoryAgentCommand
    {
        None = 0,
        Stop,
        StartFast,
        StartNormal,
        ForceListsUpdateProcess,
        RestartFast,
        LoadCardsFromDatabase,

        AgentCreated = LoadCardsFromDatabase,
        Configured = RestartFast,
        ConnectionLost = RestartFast,
        ModifyMemory = RestartFast,
        NotConfigured = Stop
    }
}
