using System;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// One card read from the card-reader interface: the raw data, its length in bits as the
    /// driver counts it, the reader it came from and whether two cards collided.
    /// </summary>
    public class CardReadEventArgs : EventArgs
    {
        /// <summary>
        /// Door 1 has readers 01 and 03, door 2 has readers 02 and 04. Reader01 and Reader02 have
        /// the values of CardReaderPortType.Reader1 and Reader2.
        /// </summary>
        public enum ReaderNumbers
        {
            Reader01 = 0,
            Reader02 = 1,
            Reader03 = 2,
            Reader04 = 3
        }

        private readonly byte[] data;
        private readonly int length;
        private readonly int readerNumber;
        private readonly bool collision;

        public CardReadEventArgs(byte[] data, int length, int readerNumber, bool collision)
        {
            this.data = data;
            this.length = length;
            this.readerNumber = readerNumber;
            this.collision = collision;
        }

        public byte[] Data
        {
            get { return data; }
        }

        public int Length
        {
            get { return length; }
        }

        public int ReaderNumber
        {
            get { return readerNumber; }
        }

        public bool Collision
        {
            get { return collision; }
        }
    }
}
