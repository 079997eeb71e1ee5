using System.Collections.Generic;
using System.Threading;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// The keys entered so far at a reader's keypad. The entry is dropped when no key comes for the
    /// inactivity time.
    /// </summary>
    public class KeypadState
    {
        /// <summary>
        /// The key put in front of a PIN when the reader sends the key with the PIN: the enter key.
        /// </summary>
        public const byte PrefixKey = 0x0B;

        private readonly object keysLock = new object();
        private readonly List<byte> keys = new List<byte>();
        private readonly Timer timer;

        public KeypadState()
        {
            timer = new Timer(timer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public int KeyCount
        {
            get
            {
                lock (keysLock)
                {
                    return keys.Count;
                }
            }
        }

        public byte[] KeyData
        {
            get
            {
                lock (keysLock)
                {
                    return keys.ToArray();
                }
            }
        }

        public void AddKeyPress(byte key)
        {
            lock (keysLock)
            {
                keys.Add(key);
            }
        }

        public void DeleteLastKeyPress()
        {
            lock (keysLock)
            {
                if (keys.Count > 0)
                {
                    keys.RemoveAt(keys.Count - 1);
                }
            }
        }

        public void PrefixWithKey()
        {
            lock (keysLock)
            {
                keys.Insert(0, PrefixKey);
            }
        }

        public void Clear()
        {
            lock (keysLock)
            {
                keys.Clear();
            }
        }

        /// <summary>
        /// (Re)starts the inactivity time.
        /// </summary>
        public void StartTimer(int milliseconds)
        {
            timer.Change(milliseconds, Timeout.Infinite);
        }

        public void StopTimer()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void timer_Elapsed(object state)
        {
            Clear();
        }
    }
}
