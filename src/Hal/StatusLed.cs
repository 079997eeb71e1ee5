using System.Threading;

using Solrovia.Peripheral.Common;


namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    ///  static class to drive the status LED
    /// </summary>
    public static class StatusLed
    {
        /// <summary>
        /// Both LEDs are on the same port. The whole-port mask calls below pass only LedGreenPort,
        /// so they rely on the two ports staying equal.
        /// </summary>
        const GpioPort LedGreenPort = GpioPort.PortC;
        const GpioPort LedRedPort = GpioPort.PortC;
        const int LedGreenPin = 6;
        const int LedRedPin = 7;
        /// <summary>
        /// The mask covers pins 6 and 7: 0x40 | 0x80 = 0xC0. It must change if either pin number
        /// changes.
        /// </summary>
        const int LedPinsMask = 0xC0;

        static SystemStatus currentStatus;
        static SystemStatus currentDisplayedStatus;
        static LedColor ledColor;
        static bool blinking;
        static bool ledLit;
        static Thread processThread;
        static ManualResetEvent statusChangeEvent;
        static object sync;

        /// <summary>
        /// class constructor
        /// </summary>
        static StatusLed()
        {
            currentStatus = SystemStatus.Incomplete;
            // The displayed status starts at a value different from currentStatus, so the first
            // pass in process() treats the status as changed and applies the Incomplete pattern.
            currentDisplayedStatus = SystemStatus.LoaderOpMode;
            ledColor = LedColor.Red;
            blinking = false;
            ledLit = true;
            statusChangeEvent = new ManualResetEvent(false);
            sync = new object();

            // start the process thread
            processThread = new Thread(new ThreadStart(processThreadMethod));
            // The type initializer starts this thread, so the first use of StatusLed from anywhere
            // starts driving the light.
            processThread.Name = "LED Status Update Thread";
            processThread.IsBackground = true;   // a background thread is automatically aborted when program exits
            processThread.Priority = ThreadPriority.Lowest;  // the status leds are not very important, so let it run at the lowest priority
            processThread.Start();
        }

        /// <summary>
        /// add a status to the LED display
        /// </summary>
        /// <param name="status">flag specifying status</param>
        public static void AddStatus(SystemStatus status)
        {
            // The status update and Set happen under the same lock the worker holds across
            // process() and Reset(). A change can therefore never be set and then reset before it
            // is displayed.
            lock (sync)
            {
                currentStatus |= status;
                statusChangeEvent.Set();
            }
        }

        /// <summary>
        /// remove a status from the LED display
        /// </summary>
        /// <param name="status">flag specifying status</param>
        public static void ClearStatus(SystemStatus status)
        {
            lock (sync)
            {
                currentStatus &= ~status;
                statusChangeEvent.Set();
            }
        }

        /// <summary>
        /// Set status as specifed
        /// </summary>
        /// <param name="status">flag specifying status</param>
        public static void SetStatus(SystemStatus status)
        {
            lock (sync)
            {
                currentStatus = status;
                statusChangeEvent.Set();
            }
        }

        private static void processThreadMethod()
        {
            while (true) // application never exits (unless there is a crash)
            {
                lock (sync)
                {
                    process();
                    // Reset stays inside the lock for the reason given in AddStatus. Outside it, a
                    // Set arriving between process() and Reset() would be lost until the next
                    // change.
                    statusChangeEvent.Reset();
                }

                if (blinking == false)
                {
                    // if we are not blinking the LEDs, wait for the next status change event
                    statusChangeEvent.WaitOne();
                }
                else
                {  // if we are blinking the LEDs, wait for the next change event or until the blink interval occurs
					// With a 500 ms timeout each pass toggles the light, so a blink is 500 ms on
					// and 500 ms off, a 1 s period. Any status change while blinking also causes
					// an early toggle.
					statusChangeEvent.WaitOne(500, false);
                }

            } // end while (applicaton does not exit)
        } // end ProcessThreadMethod()

        /// <summary>
        /// Called only with sync held. Colour and blinking are decided only when the status
        /// changes. The blink toggle below runs on every pass.
        /// </summary>
        private static void process()
        {
            // if command (current status) has changed since last time we processed a status change
            if (currentDisplayedStatus != currentStatus)
            {
                // if lockdown status
                if (currentStatus == SystemStatus.Lockdown)
                {
                    ledColor = LedColor.Both;  // set LEDs to display red and green simultaneously
                    blinking = false;
                }
                else if ((currentStatus & SystemStatus.DctListInvalid) != 0)
                {
                    ledColor = LedColor.Green;
                    blinking = true;
                }
				else if (currentStatus == SystemStatus.Incomplete)	
				{
					ledColor = LedColor.Red;
					blinking = true;
				}
                else if (currentStatus == SystemStatus.Okay)
                {
                    ledColor = LedColor.Green;
                    blinking = false;
                }
                else if (currentStatus == SystemStatus.LoaderOpMode)
                {
                    ledColor = LedColor.Red;
                    blinking = false;
                }
                else if (currentStatus == SystemStatus.OpFwUpdateMode) 
				{
					ledColor = LedColor.None;
					blinking = false;
				}

                // remember this status change so we don't re-process it after next blink
                currentDisplayedStatus = currentStatus;

                // if not blinking, immediately make sure our green and red LEDs are correctly lit
                if (blinking == false)
                {
                    // Pin patterns are green = pin 6 low and pin 7 high, red = both high, both =
                    // pin 7 low and pin 6 high, none = both low. The blink switch below must use
                    // the same patterns.
                    switch (ledColor)
                    { 
                        case LedColor.Green:
                            Gpio.ClearOutput(LedGreenPort, LedGreenPin);
                            Gpio.SetOutput(LedRedPort, LedRedPin);
                            break;
                        case LedColor.Red:    
                            Gpio.SetPortOutputs(LedGreenPort, LedPinsMask);
                            break;
                        case LedColor.Both:    
                            Gpio.ClearOutput(LedRedPort, LedRedPin);
                            Gpio.SetOutput(LedGreenPort, LedGreenPin);
                            break;
						default:
							Gpio.ClearPortOutputs(LedGreenPort, LedPinsMask);
							break;
                    }
                }  // end if not blinking
            } // end if command changed since last time

            // if we're blinking, either go from on to off or off to on		(on the first pass through process(), this will be the ON)
            if ( blinking == true)
            {
                if ( ledLit ) // if lit, then turn off and return
                {
                    // Off during blinking is both pins low, the same pattern as LedColor.None.
                    Gpio.ClearPortOutputs(LedGreenPort, LedPinsMask);
                    ledLit = false;
                    return;
                }

                // since LED is off when we get here, turn it on for next loop iteration.
                switch (ledColor)
                {
                    case LedColor.Green:
                        Gpio.ClearOutput(LedGreenPort, LedGreenPin);
                        Gpio.SetOutput(LedRedPort, LedRedPin);
                        break;
                    case LedColor.Red:
                        Gpio.SetPortOutputs(LedGreenPort, LedPinsMask);
                        break;
                    case LedColor.Both:
                        Gpio.ClearOutput(LedRedPort, LedRedPin);
                        Gpio.SetOutput(LedGreenPort, LedGreenPin);
                        break;
                }
                ledLit = true;  // remember that our blinking LED is on
            } // end if blinking
        } // end process()
    } // end class StatusLed
} // end namespace Solrovia.Peripheral.Hal
