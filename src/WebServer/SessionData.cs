namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// The session handed by ref through every view constructor. The site keeps no per-user
    /// state, so the server hands each request a new, empty one.
    /// </summary>
    public class SessionData
    {
    }
}
