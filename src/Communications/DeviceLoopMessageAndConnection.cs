/*
 * Pairs a device loop message with the ConnectionType it belongs to. Both properties stay settable
 * after the constructor stores them.
 */
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages;

namespace Solrovia.Peripheral.Communications
{
    public class DeviceLoopMessageAndConnection
    {
        public DeviceLoopMessageAndConnection(DeviceLoopMessageBase message, ConnectionType connection)
        {
            Message = message;
            Connection = connection;
        }

        public DeviceLoopMessageBase Message { get; set; }
        public ConnectionType Connection { get; set; }
    }
}
