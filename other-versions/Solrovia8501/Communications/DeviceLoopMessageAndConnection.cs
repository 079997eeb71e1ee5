/*
 * Pairs a device loop message with a connection type so both can be passed around together as one
 * settable object.
 */
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages;

namespace Solrovia.Peripheral.Communications
{
    public class DeviceLoopMessageAndConnection
    {
        /// <summary>
        /// Stores both arguments unchanged, with no null check on the message.
        /// </summary>
        public DeviceLoopMessageAndConnection(DeviceLoopMessageBase message, ConnectionType connection)
        {
            this.Message = message;
            this.Connection = connection;
        }

        public DeviceLoopMessageBase Message { get; set; }

        public ConnectionType Connection { get; set; }
    }
}
