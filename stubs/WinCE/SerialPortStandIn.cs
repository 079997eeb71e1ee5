// Stand-in for a Windows CE serial port ("COMn:") on the board's RS-485 device loop. The line is
// played by a TCP connection to an address and port set for the run: by SetLine (tests) or, for a
// run by hand, by the file "<port>.line" (e.g. COM1.line holding "127.0.0.1:4001") in the folder
// named by SOLROVIA_BOARD. What the port writes goes out on the connection and, as on the
// half-duplex line, comes back to the port as its own echo; what the connection brings in is read.
// NativeMethods (NativeMethods.Serial.cs) hands a "COMn:" handle's calls on to this class.
namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// One open serial port on the TCP line.
    /// </summary>
    public class SerialPortStandIn
    {
        const uint purgeRxAbort = 0x0002;
        const uint purgeRxClear = 0x0008;

        static readonly Dictionary<string, string> lines = new Dictionary<string, string>();

        readonly object sync = new object();
        readonly Queue<byte> received = new Queue<byte>();
        readonly string host;
        readonly int port;
        TcpClient client;
        CommTimeoutsStructure timeouts;
        uint mask;
        bool maskReleased;
        bool readAborted;
        bool closed;

        SerialPortStandIn(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>
        /// Sets the address ("host:port") of the line behind a port (e.g. "COM1"), for the ports
        /// opened after; null removes it.
        /// </summary>
        public static void SetLine(string portName, string address)
        {
            lock (lines)
            {
                if (address == null)
                {
                    lines.Remove(portName);
                }
                else
                {
                    lines[portName] = address;
                }
            }
        }

        /// <summary>
        /// Opens a port on its line; null when no line is set. Like a cable, the line is there
        /// whether or not anyone is on its other end: the port connects when the address answers
        /// and again, every second, after it goes away.
        /// </summary>
        public static SerialPortStandIn Open(string portName)
        {
            string address;
            lock (lines)
            {
                lines.TryGetValue(portName, out address);
            }

            string folder = BoardFolder.Folder;
            if (address == null && folder != null && File.Exists(Path.Combine(folder, portName + ".line")))
            {
                address = File.ReadAllText(Path.Combine(folder, portName + ".line")).Trim();
            }

            int separator = address == null ? -1 : address.LastIndexOf(':');
            int port;
            if (separator < 0 || !int.TryParse(address.Substring(separator + 1), out port))
            {
                return null;
            }

            SerialPortStandIn serialPort = new SerialPortStandIn(address.Substring(0, separator), port);
            Thread line = new Thread(serialPort.keepLine);
            line.IsBackground = true;
            line.Name = "Serial port stand-in line";
            line.Start();
            return serialPort;
        }

        /// <summary>
        /// The settings the driver keeps (baud rate, parity, ...); the TCP line ignores them.
        /// </summary>
        public DcbStructure Dcb { get; set; }

        public void SetTimeouts(CommTimeoutsStructure timeouts)
        {
            lock (sync)
            {
                this.timeouts = timeouts;
            }
        }

        /// <summary>
        /// Waits for the first byte, then takes bytes until count or until no byte follows within
        /// the read interval timeout. A purge with abort ends the wait with 0 bytes; -1 once closed.
        /// </summary>
        public int Read(byte[] buffer, int count)
        {
            lock (sync)
            {
                while (received.Count == 0 && !readAborted && !closed)
                {
                    Monitor.Wait(sync);
                }

                if (closed)
                {
                    return -1;
                }

                readAborted = false;
                int read = 0;
                while (read < count)
                {
                    while (received.Count > 0 && read < count)
                    {
                        buffer[read++] = received.Dequeue();
                    }

                    if (read == count || timeouts.ReadIntervalTimeout == 0 ||
                        !Monitor.Wait(sync, (int)timeouts.ReadIntervalTimeout) || received.Count == 0)
                    {
                        break;
                    }
                }

                return read;
            }
        }

        /// <summary>
        /// Sends the bytes on the line and echoes them to this port; with no one on the line the
        /// bytes are echoed only.
        /// </summary>
        public int Write(byte[] data, int count)
        {
            TcpClient line;
            lock (sync)
            {
                if (closed)
                {
                    return -1;
                }

                line = client;
            }

            // The echo comes back as the bytes go out, so before any answer to them.
            byte[] echo = new byte[count];
            Array.Copy(data, echo, count);
            if (EchoDelay > 0)
            {
                System.Threading.Tasks.Task.Delay(EchoDelay).ContinueWith(task => addEcho(echo));
            }
            else
            {
                addEcho(echo);
            }

            if (line != null)
            {
                try
                {
                    line.GetStream().Write(data, 0, count);
                }
                catch (Exception)
                {
                    dropLine(line);
                }
            }

            return count;
        }

        /// <summary>
        /// Milliseconds before a port hears its own echo (0, at once, by default); tests set it to
        /// play a slow line.
        /// </summary>
        public static int EchoDelay { get; set; }

        void addEcho(byte[] echo)
        {
            lock (sync)
            {
                foreach (byte b in echo)
                {
                    received.Enqueue(b);
                }

                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Sets the events waited for; 0 releases a waiting WaitEvent with mask 0.
        /// </summary>
        public void SetMask(uint mask)
        {
            lock (sync)
            {
                this.mask = mask;
                maskReleased = mask == 0;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Waits for a comm event. The TCP line has no line errors, so this waits until SetMask(0)
        /// (true, mask 0) or Close (false).
        /// </summary>
        public bool WaitEvent(out int eventMask)
        {
            eventMask = 0;
            lock (sync)
            {
                while (!maskReleased && !closed)
                {
                    Monitor.Wait(sync);
                }

                return !closed;
            }
        }

        public void Purge(uint flags)
        {
            lock (sync)
            {
                if ((flags & purgeRxClear) != 0)
                {
                    received.Clear();
                }

                if ((flags & purgeRxAbort) != 0)
                {
                    readAborted = true;
                }

                Monitor.PulseAll(sync);
            }
        }

        public void Close()
        {
            TcpClient line;
            lock (sync)
            {
                closed = true;
                line = client;
                client = null;
                Monitor.PulseAll(sync);
            }

            if (line != null)
            {
                line.Close();
            }
        }

        void keepLine()
        {
            byte[] buffer = new byte[1024];
            while (true)
            {
                TcpClient line = new TcpClient();
                line.NoDelay = true;
                try
                {
                    line.Connect(host, port);
                    lock (sync)
                    {
                        if (closed)
                        {
                            line.Close();
                            return;
                        }

                        client = line;
                    }

                    int read;
                    while ((read = line.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (sync)
                        {
                            for (int i = 0; i < read; i++)
                            {
                                received.Enqueue(buffer[i]);
                            }

                            Monitor.PulseAll(sync);
                        }
                    }
                }
                catch (Exception)
                {
                    // No one on the line yet, or the line was closed.
                }

                dropLine(line);
                lock (sync)
                {
                    if (closed || Monitor.Wait(sync, 1000) && closed)
                    {
                        return;
                    }
                }
            }
        }

        void dropLine(TcpClient line)
        {
            lock (sync)
            {
                if (client == line)
                {
                    client = null;
                }
            }

            line.Close();
        }
    }
}
