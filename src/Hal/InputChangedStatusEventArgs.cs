using System;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// An input point whose state has changed, with its new state.
    /// </summary>
    public class InputChangedStatusEventArgs : EventArgs
    {
        private readonly int inputNumber;
        private readonly InputStatus status;

        public InputChangedStatusEventArgs(int inputNumber, InputStatus status)
        {
            this.inputNumber = inputNumber;
            this.status = status;
        }

        public int InputNumber
        {
            get { return inputNumber; }
        }

        public InputStatus Status
        {
            get { return status; }
        }
    }
}
