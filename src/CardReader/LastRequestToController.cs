using System;
using System.Threading;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The card a reader sent to the controller last, kept for the controller's answer (which may
    /// ask to store it in degraded memory). The card is forgotten when its time runs out.
    /// </summary>
    public class LastRequestToController
    {
        private readonly object recordLock = new object();
        private readonly Timer timer;
        private byte[] cardData;
        private int cardLength;

        public LastRequestToController()
        {
            timer = new Timer(timer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public bool CardDataExists
        {
            get
            {
                lock (recordLock)
                {
                    return cardData != null;
                }
            }
        }

        public byte[] CardData
        {
            get
            {
                lock (recordLock)
                {
                    return cardData;
                }
            }
        }

        public int CardLength
        {
            get
            {
                lock (recordLock)
                {
                    return cardLength;
                }
            }
        }

        /// <summary>
        /// Keeps a copy of the card for timeoutMs milliseconds.
        /// </summary>
        public void RegisterCard(byte[] data, int bits, int timeoutMs)
        {
            lock (recordLock)
            {
                cardData = data == null ? null : (byte[])data.Clone();
                cardLength = bits;
                timer.Change(timeoutMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stops the time-out; the card stays until Clear.
        /// </summary>
        public void StopTimer()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Clear()
        {
            lock (recordLock)
            {
                StopTimer();
                cardData = null;
                cardLength = 0;
            }
        }

        private void timer_Elapsed(object state)
        {
            Clear();
        }
    }
}
