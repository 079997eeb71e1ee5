/*
 * Wraps one serial port in a background worker thread that opens the port, waits on close, receive
 * and send signals, and reports through events. The port's own DataReceived callback only signals
 * the worker, which then reads every waiting byte and raises OnReadComplete. Send writes straight
 * to the port under a lock and wakes the worker. The worker then raises OnWriteBufferEmpty once
 * the output drains, and it switches IsClearToSend with hysteresis based on free buffer space. All
 * port access is serialized by locking the SerialPort instance. Disconnect or Dispose signals the
 * worker to close the port.
 */
namespace Rs232Library
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class SerialConnection : IDisposable
    {
        /// <summary>
        /// Signalled by Disconnect; the worker waits on it at index 0, so it wins over pending
        /// receive or send signals when several are set at once.
        /// </summary>
        private AutoResetEvent closePortEvent = new AutoResetEvent(false);
        /// <summary>
        /// True only while shutdownPort runs, so readNewData and Send back off instead of touching
        /// a port that is being closed.
        /// </summary>
        private bool closing;
        /// <summary>
        /// With a threshold of one byte, DataReceived fires as soon as any byte arrives, so reads
        /// are not held back waiting for a fuller buffer.
        /// </summary>
        private const int receiveBytesThreshold = 1;
        private bool disposed;
        private EventHandler<LogEventArgs> logMessage;
        private EventHandler<ReadCompleteEventArgs> readComplete;
        private EventHandler<EventArgs> linkFailed;
        private EventHandler<EventArgs> writeBufferEmpty;
        private bool isClearToSend;
        /// <summary>
        /// 0x30000 is 196608 bytes for each direction, requested from the port before it is opened.
        /// </summary>
        private const int readBufferSize = 0x30000;
        private AutoResetEvent receiveDataEvent = new AutoResetEvent(false);
        private readonly SerialPort serialPort;
        private Thread serialPortThread;
        private AutoResetEvent sendDataEvent = new AutoResetEvent(false);
        /// <summary>
        /// Flow-control hysteresis: sending is blocked once free write-buffer space drops below
        /// this value. It is allowed again only when free space rises above the trigger threshold.
        /// The gap keeps IsClearToSend from flapping on every poll.
        /// </summary>
        private const int clearToSendBufferStopThreshold = 300;
        private const int clearToSendBufferTriggerThreshold = 1000;
        private const int writeBufferSize = 0x30000;
        private readonly string portName;

        public event EventHandler<LogEventArgs> OnLogMessage
        {
            // Synchronized accessors lock on the instance, so subscriptions from several threads
            // do not lose handlers while the delegate is combined.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.logMessage += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.logMessage -= value;
            }
        }

        public event EventHandler<ReadCompleteEventArgs> OnReadComplete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.readComplete += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.readComplete -= value;
            }
        }

        public event EventHandler<EventArgs> OnLinkFailed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.linkFailed += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.linkFailed -= value;
            }
        }

        public event EventHandler<EventArgs> OnWriteBufferEmpty
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.writeBufferEmpty += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.writeBufferEmpty -= value;
            }
        }

        /// <summary>
        /// Only configures the port and starts the worker thread; the port is actually opened on
        /// that thread. Open failures therefore surface through OnLogMessage and OnLinkFailed, not
        /// as constructor exceptions.
        /// </summary>
        public SerialConnection(string portName, int portBaudRate, Parity portParity, int portDataBits, StopBits portStopBits)
        {
            this.portName = portName;
            this.serialPort = new SerialPort(portName, portBaudRate, portParity, portDataBits, portStopBits);
            this.serialPort.WriteBufferSize = writeBufferSize;
            this.serialPort.ReadBufferSize = readBufferSize;
            this.serialPort.ReceivedBytesThreshold = receiveBytesThreshold;
            if (this.serialPortThread == null)
            {
                this.serialPortThread = new Thread(new ThreadStart(this.serialPortTask));
                this.serialPortThread.Name = portName + "Thread";
                // As a background thread, it does not keep the process alive if Disconnect is
                // never called.
                this.serialPortThread.IsBackground = true;
                this.serialPortThread.Start();
            }
        }

        private void serialPortTask()
        {
            // The array order sets the WaitAny result: 0 closes, 1 reads, and anything else is
            // treated as a send or poll.
            WaitHandle[] waitHandles = new WaitHandle[] { this.closePortEvent, this.receiveDataEvent, this.sendDataEvent };
            bool failed = false;
            int bytesToWrite = 0;
            int lastBytesToWrite = 0;
            try
            {
                if (this.initializePort())
                {
                    int signal;
                    do
                    {
                        int freeBytes;
                        // The 500 ms timeout returns WaitHandle.WaitTimeout, which lands in the
                        // default case. The worker therefore polls the write buffer about twice a
                        // second even when no send happens.
                        signal = WaitHandle.WaitAny(waitHandles, 500, false);
                        // This inner catch only logs, so one failed read or poll does not end the
                        // loop; the worker keeps serving later signals.
                        try
                        {
                            switch (signal)
                            {
                                case 0:
                                    this.shutdownPort();
                                    // Returning here ends the thread without reaching the
                                    // link-failed check, because a requested close is not a
                                    // failure.
                                    return;

                                case 1:
                                    this.readNewData();
                                    break;
                                default:
                                    {
                                        freeBytes = 0;
                                        // This value survives across iterations. If the property
                                        // read below throws, the last known count is reused.
                                        lock (this.serialPort)
                                        {
                                            try
                                            {
                                                freeBytes = this.serialPort.WriteBufferSize - this.serialPort.BytesToWrite;
                                                bytesToWrite = this.serialPort.BytesToWrite;
                                            }
                                            catch (Exception exception)
                                            {
                                                if (this.logMessage != null)
                                                {
                                                    this.logMessage(this, new LogEventArgs(exception.ToString()));
                                                }
                                            }
                                        }
                                        // The empty notice fires on the edge into an empty buffer:
                                        // either the previous poll saw pending bytes, or a send
                                        // just happened. Example: a send leaves 500 bytes queued,
                                        // so lastBytesToWrite becomes 500. A later timeout poll
                                        // sees 0, raises the event once and resets it to 0.
                                        // Further idle polls stay silent.
                                        if (((lastBytesToWrite != 0) || (signal == 2)) && (bytesToWrite == 0))
                                        {
                                            if (this.writeBufferEmpty != null)
                                            {
                                                this.writeBufferEmpty(this, new EventArgs());
                                            }
                                            lastBytesToWrite = 0;
                                        }
                                        else
                                        {
                                            lastBytesToWrite = bytesToWrite;
                                        }
                                        // Example with the 196608-byte buffer: at 196400 queued
                                        // bytes, free space is 208, which is below 300, so sending
                                        // stops. It resumes only once queued bytes fall below
                                        // 195608, giving more than 1000 free.
                                        if (this.IsClearToSend)
                                        {
                                            if (freeBytes < clearToSendBufferStopThreshold)
                                            {
                                                this.IsClearToSend = false;
                                            }
                                        }
                                        else if (freeBytes > clearToSendBufferTriggerThreshold)
                                        {
                                            this.IsClearToSend = true;
                                        }
                                        break;
                                    }
                            }
                        }
                        catch (Exception exception)
                        {
                            if (this.logMessage != null)
                            {
                                this.logMessage(this, new LogEventArgs("SerialConnection Critical Error " + exception.ToString()));
                            }
                        }
                    }
                    while (signal != 0);
                    this.shutdownPort();
                }
            }
            catch (ThreadAbortException exception)
            {
                // ResetAbort cancels the automatic rethrow so the log message can be written. The
                // failed flag stays false, so an abort does not raise OnLinkFailed.
                try
                {
                    Thread.ResetAbort();
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs("SerialConnection Fatal Thread Abort Error : " + exception.ToString()));
                    }
                }
                catch
                {
                }
            }
            catch (Exception exception)
            {
                if (this.logMessage != null)
                {
                    this.logMessage(this, new LogEventArgs("SerialConnection Fatal Error : " + exception.ToString()));
                }
                // Only unexpected exceptions outside the per-iteration handler reach here; they
                // end the thread and are reported as a link failure after logging.
                failed = true;
            }
            if (failed && (this.linkFailed != null))
            {
                this.linkFailed(this, new EventArgs());
            }
        }

        /// <summary>
        /// Runs once on the worker thread before the loop. Returning false ends the thread, having
        /// already raised OnLinkFailed.
        /// </summary>
        private bool initializePort()
        {
            lock (this.serialPort)
            {
                try
                {
                    this.serialPort.Open();
                    // The handler is attached only after Open succeeds, so a failed open leaves no
                    // subscription behind.
                    this.serialPort.DataReceived += new SerialDataReceivedEventHandler(this.serialPort_DataReceived);
                }
                catch (UnauthorizedAccessException exception)
                {
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs(exception.ToString()));
                    }
                    if (this.linkFailed != null)
                    {
                        this.linkFailed(this, new EventArgs());
                    }
                    return false;
                }
                catch (IOException exception)
                {
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs(exception.ToString()));
                    }
                    if (this.linkFailed != null)
                    {
                        this.linkFailed(this, new EventArgs());
                    }
                    return false;
                }
            }
            // IsClearToSend starts false, so Send refuses data until this line runs after a
            // successful open.
            this.IsClearToSend = true;
            return true;
        }

        /// <summary>
        /// Runs on the worker thread for a normal close, or on the caller's thread when Disconnect
        /// has to abort the worker.
        /// </summary>
        private void shutdownPort()
        {
            if (this.logMessage != null)
            {
                this.logMessage(this, new LogEventArgs(this.portName + " Serial Port Shutdown"));
            }
            this.closing = true;
            lock (this.serialPort)
            {
                try
                {
                    // The handler is detached before Close so no further receive signals are
                    // raised for a closed port.
                    this.serialPort.DataReceived -= new SerialDataReceivedEventHandler(this.serialPort_DataReceived);
                    this.serialPort.Close();
                }
                catch (Exception exception)
                {
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs(exception.ToString()));
                    }
                }
            }
            this.closing = false;
        }

        /// <summary>
        /// Reads exactly the byte count reported at entry. OnReadComplete fires only if Read
        /// returned that full count; a short read is dropped without an event. A zero count yields
        /// an empty array that is still delivered.
        /// </summary>
        private void readNewData()
        {
            if (!this.closing)
            {
                bool received = false;
                bool failed = false;
                byte[] buffer = null;
                lock (this.serialPort)
                {
                    try
                    {
                        int bytesToRead = this.serialPort.BytesToRead;
                        buffer = new byte[bytesToRead];
                        if (this.serialPort.Read(buffer, 0, bytesToRead) == bytesToRead)
                        {
                            received = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (this.logMessage != null)
                        {
                            this.logMessage(this, new LogEventArgs(exception.ToString()));
                        }
                        received = false;
                        failed = true;
                    }
                }
                // The events are raised after the lock is released, so handlers do not hold the
                // port while other threads wait in Send or BytesToWrite.
                if (received)
                {
                    if (this.readComplete != null)
                    {
                        this.readComplete(this, new ReadCompleteEventArgs(buffer));
                    }
                }
                if (failed && (this.linkFailed != null))
                {
                    this.linkFailed(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Runs on the SerialPort's event thread. It only wakes the worker, so all reading happens
        /// on one thread. Several arrivals before the worker runs collapse into one AutoResetEvent
        /// signal, which is enough because readNewData drains everything available.
        /// </summary>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                this.receiveDataEvent.Set();
            }
            catch (Exception exception)
            {
                if (this.logMessage != null)
                {
                    this.logMessage(this, new LogEventArgs(exception.ToString()));
                }
            }
        }

        /// <summary>
        /// A null array maps to length 0, and the overload then returns false for it.
        /// </summary>
        public bool Send(byte[] data)
        {
            return this.Send(data, (data == null) ? 0 : data.Length);
        }

        /// <summary>
        /// Returns true only when the bytes were handed to the port. A false return from a full
        /// buffer, a closing port or a cleared IsClearToSend raises no event. A false return from a
        /// write exception raises OnLinkFailed as well.
        /// </summary>
        public bool Send(byte[] data, int length)
        {
            if (this.closing)
            {
                return false;
            }
            if (!this.IsClearToSend)
            {
                return false;
            }
            if (data == null)
            {
                return false;
            }
            bool failed = false;
            bool rejected = false;
            lock (this.serialPort)
            {
                try
                {
                    // The whole block must fit into the remaining buffer. Example: with 196000
                    // bytes queued and 700 more requested, 196700 exceeds 196608 and the send is
                    // rejected without writing part of it.
                    if ((this.serialPort.BytesToWrite + length) <= this.serialPort.WriteBufferSize)
                    {
                        this.serialPort.Write(data, 0, length);
                    }
                    else
                    {
                        rejected = true;
                    }
                }
                catch (IOException exception)
                {
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs(exception.ToString()));
                    }
                    failed = true;
                    rejected = true;
                }
                catch (Exception exception)
                {
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs(exception.ToString()));
                    }
                    failed = true;
                    rejected = true;
                }
            }
            if (failed && (this.linkFailed != null))
            {
                this.linkFailed(this, new EventArgs());
            }
            if (rejected)
            {
                return false;
            }
            // Wakes the worker so it rechecks free space and empty state right away instead of at
            // the next 500 ms timeout.
            this.sendDataEvent.Set();
            return true;
        }

        /// <summary>
        /// Returns false if a shutdown is already running or the object is disposed. Otherwise it
        /// returns true, even when no live worker exists.
        /// </summary>
        public bool Disconnect()
        {
            if (this.closing || this.disposed)
            {
                return false;
            }
            if ((this.serialPortThread != null) && this.serialPortThread.IsAlive)
            {
                this.closePortEvent.Set();
                // The worker gets up to 4000 ms to close the port itself. After that it is aborted
                // and the port is closed from the calling thread.
                if (!this.serialPortThread.Join(4000))
                {
                    try
                    {
                        this.serialPortThread.Abort();
                        this.shutdownPort();
                    }
                    catch
                    {
                    }
                    if (this.logMessage != null)
                    {
                        this.logMessage(this, new LogEventArgs("Serial Thread Aborted"));
                    }
                }
                // Clearing the reference means a second call finds no thread and does not signal
                // or wait again.
                this.serialPortThread = null;
            }
            return true;
        }

        /// <summary>
        /// Merges port names from the framework list and from the SERIALCOMM device map, read first
        /// through Microsoft.Win32 and then through a second registry wrapper. Each source has its
        /// own catch, so one failing source does not hide the others. Registry entries are added
        /// only if that exact string is not already listed, and framework names come first.
        /// </summary>
        public static string[] GetPortNames()
        {
            string name = @"HARDWARE\DEVICEMAP\SERIALCOMM";
            List<string> list = new List<string>();
            try
            {
                list.AddRange(SerialPort.GetPortNames());
            }
            catch
            {
            }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(name))
                {
                    if (key != null)
                    {
                        foreach (string valueName in key.GetValueNames())
                        {
                            string item = key.GetValue(valueName) as string;
                            if (!string.IsNullOrEmpty(item) && !list.Contains(item))
                            {
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                using (Solrovia.Peripheral.Common.RegistryKey key = Solrovia.Peripheral.Common.Registry.LocalMachine.OpenSubKey(name))
                {
                    if (key != null)
                    {
                        foreach (string valueName in key.GetValueNames())
                        {
                            string item = key.GetValue(valueName) as string;
                            if (!string.IsNullOrEmpty(item) && !list.Contains(item))
                            {
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return list.ToArray();
        }

        /// <summary>
        /// Disconnect runs first so the worker has stopped using the port and events before they
        /// are disposed and closed. The finally block marks the object disposed even if cleanup
        /// throws, so later calls to Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!this.disposed)
                {
                    this.Disconnect();
                    lock (this.serialPort)
                    {
                        this.serialPort.Dispose();
                    }
                    this.closePortEvent.Close();
                    this.sendDataEvent.Close();
                    this.receiveDataEvent.Close();
                }
            }
            catch (Exception exception)
            {
                if (this.logMessage != null)
                {
                    this.logMessage(this, new LogEventArgs(exception.ToString()));
                }
            }
            finally
            {
                this.disposed = true;
            }
        }

        /// <summary>
        /// Written by the worker thread and initializePort, and read by Send on callers' threads;
        /// callers cannot change it.
        /// </summary>
        public bool IsClearToSend
        {
            get
            {
                return this.isClearToSend;
            }
            private set
            {
                this.isClearToSend = value;
            }
        }

        /// <summary>
        /// Read under the port lock so it never overlaps a Send, read or close in progress.
        /// </summary>
        public int BytesToWrite
        {
            get
            {
                lock (this.serialPort)
                {
                    return this.serialPort.BytesToWrite;
                }
            }
        }
    }
}
