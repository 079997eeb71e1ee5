using System;
using System.Collections.Generic;

namespace Solrovia.Peripheral.Protocol
{
    /// <summary>
    /// A link that carries bytes to and from the controller (the RS-485 SerialConnection, the
    /// TcpIpConnection). Connect starts it; received bytes come through DataReceived and the
    /// link's state through ConnectionStateChanged; Dispose stops it.
    /// </summary>
    public abstract class ProtocolConnectionBase : IDisposable
    {
        public abstract event EventHandler<ReceivedDataEventArgs> DataReceived;

        public abstract event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// The link's state; Disconnected until the link reports otherwise.
        /// </summary>
        public ConnectionState ConnectionState { get; protected set; }

        /// <summary>
        /// Starts the link; the outcome comes through ConnectionStateChanged.
        /// </summary>
        public abstract bool Connect();

        /// <summary>
        /// Sends the bytes; true when the link took them.
        /// </summary>
        public abstract bool Send(byte[] data, Dictionary<string, object> metadata);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// The state of a link.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected = 0,
        Connecting,
        Connected
    }

    /// <summary>
    /// Bytes received on a link, with what the link knows about them (the serial link puts the
    /// number of line errors seen during the read under "CommErrorCount").
    /// </summary>
    public class ReceivedDataEventArgs : EventArgs
    {
        public ReceivedDataEventArgs(byte[] data, Dictionary<string, object> metadata)
        {
            Data = data;
            Metadata = metadata;
        }

        public byte[] Data { get; private set; }

        public Dictionary<string, object> Metadata { get; private set; }
    }

    /// <summary>
    /// A link's new state.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; private set; }
    }

    /// <summary>
    /// Bytes read on the serial link, waiting to be handed to the subscribers, with the number of
    /// line errors seen while they were read.
    /// </summary>
    public class ReceivedDataItem
    {
        public byte[] Data { get; set; }

        public int ErrorCount { get; set; }
    }
}
