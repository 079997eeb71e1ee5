using System;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// New state of the strike or the spare output (true = energized).
    /// </summary>
    public class OutputStateChangeArgs : EventArgs
    {
        public OutputStateChangeArgs(bool outputState)
        {
            OutputState = outputState;
        }

        public bool OutputState { get; private set; }
    }

    /// <summary>
    /// New state of the buzzer (true = sounding).
    /// </summary>
    public class BuzzerStateChangeArgs : EventArgs
    {
        public BuzzerStateChangeArgs(bool buzzerState)
        {
            BuzzerState = buzzerState;
        }

        public bool BuzzerState { get; private set; }
    }

    /// <summary>
    /// New state of an LED (true = lit).
    /// </summary>
    public class LedStateChangeArgs : EventArgs
    {
        public LedStateChangeArgs(bool ledState)
        {
            LedState = ledState;
        }

        public bool LedState { get; private set; }
    }
}
