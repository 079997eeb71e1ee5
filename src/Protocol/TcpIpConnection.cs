/*
 * Keeps a TCP connection to host:port on a background thread that connects, reads into a 1024-byte
 * buffer and raises DataReceived with a fresh copy of each chunk. When the read ends, the thread
 * clears the shared client, closes it, reports Disconnected and waits ReconnectInterval before
 * trying again. Send and Dispose share the current TcpClient with that thread through the sync
 * lock. Send writes on the caller's thread while reads run on the link thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Protocol
{
    /// <summary>
    /// The TCP/IP link to the controller: a connection to the controller's address and port. One
    /// thread connects, reads and hands the bytes to DataReceived; when the controller goes away
    /// (or cannot be reached) the link reports Disconnected and tries again every
    /// ReconnectInterval until it is disposed.
    /// </summary>
    public class TcpIpConnection : ProtocolConnectionBase
    {
        /// <summary>The wait between two attempts to reach the controller, in milliseconds.</summary>
        public const int ReconnectInterval = 1000;

        public override event EventHandler<ReceivedDataEventArgs> DataReceived;

        public override event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        private readonly string host;
        private readonly int port;
        /// <summary>
        /// Set only by Dispose; the loop condition's WaitOne(ReconnectInterval) both paces the
        /// retries and ends the loop once it is set.
        /// </summary>
        private readonly ManualResetEvent closing = new ManualResetEvent(false);
        private readonly object sync = new object();
        /// <summary>
        /// Non-null only between a successful Connect and the end of that read loop, and always
        /// read or written under sync.
        /// </summary>
        private TcpClient client;
        private Thread linkThread;

        public TcpIpConnection(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Starts the link thread (the first call only).
        /// </summary>
        public override bool Connect()
        {
            lock (sync)
            {
                // Later calls do nothing and still return true, so the result never says whether
                // the controller was reached; that arrives later through ConnectionStateChanged.
                if (linkThread == null)
                {
                    linkThread = new Thread(linkThreadMethod);
                    linkThread.Name = "TcpIpConnection " + host + ":" + port;
                    linkThread.IsBackground = true;
                    linkThread.Start();
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the bytes to the controller; false while not connected or when the write fails.
        /// </summary>
        public override bool Send(byte[] data, Dictionary<string, object> metadata)
        {
            TcpClient current;
            lock (sync)
            {
                // Snapshot taken under the lock, so the link thread clearing the field mid-call
                // does not affect this write, which runs outside the lock.
                current = client;
            }

            if (current == null)
            {
                return false;
            }

            try
            {
                current.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarnMessage(LoggerClassPrefixes.COM, () => "TCP/IP send failed: " + ex.Message);
                // Closing the client makes the link thread's pending Read fail, so that thread
                // reports Disconnected and starts reconnecting.
                current.Close();
                return false;
            }
        }

        private void linkThreadMethod()
        {
            byte[] buffer = new byte[1024];
            do
            {
                TcpClient current = new TcpClient();
                current.NoDelay = true;
                try
                {
                    current.Connect(host, port);
                }
                catch (SocketException)
                {
                    current.Close();
                    // In a do-while, continue jumps to the condition, so a failed attempt still
                    // waits 1000 ms or stops if closing is set; no state event is raised for it.
                    continue;
                }

                lock (sync)
                {
                    client = current;
                }

                setState(ConnectionState.Connected);
                try
                {
                    int read;
                    // Read returns 0 when the controller closes its end, which ends the loop
                    // without an exception; a 300-byte read yields a 300-byte array.
                    while ((read = current.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        byte[] data = new byte[read];
                        Buffer.BlockCopy(buffer, 0, data, 0, read);
                        // Copied to a local so an unsubscribe between the null check and the call
                        // cannot null it; handlers run on the link thread.
                        EventHandler<ReceivedDataEventArgs> handler = DataReceived;
                        if (handler != null)
                        {
                            handler(this, new ReceivedDataEventArgs(data, new Dictionary<string, object>()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Closed by Dispose, or the controller went away.
                    Logger.LogDebugMessage(LoggerClassPrefixes.COM, () => "TCP/IP link ended: " + ex.Message);
                }

                lock (sync)
                {
                    // Cleared before Close so a concurrent Send sees null and returns false
                    // instead of writing to a closing client.
                    client = null;
                }

                current.Close();
                setState(ConnectionState.Disconnected);
            }
            while (!closing.WaitOne(ReconnectInterval));
        }

        private void setState(ConnectionState state)
        {
            // Set before raising the event so handlers read the new state.
            ConnectionState = state;
            EventHandler<ConnectionStateChangedEventArgs> handler = ConnectionStateChanged;
            if (handler != null)
            {
                handler(this, new ConnectionStateChangedEventArgs(state));
            }
        }

        protected override void Dispose(bool disposing)
        {
            closing.Set();
            TcpClient current;
            lock (sync)
            {
                current = client;
            }

            if (current != null)
            {
                current.Close();
            }

            if (linkThread != null)
            {
                // Waits at most 2000 ms; if the thread is still running, Dispose carries on
                // regardless.
                linkThread.Join(2000);
            }

            base.Dispose(disposing);
        }
    }
}
