/*
 * A status flag and three network strings, held as public fields.
 */
namespace Solrovia.Peripheral.Website.Views.Json
{
    public class SystemStatusTcpIP
    {
        public bool Stat;
        public string DeviceIP;
        public string ControllerIP;
        /// <summary>
        /// The port is kept as text, not a number.
        /// </summary>
        public string ControllerPort;
    }
}
