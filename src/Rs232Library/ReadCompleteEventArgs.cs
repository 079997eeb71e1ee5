using System;
using System.IO.Ports;

namespace Rs232Library
{
    public class ReadCompleteEventArgs : EventArgs
    {
        private readonly byte[] data;

        public ReadCompleteEventArgs(byte[] data)
        {
            this.data = data;
        }

        public byte[] Data
        {
            get { return this.data; }
        }
    }
}
