// Part 009's card reader manager imports the message sets of the 8501 board and of CSoft, from
// which the program's version sends nothing of its own (its card reader alarms are the root
// DeviceLoopMessages ones). An imported namespace must exist, so each holds this one marker.
namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8501
{
    /// <summary>
    /// Marks the 8501 board's message set, which holds no message of its own in this program.
    /// </summary>
    static class MessageSet
    {
    }
}

namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.CSoft
{
    /// <summary>
    /// Marks the CSoft message set, which holds no message of its own in this program.
    /// </summary>
    static class MessageSet
    {
    }
}
