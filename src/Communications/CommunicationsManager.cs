namespace Solrovia.Peripheral.Communications
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Common.Status;
    using Solrovia.Peripheral.Messaging;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages;
    using Solrovia.Peripheral.Protocol;

    /// <summary>
    /// Carries the device loop over the links to the controller (the RS-485 serial link and the
    /// TCP/IP link). Received bytes are split into frames (DeviceLoopFrame); a frame for this
    /// device's address, or a broadcast, becomes its command (DeviceLoopMessageFactory) and goes
    /// to CommandProcessor with the link it came on. Messages to send are queued and sent in
    /// order by one thread, each on the link asked for (the default: TCP/IP while connected,
    /// else serial). The links' states go to StatusManager; the error counters to CounterManager.
    /// </summary>
    public class CommunicationsManager : ICommunicationsManager, IDisposable
    {
        const int sendAttempts = 5;
        const int sendRetryDelay = 20;

        static CommunicationsManager instance;

        readonly Link serialLink;
        readonly Link tcpIpLink;
        readonly Queue<DeviceLoopMessageAndConnection> sendQueue = new Queue<DeviceLoopMessageAndConnection>();
        readonly object processLock = new object();
        readonly Thread senderThread;
        bool stopping;
        bool wasConnected;

        /// <summary>
        /// One link with the frames it has begun to receive.
        /// </summary>
        class Link
        {
            public ConnectionType Type;
            public DeviceLoopAddressType AddressType;
            public ProtocolConnectionBase Connection;
            public readonly DeviceLoopFrame.Reader Reader = new DeviceLoopFrame.Reader();

            public bool Connected
            {
                get { return Connection.ConnectionState == ConnectionState.Connected; }
            }
        }

        #region Creator, Instance and Constructors

        /// <summary>
        /// Creates the instance over the links given (either may be null when the settings do
        /// not use it) and starts them.
        /// </summary>
        public static CommunicationsManager CreateInstance(ProtocolConnectionBase serialConnection, ProtocolConnectionBase tcpIpConnection)
        {
            if (instance == null)
            {
                instance = new CommunicationsManager(serialConnection, tcpIpConnection);
                instance.start();
            }

            return instance;
        }

        /// <summary>
        /// The instance, or null until CreateInstance has run (the senders of alarms test for it).
        /// </summary>
        public static CommunicationsManager Instance
        {
            get { return instance; }
        }

        CommunicationsManager(ProtocolConnectionBase serialConnection, ProtocolConnectionBase tcpIpConnection)
        {
            if (serialConnection != null)
            {
                serialLink = new Link { Type = ConnectionType.Serial, AddressType = DeviceLoopAddressType.Comms, Connection = serialConnection };
            }

            if (tcpIpConnection != null)
            {
                tcpIpLink = new Link { Type = ConnectionType.TcpIP, AddressType = DeviceLoopAddressType.Tcp, Connection = tcpIpConnection };
            }

            senderThread = new Thread(senderThreadMethod);
            senderThread.Name = "CommunicationsManager sender";
            senderThread.IsBackground = true;
        }

        void start()
        {
            senderThread.Start();
            foreach (Link link in links())
            {
                Link current = link;
                current.Connection.DataReceived += (sender, e) => dataReceived(current, e);
                current.Connection.ConnectionStateChanged += (sender, e) => connectionStateChanged();
                current.Connection.Connect();
            }
        }

        #endregion Creator, Instance and Constructors

        /// <summary>
        /// Raised when the last valid link to the controller is lost.
        /// </summary>
        public event EventHandler<EventArgs> Offline;

        /// <summary>
        /// The messages waiting to be sent (with the one being sent).
        /// </summary>
        public int SendMessageQueueCount
        {
            get
            {
                lock (sendQueue)
                {
                    return sendQueue.Count;
                }
            }
        }

        /// <summary>
        /// True while any link to the controller is connected.
        /// </summary>
        public bool IsAnyConnectionValid()
        {
            foreach (Link link in links())
            {
                if (link.Connected)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends on the default link.
        /// </summary>
        public void SendMessage(DeviceLoopMessageBase message)
        {
            SendMessage(message, ConnectionType.Any);
        }

        /// <summary>
        /// Queues the message for the link given.
        /// </summary>
        public void SendMessage(DeviceLoopMessageBase message, ConnectionType connectionToUse)
        {
            lock (sendQueue)
            {
                sendQueue.Enqueue(new DeviceLoopMessageAndConnection(message, connectionToUse));
                Monitor.PulseAll(sendQueue);
            }
        }

        IEnumerable<Link> links()
        {
            if (serialLink != null)
            {
                yield return serialLink;
            }

            if (tcpIpLink != null)
            {
                yield return tcpIpLink;
            }
        }

        Link linkFor(ConnectionType connection)
        {
            switch (connection)
            {
                case ConnectionType.Serial:
                    return serialLink;
                case ConnectionType.TcpIP:
                    return tcpIpLink;
                default:
                    return tcpIpLink != null && tcpIpLink.Connected ? tcpIpLink : serialLink;
            }
        }

        #region Receiving

        void dataReceived(Link link, ReceivedDataEventArgs e)
        {
            object commErrors;
            if (e.Metadata != null && e.Metadata.TryGetValue("CommErrorCount", out commErrors))
            {
                for (int i = 0; i < (int)commErrors; i++)
                {
                    CounterManager.Increment("ParityErrors");
                }
            }

            List<byte[]> frames;
            int checksumErrors;
            lock (link.Reader)
            {
                checksumErrors = link.Reader.ChecksumErrors;
                frames = link.Reader.Add(e.Data, 0, e.Data.Length);
                checksumErrors = link.Reader.ChecksumErrors - checksumErrors;
            }

            for (int i = 0; i < checksumErrors; i++)
            {
                CounterManager.Increment("ChecksumErrors");
                Logger.LogWarnMessage(LoggerClassPrefixes.COM, () => "Frame with a bad checksum dropped on " + link.Type + ".");
            }

            foreach (byte[] frame in frames)
            {
                receiveFrame(link, frame);
            }
        }

        void receiveFrame(Link link, byte[] frame)
        {
            int address = DeviceLoopFrame.Address(frame);
            if (address != DeviceLoopFrame.BroadcastAddress &&
                address != ConfigurationManager.Instance.DeviceLoopAddress(link.AddressType))
            {
                // A frame for another device on the loop.
                return;
            }

            Logger.LogTracedCommsMessage(LoggerClassPrefixes.COM, () => "Received on " + link.Type + ": " + BitConverter.ToString(frame));
            DeviceLoopMessageBase message = DeviceLoopMessageFactory.Create(frame);

            // CommandProcessor keeps the state of a firmware download: one command at a time.
            lock (processLock)
            {
                CommandProcessor.Instance.ProcessCommand(message, link.Type);
            }
        }

        void connectionStateChanged()
        {
            DeviceStatus device = StatusManager.Instance.Device;
            if (serialLink != null)
            {
                device.SerialConnectionValid = serialLink.Connected;
            }

            if (tcpIpLink != null)
            {
                device.TcpIPConnectionValid = tcpIpLink.Connected;
                device.CurrentConnectionTcp = tcpIpLink.Connected ? ConfigurationManager.Instance.ConnectionTcp : null;
            }

            bool connected = IsAnyConnectionValid();
            bool lost;
            lock (sendQueue)
            {
                lost = wasConnected && !connected;
                wasConnected = connected;
            }

            EventHandler<EventArgs> offline = Offline;
            if (lost && offline != null)
            {
                offline(this, EventArgs.Empty);
            }
        }

        #endregion Receiving

        #region Sending

        void senderThreadMethod()
        {
            while (true)
            {
                DeviceLoopMessageAndConnection item;
                lock (sendQueue)
                {
                    while (sendQueue.Count == 0 && !stopping)
                    {
                        Monitor.Wait(sendQueue);
                    }

                    if (stopping)
                    {
                        return;
                    }

                    item = sendQueue.Peek();
                }

                try
                {
                    send(item);
                }
                catch (Exception ex)
                {
                    Logger.LogErrorMessage(LoggerClassPrefixes.COM, () => "Sending " + item.Message + " failed: " + ex);
                }

                lock (sendQueue)
                {
                    sendQueue.Dequeue();
                }
            }
        }

        /// <summary>
        /// Sends on the link asked for, trying again while the link refuses (the serial link
        /// refuses while it has received bytes to deliver, or when its echo collides); a message
        /// for a link that is not connected is dropped.
        /// </summary>
        void send(DeviceLoopMessageAndConnection item)
        {
            Link link = linkFor(item.Connection);
            if (link == null || !link.Connected)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.COM, () => "No link to send " + item.Message + " on.");
                return;
            }

            byte[] frame = item.Message.ToFrame(ConfigurationManager.Instance.DeviceLoopAddress(link.AddressType));
            Logger.LogTracedCommsMessage(LoggerClassPrefixes.COM, () => "Sending on " + link.Type + ": " + BitConverter.ToString(frame));
            for (int attempt = 0; attempt < sendAttempts; attempt++)
            {
                if (link.Connection.Send(frame, new Dictionary<string, object>()))
                {
                    return;
                }

                Thread.Sleep(sendRetryDelay);
            }

            if (link.Type == ConnectionType.Serial)
            {
                CounterManager.Increment("ContentionTimeouts");
            }

            Logger.LogWarnMessage(LoggerClassPrefixes.COM, () => "Could not send " + item.Message + " on " + link.Type + ".");
        }

        #endregion Sending

        /// <summary>
        /// Stops sending, closes the links and forgets the instance.
        /// </summary>
        public void Dispose()
        {
            lock (sendQueue)
            {
                stopping = true;
                Monitor.PulseAll(sendQueue);
            }

            senderThread.Join(2000);
            foreach (Link link in links())
            {
                link.Connection.Dispose();
            }

            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
