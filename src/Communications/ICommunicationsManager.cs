/*
 * Declares the sending contract used by DeviceResponseProcessor: one overload with and one without
 * an explicit ConnectionType. Also declares an internal enum of controller IP connection types.
 */
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages;

namespace Solrovia.Peripheral.Communications
{
    public interface ICommunicationsManager
    {
        void SendMessage(DeviceLoopMessageBase message);
        void SendMessage(DeviceLoopMessageBase message, ConnectionType connectionToUse);
    }
    
    enum ControllerIPConnectionType : int
    {
        NoConnectionToControllerOverIP = 0,
        TCPOnly = 0x02,
        UDPOnly = 0x03
    }
}
