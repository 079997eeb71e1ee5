namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// The request method handed to the views; the views act on Get and Post only, so every other
    /// method arrives as Other.
    /// </summary>
    public enum HttpServerMethod
    {
        Get,
        Post,
        Other
    }
}
