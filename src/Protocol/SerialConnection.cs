/*
 * Runs a half-duplex serial link over a native port handle, where bytes sent are expected back as
 * an echo on the same line. Connect starts a reading thread and a delivery thread. The reading
 * thread opens and configures the port, starts a third thread that counts port events, then loops
 * on blocking reads. While a send is in flight, incoming bytes are first matched against the sent
 * bytes: a full match completes the send, a mismatch marks a collision, and bytes after a complete
 * echo are queued. The delivery thread takes queued items in order and raises DataReceived with
 * the event count as metadata. Sends are serialized on the object lock, hold GPIO pin 28 of port 0
 * set during the write, and are refused while queued data is undelivered; disconnect stops all
 * three threads before closing the handle.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;
using HalFileAccess = Solrovia.Peripheral.Hal.FileAccess;
using System.Threading;
using Solrovia.Peripheral.Messaging;
using System.Runtime.InteropServices;

namespace Solrovia.Peripheral.Protocol
{
    /// <summary>
    /// receivedData is guarded by its own lock, while the echo-tracking fields are written both by
    /// send and by the reading thread.
    /// </summary>
    public class SerialConnection: ProtocolConnectionBase 
    {            
        public override event EventHandler<ReceivedDataEventArgs> DataReceived;            
        public override event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Native handle from CreateFile; -1 marks it invalid, and disconnect stores -1 after
        /// closing so purge and a second close skip it.
        /// </summary>
        private IntPtr serialPort;
        /// <summary>
        /// Set by the reading thread when a send's echo completes or collides; send resets it
        /// before writing and waits on it for up to 100 ms.
        /// </summary>
        private ManualResetEvent writeComplete = new ManualResetEvent(false);
        /// <summary>
        /// Reads awaiting delivery, filled by the reading thread and drained from the front by the
        /// delivery thread; the list itself is the lock object for every access, including send's
        /// check that it is empty.
        /// </summary>
        private readonly List<ReceivedDataItem> receivedData = new List<ReceivedDataItem>();
        /// <summary>
        /// Tells the delivery thread the queue is non-empty; disconnect also sets it to wake that
        /// thread for shutdown.
        /// </summary>
        private ManualResetEvent dataReceived = new ManualResetEvent(false);
        private Thread serialPortThread = null;
        private Thread informUpperLayerThread = null;
        /// <summary>
        /// Each ReadFile fills at most these 1000 bytes; the part that is used is copied out before
        /// the next read overwrites it.
        /// </summary>
        private readonly byte[] readBuffer = new byte[1000];
        private readonly string portName;
        private readonly int portBaudRate;
        private readonly Parity portParity;
        private readonly int portDataBits;
        private readonly StopBits portStopBits;
        /// <summary>
        /// Set once by disconnect; every thread loop checks it and exits, and Send refuses once it
        /// is set.
        /// </summary>
        private bool closing;
        /// <summary>
        /// writing is true from just before WriteFile until the echo completes, collides or the
        /// write fails; writeBufferEchoedCharacters counts how many bytes of writeBuffer have
        /// matched so far, across several reads if needed.
        /// </summary>
        private bool writing;
        private byte[] writeBuffer;
        private int writeBufferEchoedCharacters;
        /// <summary>
        /// True after a mismatch in the echo, which makes send return false; it is cleared only
        /// when a later echo completes.
        /// </summary>
        private bool collisionOccurred;

        private bool disposed;

        private Thread communicationErrorTimerThread;
        /// <summary>
        /// Incremented by the event-counting thread for each reported port event and zeroed by the
        /// reading thread before each read, so the value taken afterwards counts events during that
        /// one read.
        /// </summary>
        private int communicationErrorCounter;

        /// <summary>
        /// Only stores the settings and prepares the pin; the port is not opened until the thread
        /// started by Connect runs initializePort.
        /// </summary>
        public SerialConnection(string portName, int portBaudRate, Parity portParity, int portDataBits, StopBits portStopBits)
        {
            this.portName = portName;
            this.portBaudRate = portBaudRate;
            this.portParity = portParity;
            this.portDataBits = portDataBits;
            this.portStopBits = portStopBits;
            // Clearing the output before configuring the pin means it starts cleared, the same
            // state it returns to after every send.
            Gpio.ClearOutput(GpioPort.Port0, 28);
            Gpio.ConfigurePin(GpioPort.Port0, 28, true, false, false);
        }

        /// <summary>
        /// Runs the full Dispose path, including disconnect and the thread joins, if the object was
        /// never disposed explicitly.
        /// </summary>
        ~SerialConnection()
        {
            Dispose(false);
        }

        // Thread to inform upper layer
        private void informUpperLayerThreadMethod()
        {
            bool nullData = false;
            // A zero result means the priority call failed; the thread logs it and keeps running
            // at the priority it already has.
            if (NativeMethods.CeSetThreadPriority(new IntPtr(65), 53) == 0)
            {
                Logger.LogMessage(LoggingLevel.Error,
                    "Failed on CeSetThreadPriority in SerialConnection.informUpperLayerThreadMethod");
            }
            // Run until we're stopped
            while (!Application.Closing && !closing)
            {
                // Checking the count and resetting the event under the same lock the producer
                // holds while adding and setting means a Set cannot fall between the check and the
                // Reset and be lost.
                lock (receivedData)
                {
                    if (receivedData.Count == 0)
                    {
                        nullData = true;
                        dataReceived.Reset();
                    }
                    else
                    {
                        nullData = false;
                    }
                }

                // If null data, wait for more
                if (nullData)
                {
                    // Blocks with no timeout until the reading thread queues data or disconnect
                    // sets the event.
                    dataReceived.WaitOne();
                }

                // Check if we should be running still
                if (Application.Closing)
                {
                    break;
                }

                // When woken by disconnect the queue may be empty, so this return must come before
                // element zero is taken.
                if (closing)
                {
                    return;
                }

                ReceivedDataItem data;
                lock (receivedData)
                {
                    // Items are delivered in arrival order, one per loop pass, so a burst of reads
                    // is raised as several separate events.
                    data = receivedData[0];
                    receivedData.RemoveAt(0);
                }
                // Make sure not a bogus byte[]
                if (data != null)
                {
                    try
                    {
                        if (DataReceived != null)
                        {
                            Logger.LogMessage(LoggingLevel.Info, "Received on 485",
                                data.Data);
                            // The handler receives, under the key CommErrorCount, the event count
                            // captured during the read that produced this item.
                            Dictionary<string, object> metadata = new Dictionary<string,object>();
                            metadata.Add("CommErrorCount", data.ErrorCount);
                            DataReceived(this, new ReceivedDataEventArgs(data.Data, metadata));
                        }
                    }
                    catch
                    {
                         // A throwing handler is logged and the loop goes on to the next item, so
                         // one failed handler call does not stop delivery.
                         Logger.LogMessage(LoggingLevel.Error,
                            "Error occurred during processing received data.", data.Data);
                    }
                    data = null;

                }
            }//End of while(!closed)
            // End of method if application closing
        }

        // The main thread handling all comms
        private void serialPortThreadMethod()
        {
            bool error = false;
            if (NativeMethods.CeSetThreadPriority(new IntPtr(65), 52) == 0)
            {
                Logger.LogMessage(LoggingLevel.Error,
                    "Failed on CeSetThreadPriority in SerialConnection.serialPortThreadMethod");
            }
            try
            {

                // On failure only a Disconnected event is raised and this thread ends; Connect has
                // already returned true and the delivery thread keeps waiting.
                if (!initializePort())
                {
                    ConnectionState = ConnectionState.Disconnected;
                    if (ConnectionStateChanged != null)
                    {
                        ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
                    }
                    return;
                }

                // Diagnostic check only: initializePort has set Connected, so a Connecting state
                // here logs a code that names which check saw it.
                if (ConnectionState.Connecting == this.ConnectionState)
                {
                    Logger.LogMessage(LoggingLevel.Fatal, "Something has gone wrong with the SerialConnection error code 9002.");
                }
                // Start off reading
                while (!Application.Closing && !closing)
                {
                    if (ConnectionState.Connecting == this.ConnectionState)
                    {
                        Logger.LogMessage(LoggingLevel.Fatal, "Something has gone wrong with the SerialConnection error code 9003.");
                    }
                    uint bytesRead = 0;
                    // Zeroing before the blocking read means commError below holds only the events
                    // counted while this read was pending.
                    communicationErrorCounter = 0;
                    // Blocks until data arrives or disconnect purges the port; a zero result skips
                    // this pass and the loop reads again.
                    if (NativeMethods.ReadFile(serialPort, readBuffer, (uint)readBuffer.Length, ref bytesRead, IntPtr.Zero) != 0)
                    {
                        int commError = communicationErrorCounter;
                        // Check if we should be terminating
                        if (Application.Closing)
                        {
                            break;
                        }

                        // Data from a read that finishes during shutdown is dropped.
                        if (closing)
                        {
                            return;
                        }

                        // Check if we are expecting the data back
                        if (writing)
                        {
                            // Detect if what was received was only the echo or an echo and then new data
                            int i = 0;
                            // Matches incoming bytes against the next unmatched sent byte.
                            // Example: sending 02 10 03 and reading 02 10 03 05 gives i = 3 with
                            // all three echoed, so 05 is queued below; reading 02 alone leaves one
                            // byte echoed and the send waiting for the next read; reading 02 11
                            // stops at i = 1 as a collision.
                            while (writeBufferEchoedCharacters < writeBuffer.Length && i < bytesRead)
                            {
                                if (readBuffer[i] == writeBuffer[writeBufferEchoedCharacters])
                                {
                                    i++;
                                    writeBufferEchoedCharacters++;
                                }
                                else
                                {
                                    // On a mismatch the pin is cleared and the send is ended as
                                    // failed; setting writeComplete wakes send at once instead of
                                    // letting it wait out its 100 ms.
                                    Gpio.ClearOutput(GpioPort.Port0, 28);
                                    Logger.LogMessage(LoggingLevel.Info,
                                        "Collision occured: Read " +(readBuffer == null ? "N/A" :BitConverter.ToString(readBuffer)) + 
                                        " Write " + (writeBuffer == null ? "N/A" : BitConverter.ToString(writeBuffer)));
                                    writing = false;
                                    writeBuffer = null;
                                    writeBufferEchoedCharacters = 0;
                                    collisionOccurred = true;
                                    writeComplete.Set();
                                    break;
                                }
                            }

                            // If echo complete, inform complete, process as normal
                            if (writeBuffer != null && writeBufferEchoedCharacters == writeBuffer.Length)
                            {
                                Gpio.ClearOutput(GpioPort.Port0, 28);
                                writing = false;
                                writeBuffer = null;
                                writeBufferEchoedCharacters = 0;
                                collisionOccurred = false;
                                writeComplete.Set();
                            }

                            // If new data non-local data, inform upper layer
                            if (!writing && !collisionOccurred && i < bytesRead)
                            {
                                byte[] data = new byte[bytesRead - i];
                                Buffer.BlockCopy(readBuffer, i, data, 0, data.Length);

                                // Notify the dataReceived thread
                                lock (receivedData)
                                {
                                    // The event count is capped at the number of bytes delivered;
                                    // for example, 5 events with 3 leftover bytes gives ErrorCount
                                    // 3.
                                    receivedData.Add(new ReceivedDataItem { Data = data, ErrorCount = (commError > data.Length) ? data.Length : commError});
                                    dataReceived.Set();
                                }
                            }
                        }
                        else
                        {
                            // Inform upper layer
                            byte[] data = new byte[bytesRead];
                            // With no send in flight the whole read is queued, and the count is
                            // not capped; a read of zero bytes queues an empty array.
                            Buffer.BlockCopy(readBuffer, 0, data, 0, data.Length);

                            // Notify the dataReceived thread
                            lock (receivedData)
                            {
                                receivedData.Add(new ReceivedDataItem { Data = data, ErrorCount = commError });
                                dataReceived.Set();
                            }
                        }
                    } // End of read
                } // End of while(Application.Closing)
            }
            catch (ThreadAbortException)
            {
                // Reached when disconnect aborts this thread after its join times out; listeners
                // still get a Disconnected event.
                ConnectionState = ConnectionState.Disconnected;
                if (ConnectionStateChanged != null)
                {
                    ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
                }
                Logger.LogMessage(LoggingLevel.Warning, "SerialConnection Fatal Thread Abort");
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LoggingLevel.Warning, "SerialConnection Fatal Error : " + ex.ToString());
                // Other exceptions end the loop, and the flag raises Disconnected after the catch;
                // leaving through closing or Application.Closing raises no event.
                error = true;
            }
            if (error)
            {
                ConnectionState = ConnectionState.Disconnected;
                if (ConnectionStateChanged != null)
                {
                    ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
                }
            }
        }
        private bool initializePort()
        {
            // Holds the object lock so a send cannot use the handle while it is being opened and
            // set up.
            lock (this)
            {
                try
                {
                    // Open the port
                    serialPort = NativeMethods.CreateFile(portName + ":", HalFileAccess.GenericRead | HalFileAccess.GenericWrite, 0, IntPtr.Zero, CreationDisposition.OpenExisting, 0, IntPtr.Zero);
                    // CreateFile is given the port name with a colon appended, for example COM1
                    // becomes COM1:, with share mode 0; -1 is the invalid-handle result.
                    if ((int)serialPort == -1)
                    {
                        return false;
                    }

                    //Configure DCB
                    DcbStructure dcb;
                    dcb = new DcbStructure();
                    // The current DCB is read first so that every field not set below keeps the
                    // driver's value.
                    dcb.DCBlength = (uint)Marshal.SizeOf(typeof(DcbStructure));
                    int ignored = 0;
                    if (NativeMethods.DeviceIoControl(serialPort, GeneralConstants.IOCTL_SERIAL_GET_DCB, IntPtr.Zero, 0, ref dcb, Marshal.SizeOf(typeof(DcbStructure)), ref ignored, IntPtr.Zero) == 0)
                    {
                        return false;
                    }
                    dcb.BaudRate = (uint)portBaudRate;
                    dcb.ByteSize = (byte)portDataBits;
                    // Each of the five Parity values maps to its native constant.
                    switch (portParity)
                    {
                        case Parity.Even:
                            dcb.Parity = DcbConstants.EVENPARITY;
                            break;
                        case Parity.Space:
                            dcb.Parity = DcbConstants.SPACEPARITY;
                            break;
                        case Parity.None:
                            dcb.Parity = DcbConstants.NOPARITY;
                            break;
                        case Parity.Odd:
                            dcb.Parity = DcbConstants.ODDPARITY;
                            break;
                        case Parity.Mark:
                            dcb.Parity = DcbConstants.MARKPARITY;
                            break;
                    }
                    // Overwrites the whole flag word read from the driver with one fixed value.
                    dcb.Flags = 2u;
                    // StopBits.None has no case and keeps the stop-bit value read from the driver.
                    switch (portStopBits)
                    {
                        case StopBits.One:
                            dcb.StopBits = DcbConstants.ONESTOPBIT;
                            break;
                        case StopBits.OnePointFive:
                            dcb.StopBits = DcbConstants.ONE5STOPBITS;
                            break;
                        case StopBits.Two:
                            dcb.StopBits = DcbConstants.TWOSTOPBITS;
                            break;
                    }
                    if (NativeMethods.DeviceIoControl(serialPort, GeneralConstants.IOCTL_SERIAL_SET_DCB, ref dcb, Marshal.SizeOf(typeof(DcbStructure)), IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                    {
                        return false;
                    }

                    // Set timeouts
                    CommTimeoutsStructure timeouts = new CommTimeoutsStructure();
                    // Integer division scaled by baud rate: 9600 baud gives 33000 / 9600 = 3, plus
                    // 1 = 4; at 115200 baud the division gives 0 and the value is 1. A baud rate
                    // of 0 throws DivideByZeroException, which the catch turns into false.
                    timeouts.ReadIntervalTimeout = (uint)(33000 / portBaudRate + 1);
                    // With both total-read values at 0, only the interval timeout limits a read.
                    timeouts.ReadTotalTimeoutMultiplier = 0;
                    timeouts.ReadTotalTimeoutConstant = 0;
                    // Same scaling for writes: 20000 / 9600 = 2, while 20000 / 115200 = 0, and
                    // with the constant also 0 no total write timeout applies.
                    timeouts.WriteTotalTimeoutMultiplier = (uint)(20000 / portBaudRate);
                    timeouts.WriteTotalTimeoutConstant = 0;
                    if (NativeMethods.SetCommTimeouts(serialPort, ref timeouts) == 0)
                    {
                        return false;
                    }

                    // Set event mask
                    if (NativeMethods.SetCommMask(serialPort, 128u) == 0)
                    {
                        return false;
                    }

                    //Create Comm Error Thread
                    communicationErrorTimerThread = new Thread(communicationErrorTimerThreadMethod);
                    // The mask set above decides which port events WaitCommEvent reports to this
                    // thread; it is started only once the handle is configured, before Connected
                    // is raised.
                    communicationErrorTimerThread.Name = "Serial Comm Status Checker Timer Thread";
                    communicationErrorTimerThread.IsBackground = true;
                    communicationErrorTimerThread.Priority = ThreadPriority.Highest;
                    communicationErrorTimerThread.Start();
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LoggingLevel.Warning, ex.ToString());
                    // Any exception during setup is logged and reported as failure rather than
                    // ending the thread.
                    return false;
                }
            }

            // The Connected event is raised outside the lock, on the reading thread.
            ConnectionState = ConnectionState.Connected;
            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Connected));
            }
            if (ConnectionState.Connecting == this.ConnectionState)
            {
                Logger.LogMessage(LoggingLevel.Fatal, "Something has gone wrong with the SerialConnection error code 9001.");
            }
            
            return true;
        }

        //Initializes the port and starts the thread
        public override bool Connect()
        {
            // A second call while the threads exist does nothing and still returns true; whether
            // the port opened is reported only through ConnectionStateChanged.
            if (serialPortThread == null)
            {
                // Start serial port thread
                serialPortThread = new Thread(serialPortThreadMethod);
                serialPortThread.Name = portName + "Thread";
                serialPortThread.IsBackground = true;
                serialPortThread.Priority = ThreadPriority.Highest;
                // The reading thread starts before the delivery thread; items it queues early wait
                // in receivedData until delivery begins.
                serialPortThread.Start();

                informUpperLayerThread = new Thread(informUpperLayerThreadMethod);
                informUpperLayerThread.Name = portName + " inform Thread";
                informUpperLayerThread.IsBackground = true;
                informUpperLayerThread.Priority = ThreadPriority.Highest;
                informUpperLayerThread.Start();
            }
            return true;
        }

        // Send function
        public override bool Send(byte[] data, Dictionary<string, object> metadata)
        {
            // Checked before taking the lock, so a call during shutdown returns false at once.
            if (closing)
            {
                return false;
            }
            // A send holds the lock until its echo wait ends, so a second send cannot replace its
            // echo buffer or reset its event meanwhile.
            lock (this)
            {
                return send(data);
            }
        }

        private bool send(byte[] data)
        {
            Logger.LogMessage(LoggingLevel.Info, "Sending on 485", data);
            // If there are items in the receive buffer, skip it
            // the calling service will delay and try again
            // Serialize sends
            lock (receivedData)
            {
                // Refused while received items are still undelivered.
                // Also refused while the echo of a send that timed out is still awaited (writing
                // stays set until it is in).
                if (receivedData.Count != 0 || writing)
                {
                    return false;
                }
            }
            // baseConnectionLost marks an exception from the write, which also reports
            // Disconnected; failure covers both that case and a failed or short WriteFile.
            bool baseConnectionLost = false;
            bool failure = false;

            lock (this)
            {
                try
                {
                    // Ready to send
                    Gpio.SetOutput(GpioPort.Port0, 28);
                    // These fields are set before WriteFile so the reading thread already compares
                    // against this buffer when the first echo byte arrives.
                    writeBuffer = data;
                    writeBufferEchoedCharacters = 0;
                    writing = true;
                    // Reset before writing so a Set left from an earlier send cannot satisfy this
                    // send's wait.
                    writeComplete.Reset();


                    // Pause while other spoke due to receipt of rising edge STX char
                    // sent by device we just received data from.
                    Thread.Sleep(3);

                    uint bytesWritten = 0;
                    // A short write counts as failure, for example 2 of 5 bytes written.
                    if ((NativeMethods.WriteFile(serialPort, data, (uint)data.Length, out bytesWritten, IntPtr.Zero) == 0) ||
                        (bytesWritten != data.Length))
                    {
                        failure = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LoggingLevel.Warning, ex.ToString());
                    baseConnectionLost = true;
                    failure = true;
                }
            }

            if (baseConnectionLost)
            {
                Gpio.ClearOutput(GpioPort.Port0, 28);
                ConnectionState = ConnectionState.Disconnected;
                if (ConnectionStateChanged != null)
                {
                    ConnectionStateChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
                }
            }

            if (failure)
            {
                Gpio.ClearOutput(GpioPort.Port0, 28);
                // Clearing writing here lets later sends through, since no echo is tracked for a
                // failed write.
                writing = false;
                return false;
            }

            // Wait for complete
            if (writeComplete.WaitOne(100, false) && !collisionOccurred)
            {
                // Success needs the echo within 100 ms and no collision; the reading thread has
                // already cleared writing in that case, so this keeps it false.
                writing = false;
                return true;
            }
            else
            {
                // On a timeout or a collision the pin is released here.
                // writing stays as the reader left it: after a timeout the echo is still awaited,
                // so a late echo is matched and dropped rather than passed up as received data.
                Gpio.ClearOutput(GpioPort.Port0, 28);
                return false;
            }
        }

        // Counts communication error events until the port is closed
        private void communicationErrorTimerThreadMethod()
        {
            while (!Application.Closing && !closing)
            {
                int eventMask = 0;
                // Blocks until a port event in the current mask occurs; disconnect's
                // SetCommMask(0) ends the wait with an empty mask, which is the exit signal
                // checked next.
                if (NativeMethods.WaitCommEvent(serialPort, ref eventMask, IntPtr.Zero) != 0)
                {
                    if (eventMask == 0)
                    {
                        break;
                    }
                    // Not reset here; the reading thread zeroes it before each read.
                    communicationErrorCounter++;
                }
            }
        }

        private bool purge()
        {
            // Refuses once disconnect has closed the handle and stored -1.
            if ((int)serialPort == -1)
            {
                return false;
            }

            SerialPurgeStructure sps;
            sps = new SerialPurgeStructure();
            // Aborts pending reads and writes, which lets a ReadFile blocked in the reading thread
            // return so its join can complete.
            sps.Flags = SerialPurgeConstants.SERIAL_PURGE_RXABORT | SerialPurgeConstants.SERIAL_PURGE_TXABORT;
            if (NativeMethods.DeviceIoControl(serialPort, GeneralConstants.IOCTL_SERIAL_PURGE, ref sps, Marshal.SizeOf(typeof(SerialPurgeStructure)), IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
            {
                return false;
            }
            return true;
        }
        // All threads must exit within 2 seconds
        private bool disconnect()
        {
            // Makes a second disconnect, or one after Dispose, return false without touching the
            // threads or the handle.
            if (closing || disposed)
            {
                return false;
            }

            // Set before waking any thread, so each loop sees it on its next check.
            closing = true;
            // Wake the delivery thread from its wait so it sees closing and exits within the join.
            dataReceived.Set();


            // Close serial port - will cause serial thread to wake up
            // But ONLY set the mask to 0
            if (NativeMethods.SetCommMask(serialPort, 0) == 0)
            {
                Logger.LogMessage(LoggingLevel.Error, "Failed on SetCommMask in SerialConnection.Disconnect");
            }

            // Clear out the serial read methods since we cant send dataAbort to the driver
            // WITHOUT shutting down the port.
            if (serialPortThread != null)
            {
                int count = 0;
                // Each failed 50 ms join purges again; count reaches 4 after four failed joins,
                // about 200 ms, which logs Fatal, sets Application.Closing for the whole
                // application and falls through to the longer joins below.
                while (!serialPortThread.Join(50))
                {
                    purge();
                    count++;
                    if (count > 3)
                    {
                        Logger.LogMessage(LoggingLevel.Fatal,
                            "Unable to shutdown serial thread.");
                        Application.Closing = true;
                        break;
                    }
                }
            }

            if (communicationErrorTimerThread != null)
            {
                // Each thread gets up to 2000 ms before Abort, and any exception from the abort
                // call is swallowed.
                bool communicationErrorThreadJoined = communicationErrorTimerThread.Join(2000);
                if (!communicationErrorThreadJoined)
                {
                    try
                    {
                        communicationErrorTimerThread.Abort();
                    }
                    catch { /*Empty to prevent Abort Threads From Killing the Whole App*/ }
                    Logger.LogMessage(LoggingLevel.Error, "Serial Comm Error Thread Aborted");
                }
                communicationErrorTimerThread = null;
            }

            if (serialPortThread != null)
            {
                bool serialPortThreadJoined = serialPortThread.Join(2000);
                if (!serialPortThreadJoined)
                {
                    try
                    {
                        // An abort here lands in the reading thread's ThreadAbortException
                        // handler, which raises Disconnected.
                        serialPortThread.Abort();
                    }
                    catch { /*Empty to prevent Abort Threads From Killing the Whole App*/ }
                    Logger.LogMessage(LoggingLevel.Error, "Serial Thread Aborted");
                }
                serialPortThread = null;
            }

            if (informUpperLayerThread != null)
            {
                bool informThreadJoined = informUpperLayerThread.Join(2000);
                if (!informThreadJoined)
                {
                    try
                    {
                        informUpperLayerThread.Abort();
                    }
                    catch { /*Empty to prevent Abort Threads From Killing the Whole App*/}
                    Logger.LogMessage(LoggingLevel.Error, "Serial Inform Thread Aborted");
                }
                informUpperLayerThread = null;
            }

            // Closing the handle under the object lock waits out any send still writing on it.
            lock (this)
            {
                if ((int)serialPort != -1)
                {
                    // Close port
                    if (NativeMethods.CloseHandle(serialPort) == 0)
                    {
                        Logger.LogMessage(LoggingLevel.Error, "Failed on CloseHandle in SerialConnection.Disconnect");
                    }
                    serialPort = new IntPtr(-1);
                }
            }
            return true;
        }

        #region IDisposable members

        /// <summary>
        /// disposing is not used: explicit Dispose and the finalizer take the same path, and
        /// base.Dispose always receives true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    // disconnect runs first so no thread is still waiting on the events when they
                    // are closed.
                    disconnect();
                    dataReceived.Close();
                    dataReceived = null;
                    writeComplete.Close();
                    writeComplete = null;
                    base.Dispose(true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LoggingLevel.Warning, ex.ToString());
            }
            finally
            {
                // Set even when cleanup throws, so the cleanup never runs twice.
                disposed = true;
            }
        }

        #endregion
    }
}
