/*
 * Reads card data from a card-reader driver and republishes it through the static CardRead event.
 * The first use of the class runs initialize() to fill driverHandle, which opens the driver and
 * starts a background thread. That thread waits on two named door events and the application
 * closing event. When a door event fires, it fetches that door's record with DeviceIoControl and
 * raises CardRead with a reader number chosen from the door and the record.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    public static class Cri
    {
        /// <summary>
        /// Passed to DeviceIoControl: the door-1 code is used only on wait index 0, and the door-2
        /// code only on index 1.
        /// </summary>
        const int IOCTL_CRI_GET_CRI_DATA_DOOR_1_CMD = 0x00221FC0;
        const int IOCTL_CRI_GET_CRI_DATA_DOOR_2_CMD = 0x00221FC4;

        #region Fields

        /// <summary>
        /// The thread reads this field only after one of its waits returns.
        /// </summary>
        private static IntPtr driverHandle = initialize();

        private static Thread criThread;

        #endregion 

        #region Events

        /// <summary>
        /// This event is raised when a Card Reader Interface card read event occurs
        /// </summary>
        public static event EventHandler<CardReadEventArgs> CardRead;

        #endregion 

        #region Methods

        #region Private Methods

        private static IntPtr initialize()
        {
            // open a handle to the Cri driver
            IntPtr deviceHandle = NativeMethods.CreateFile("CRI1:", 
                                                                    FileAccess.GenericRead | FileAccess.GenericWrite, 
                                                                    FileShare.Read | FileShare.Write,
                                                                    IntPtr.Zero,
                                                                    CreationDisposition.OpenExisting,
                                                                    FileAttribute.Normal,
                                                                    IntPtr.Zero);
            // A failed CreateFile returns -1 (INVALID_HANDLE_VALUE). The failure is flagged and
            // logged, but the handle is still stored and the thread still starts, so later reads
            // fail and raise no CardRead.
            if ((int) deviceHandle == -1)
            {
                // AddStatus ORs Lockdown into the LED flags and wakes the LED thread.
                StatusLed.AddStatus(SystemStatus.Lockdown); // if we cant open the driver, go into lockdown
                Logger.LogCriticalMessage(LoggerClassPrefixes.Cri, () => { return "Driver (CRI1:) failed to open!"; } );
            }

            // start the Cri thread
            criThread = new Thread(criThreadMethod);
            criThread.Name = "Cri Thread";
            criThread.IsBackground = true;   // a background thread is automatically aborted when program exits
            criThread.Priority = ThreadPriority.Normal;
            criThread.Start();
            return deviceHandle;
        }

        private static void criThreadMethod()
        {
            try
            {
                IntPtr criDataDoor1 = NativeMethods.OpenEvent(0x001F0003, false, "IO8603_CRI_DATA_DOOR_1"); // EVENT_ALL_ACCESS
                IntPtr criDataDoor2 = NativeMethods.OpenEvent(0x001F0003, false, "IO8603_CRI_DATA_DOOR_2"); // EVENT_ALL_ACCESS

                // Array order fixes the wait result: 0 is door 1, 1 is door 2 and 2 is the closing
                // event, which falls to the default case.
                IntPtr[] events = new IntPtr[] { 
                                                criDataDoor1,
                                                criDataDoor2,
                                                Application.ClosingEvent };

                bool running = true;
                while (running)
                {
                    // A timeout of uint.MaxValue means INFINITE, so the call returns only on a
                    // signal or a failure. If several events are signalled together, the lowest
                    // index wins, so door 1 is served before door 2.
                    switch (NativeMethods.WaitForMultipleObjects((uint) events.Length, events, 0, uint.MaxValue))
                    {
                        case 0:
                            CriStructure cri1 = new CriStructure();
                            // A fresh zeroed record is used for each read. A nonzero return means
                            // success, and only then are cri1's fields used.
                            int retVal1 = NativeMethods.DeviceIoControl(driverHandle,
                                                        IOCTL_CRI_GET_CRI_DATA_DOOR_1_CMD,
                                                        ref cri1,
                                                        Marshal.SizeOf(typeof(CriStructure)),
                                                        IntPtr.Zero,
                                                        0,
                                                        IntPtr.Zero,
                                                        IntPtr.Zero);

                            // Handlers run synchronously on this thread with a null sender. The
                            // record is fetched even when nobody is subscribed.
                            if (retVal1 != 0 && CardRead != null)
                            {
                                // For door 1, reader field 0 maps to Reader01 and any other value
                                // maps to Reader03. For example, a door-1 record with readerNumber
                                // 2 and collisionOccurred 5 raises Reader03 with collision true.
                                if (cri1.readerNumber == 0)
                                {
                                    CardRead(null, new CardReadEventArgs(cri1.criBuffer, 
                                                                (int)cri1.criBufferLength, 
                                                                (int)CardReadEventArgs.ReaderNumbers.Reader01,
                                                                (cri1.collisionOccurred == 0) ? false : true));
                                }
                                else // reader number = 1
                                {
                                    CardRead(null, new CardReadEventArgs(cri1.criBuffer, 
                                                                (int)cri1.criBufferLength, 
                                                                (int)CardReadEventArgs.ReaderNumbers.Reader03,
                                                                (cri1.collisionOccurred == 0) ? false : true));
                                }
                            }
                            break;
                        case 1:
                            CriStructure cri2 = new CriStructure();
                            int retVal2 = NativeMethods.DeviceIoControl(driverHandle,
                                                        IOCTL_CRI_GET_CRI_DATA_DOOR_2_CMD,
                                                        ref cri2,
                                                        Marshal.SizeOf(typeof(CriStructure)),
                                                        IntPtr.Zero,
                                                        0,
                                                        IntPtr.Zero,
                                                        IntPtr.Zero);

                            if (retVal2 != 0 && CardRead != null)
                            {
                                // For door 2, reader field 0 maps to Reader02 and any other value
                                // maps to Reader04.
                                if (cri2.readerNumber == 0)
                                {
                                    CardRead(null, new CardReadEventArgs(cri2.criBuffer,
                                                                (int)cri2.criBufferLength,
                                                                (int)CardReadEventArgs.ReaderNumbers.Reader02,
                                                                (cri2.collisionOccurred == 0) ? false : true));
                                }
                                else // reader number = 1
                                {
                                    CardRead(null, new CardReadEventArgs(cri2.criBuffer, 
                                                                (int)cri2.criBufferLength, 
                                                                (int)CardReadEventArgs.ReaderNumbers.Reader04,
                                                                (cri2.collisionOccurred == 0) ? false : true));
                                }
                            }
                            break;
                        default:
                            // Index 2 and any failure result land here and end the loop. After
                            // that, no further card reads are raised.
                            running = false;
                            break;
                    } // end switch
                } // end while
            } // end try
            catch (Exception ex)
            {
                // An exception from a handler or a native call also ends the thread, and only its
                // message is logged.
                Logger.LogErrorMessage(LoggerClassPrefixes.Cri, () => { return string.Format("Toggle Thread Method Error. {0}", ex.Message); });
            }
            // Reached on both the normal exit and the exception path, so every thread exit is
            // logged.
            Logger.LogErrorMessage(LoggerClassPrefixes.Cri, () => { return string.Format("Toggle Thread Method - Exit"); });
        } // end criThreadMethod()

        #endregion 

        #endregion 
    } // end class Cri
} // end namespace Solrovia.Peripheral.Hal
