using System;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The degraded (offline) card memory: the cards that may enter while the controller is
    /// away, plus the reader settings and master cards kept with them in data flash. The card
    /// reader manager holds the DegradedMemoryAgent itself, so nothing is called through this
    /// interface.
    /// </summary>
    public interface IDegradedMemoryAgent : IDisposable
    {
    }
}
