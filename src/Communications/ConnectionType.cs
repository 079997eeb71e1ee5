namespace Solrovia.Peripheral.Communications
{
    /// <summary>
    /// Defines the type of communication media.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Communication over RS422/RS485 media.
        /// </summary>
        Serial,

        /// <summary>
        /// Communication over TCP/IP media
        /// </summary>
        TcpIP,

        /// <summary>
        /// Communication can be any media
        /// </summary>
        Any
    }
}
