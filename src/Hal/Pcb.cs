using System;
using System.Threading;
using System.Runtime.CompilerServices;

using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Configuration;
using Solrovia.Peripheral.Common.Status;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// PCB Hardware Abstraction Layer component
    /// </summary>
    public static class Pcb
    {
        /// <summary>
        /// These are the battery bits of the status. The scan debounces them by elapsed time,
        /// separately from the AC bits.
        /// </summary>
        private const PowerSupplyStatus batteryStatusMask = PowerSupplyStatus.BatteryLowVoltage | PowerSupplyStatus.BatteryDetected;
        /// <summary>
        /// These are the AC bits. The scan debounces them by a count of consecutive samples.
        /// ChargerFail is in neither mask and has its own counter.
        /// </summary>
        private const PowerSupplyStatus acStatusMask = PowerSupplyStatus.Invalid | PowerSupplyStatus.NoPower | PowerSupplyStatus.StrobeFault;

        /// <summary>
        /// This is the number of consecutive differing samples needed before a tamper, AC or
        /// charger change is accepted. For example, with 3 the third differing sample in a row is
        /// reported. It stays 0 until configuration is loaded, and then a single differing sample
        /// is enough.
        /// </summary>
        private static int hitCount = 0;

        #region Events
        /// <summary>
        /// This event is fired when the "Restart Button" on the board is pressed.
        /// </summary>
        public static event EventHandler ResetButtonPressed;

        /// <summary>
        /// This event is fired when the "One-Touch Fault Find Button" on the board is pressed.
        /// </summary>
        public static event EventHandler OneTouchButtonPressed;
        #endregion

        #region Tamper Alarm Variables
        /// <summary>
        /// 0xFF is neither Open nor Closed. Tamper reads false and the scan keeps counting until a
        /// real state is reported.
        /// </summary>
        private static TamperStatus currentTamperStatus = (TamperStatus)0xFF;

        // Variable to keep track of how many consecutive hits on the hardware there has been
        // since the status of the tamper switch last changed. Also need to keep track of how 
        // many hits the tamper switch does not have the status where we don't know what status 
        // it is currently in in case any glitches occur that may cause this while in the current 
        // unknown state
        private static int tamperHitCount = 0;

        // Thread for processing button events
        private static Thread buttonEventThread;
        #endregion		

        #region Power State Variables
        // Variable to specify the type of power supply scan should be performed
        private static PowerSupplyType powerSupplyType = PowerSupplyType.None;

        // Variable to hold the local power status
        private static PowerSupplyStatus powerSupplyStatus = unchecked((PowerSupplyStatus)(-1));

        // Variable to keep track of how many ADC sample hits have detected the 
        // new power supply status in the AC voltage range since the AC status 
        // last changed
        private static int acStatusHitCount = 0;

        // Variable to keep track of how many ADC sample hits have detected the 
        // new power supply status in the charger fail voltage range since the 
        // charger failed status last changed
        private static int chargerFailHitCount = 0;

        // Variables to keep track of how many ADC sample hits have detected that the 
        // new power supply status in the battery voltage has been present since the 
        // battery status last changed
        private static bool batteryStatusPending = false;
        /// <summary>
        /// This measures how long the battery bits have differed. It is compared against the
        /// thresholds 120, 1000 and 120000.
        /// </summary>
        private static TimeLimit pendingSince = new TimeLimit();

        // Variables used to hold the TimeLimit value for the steady state ADC readings while in Vin power source.
        private static TimeLimit powerChangeDelay = new TimeLimit();
        /// <summary>
        /// False means no change is being timed. The next differing Vin sample only starts the
        /// timer.
        /// </summary>
        private static bool powerChangeDelayValid = false;

        //Variable to hold the reported local power supply status while in Vin.
        private static PowerSupplyStatus reportedLocalPowerSupplyStatus;
        #endregion
        /// <summary>
        /// Static constructor - Configures the GPIO Pins and initializes ADC service monitor
        /// </summary>
        static Pcb()
        {
            // The scan reads this pin as the tamper switch.
            Gpio.ConfigurePin(GpioPort.LocalIo, 30, false, false, false);

            // ALWAYS initialize the tamper switch status to 0xFF, to state that the 
            // status is currently unknown, this will help the polling method to 
            // ensure that we raise an alarm to state WHAT the tamper switch status
            // actually is, even if it is in the closed state.
            currentTamperStatus = (TamperStatus)0xFF;

            // DipSwitch1Pin1 reads this pin as bit 0x100 of the Output port.
            Gpio.ConfigurePin(GpioPort.Output, 8, false, false, true);
            // DipSwitch1Pin2 reads this pin as bit 0x80000000 of the LocalIo port.
            Gpio.ConfigurePin(GpioPort.LocalIo, 31, false, false, true);
            // powerSupplyType is still None here, so this starts at Reset. The backing field is
            // set directly, so StatusManager is not notified.
            powerSupplyStatus = readInstantaneousPowerSupplyStatus();
        }

        /// <summary>
        /// This methid will allow the HAL to subscribe to any configuration changed events.
        /// </summary>
        public static void SubscribeToConfigurationChanged()
        {
            // Subscribe before the initial load so that a change made in between is not lost.
            ConfigurationManager.Instance.ConfigurationChanged += configurationManager_ConfigurationChanged;
            // This loads the current values now instead of waiting for the first change. The
            // handler ignores sender and args.
            configurationManager_ConfigurationChanged(null, null);
        }

        /// <summary>
        /// This methid will be called when the configuration changes.
        /// </summary>
        private static void configurationManager_ConfigurationChanged(object sender, EventArgs e)
        {
            hitCount = ConfigurationManager.Instance.TamperHitCount;
            powerSupplyType = ConfigurationManager.Instance.PowerSupplyType;
        }
        /// <summary>
        /// Starts the thread that monitors the push buttons on the PCB
        /// </summary>
        public static void StartPushButtonScan()
        {
            // Repeated calls are a no-op, so only one button thread ever runs.
            if (buttonEventThread != null)
                return;
            
            buttonEventThread = new Thread(buttonEventThreadMethod);
            buttonEventThread.Name = "Push Button Thread";
            // As a background thread it does not keep the process alive.
            buttonEventThread.IsBackground = true;

            buttonEventThread.Priority = ThreadPriority.Normal;
            buttonEventThread.Start();
        }

        private static PowerSupplyStatus readInstantaneousPowerSupplyStatus()
        {
            // PowerSupplyType.None and any unlisted type return Reset.
            PowerSupplyStatus powerSupplyStatus = PowerSupplyStatus.Reset;

            int adcVoltage = Adc.PerformAdcRead(AdcDevice.ControllerSecondary, 1);

            if (powerSupplyType == PowerSupplyType.Battery)
            {
                // Values are raw ADC counts and each upper bound is inclusive. For example, 606
                // gives Invalid|BatteryLowVoltage and 607 gives BatteryLowVoltage alone.
                if (adcVoltage <= 120)
                {
                    powerSupplyStatus = PowerSupplyStatus.Reset;
                }
                else if (adcVoltage <= 606)
                {
                    powerSupplyStatus = PowerSupplyStatus.Invalid | PowerSupplyStatus.BatteryLowVoltage;
                }
                else if (adcVoltage <= 718)
                {
                    powerSupplyStatus = PowerSupplyStatus.BatteryLowVoltage;
                }
                else
                {
                    powerSupplyStatus = PowerSupplyStatus.Invalid; // Battery High Voltage Check
                }
            }
            else if (powerSupplyType == PowerSupplyType.Mains)
            {
                // Channel 0 sets Invalid below 350. Channel 1 then adds BatteryDetected up to 375,
                // BatteryLowVoltage from 376 to 795, and no battery bit above 795.
                int batteryAdcVoltage = Adc.PerformAdcRead(AdcDevice.ControllerSecondary, 0);

                if (batteryAdcVoltage < 350)
                {
                    powerSupplyStatus = PowerSupplyStatus.Invalid;
                }
                else
                {
                    powerSupplyStatus = PowerSupplyStatus.Reset;
                }

                if (adcVoltage <= 375)
                {
                    powerSupplyStatus |= PowerSupplyStatus.BatteryDetected;
                }
                else if (adcVoltage <= 795)
                {
                    powerSupplyStatus |= PowerSupplyStatus.BatteryLowVoltage;
                }
            }
            else if (powerSupplyType == PowerSupplyType.BatteryMains)
            {
                // A single channel-1 reading covers both battery and mains bands here, and only
                // one band can match.
                if (adcVoltage <= 311)
                {
                    powerSupplyStatus = PowerSupplyStatus.Reset;
                }
                else if (adcVoltage <= 606)
                {
                    powerSupplyStatus = PowerSupplyStatus.Invalid | PowerSupplyStatus.BatteryLowVoltage;
                }
                else if (adcVoltage <= 718)
                {
                    powerSupplyStatus = PowerSupplyStatus.BatteryLowVoltage;
                }
                else if (adcVoltage <= 800)
                {
                    powerSupplyStatus = PowerSupplyStatus.Invalid;              // Battery High Voltage Check
                }
                else if (adcVoltage <= 877)
                {
                    powerSupplyStatus = PowerSupplyStatus.NoPower;              // Mains Low Voltage Check
                }
                else if (adcVoltage <= 927)
                {
                    powerSupplyStatus = PowerSupplyStatus.ChargerFail;
                }
                else if (adcVoltage <= 982)
                {
                    powerSupplyStatus = PowerSupplyStatus.Reset;
                }
                else
                {
                    powerSupplyStatus = PowerSupplyStatus.Invalid;              // Mains High Voltage Check
                }

                // Check the RTC for the external power supply
                if ((powerSupplyStatus & acStatusMask) == 0)
                {
                    // The Vin check runs only when no AC bit is set. It ORs in the latched Vin
                    // result, which can lag the measurement by the change delay.
                    updateVinPowerSupplyStatus();
                    powerSupplyStatus |= reportedLocalPowerSupplyStatus;
                }
            }

            return powerSupplyStatus;
        }

        /// <summary>
        /// Updates the external power supply status. Utilizes hysterisis 
        /// and adds delay in changes of power supply status.
        /// </summary>
        private static void updateVinPowerSupplyStatus()
        {
            // This takes a fresh channel-0 sample, separate from any earlier read in the same
            // scan.
            int steadyStateAdc = controllerVinAdc();
            int minimumOperationalLimit, maximumOperationalLimit;

            // Check to see if the VIN is greater than or equal to 10V (504/1023x3.3/0.294), this represents a ADC to RTC power of 10V.
            if (steadyStateAdc < 504)
            {
                // Hysteresis limits when VIN is below 10V.
                minimumOperationalLimit = 285; // 0.8(A) * 3.3(V) / 0.294(V/Div)
                maximumOperationalLimit = 440;  // 1.25(A) * 3.3(V) / 0.294(V/Div)
            }
            else
            {
                // Hysteresis limits when VIN is within voltage range.
                minimumOperationalLimit = 569; // 1.6(A) * 3.3(V) / 0.294(V/Div)
                maximumOperationalLimit = 880;  // 2.5(A) * 3.3(V) / 0.294(V/Div)
            }

            PowerSupplyStatus measuredPowerSupplyStatus;

            // For example, 600 is at least 504, so the limits are 569–880 and the result is Reset.
            // 450 is below 504, so the limits are 285–440 and the result is StrobeFault.
            if (steadyStateAdc < minimumOperationalLimit)
            {
                // Set to open circuit. ADC value is lower than minimum operational limit. (i.e. Input Voltage is lower than the required range.)
                measuredPowerSupplyStatus = PowerSupplyStatus.NoPower;
            }
            else if (steadyStateAdc > maximumOperationalLimit)
            {
                // Set to short circuit. ADC value is greater than maximum operational limit.  (i.e. Power consumption for the strobe is higher than the required range.)
                measuredPowerSupplyStatus = PowerSupplyStatus.StrobeFault;
            }
            else
            {
                // Set to steady state operational. ADC value are within the operational limits.
                measuredPowerSupplyStatus = PowerSupplyStatus.Reset;
            }

            // Check for any changes in ADC reading
            if (measuredPowerSupplyStatus != reportedLocalPowerSupplyStatus)
            {
                // The Internal logic locks the calculated values..
                // it waits for at least X seconds before the absolute value is updated..
                // While that delay takes place any new events that come are treated as noise or disturbance
                // and only updates the local variable.
                if (!powerChangeDelayValid)
                {
                    // The first differing sample only starts timing. The reported status is
                    // unchanged.
                    powerChangeDelay.Reset();
                    powerChangeDelayValid = true;
                }
                else
                {
                    int delayValue;
                    // A loss of power must persist 8000 before it is reported, while any other
                    // change needs 1000.
                    if (measuredPowerSupplyStatus == PowerSupplyStatus.NoPower)
                        delayValue = 8000;
                    else
                        delayValue = 1000;

                    // Timing runs from the first differing sample, even if the measured value
                    // changes to another differing value meanwhile.
                    if (powerChangeDelay.ElapsedTime >= delayValue)
                    {
                        reportedLocalPowerSupplyStatus = measuredPowerSupplyStatus;
                        return;
                    }
                }

            }
            else
            {
                // A matching sample cancels any pending change, and the next difference starts
                // timing from zero.
                powerChangeDelayValid = false;
            }
        }

        private static int controllerVinAdc()
        {
            return Adc.PerformAdcRead(AdcDevice.ControllerSecondary, 0);
        }

        #region Public Properties
        /// <summary>
        /// Gets the version of the PCB
        /// </summary>
        public static int Version
        {
            get
            {
                IOExpanderPin ioPins;
                IOExpander.GetPinStatus(IOExpanderDevice.Solrovia8454, out ioPins);
                // Bits 4–6 give the version, offset by one, so the range is 1–8. For example, pins
                // 0x30 give 3 + 1 = 4.
                return (((byte)ioPins & 0x70) >> 4) + 1;
            }
        }

        /// <summary>
        /// Gets the PCB type
        /// </summary>
        public static PcbType PcbType
        {
            get
            {
                IOExpanderPin ioPins;
                IOExpander.GetPinStatus(IOExpanderDevice.Solrovia8454, out ioPins);
                
                // Bit 7 set selects RS485; clear selects RS232.
                return (((byte)ioPins & 0x80)!=0)?PcbType.RS485:PcbType.RS232;
            }
        }

        /// <summary>
        /// Updates the Power supply status, sends the new status to the status manager.
        /// </summary>
        public static PowerSupplyStatus PowerSupplyStatus
        {
            get { return powerSupplyStatus; }
            private set
            {
                // StatusManager is notified only when the value actually changes.
                if (powerSupplyStatus != value)
                {
                    powerSupplyStatus = value;
                    StatusManager.Instance.Device.PowerSupplyStatus = powerSupplyStatus;
                }
            }
        }

        /// <summary>
        /// Polls the tamper switch to see if it has been tampered with
        /// </summary>
        public static bool Tamper
        {
            // This is false for both Open and the unknown 0xFF state.
            get { return currentTamperStatus == TamperStatus.Closed; }
        }

        /// <summary>
        /// Determines if any jumper on the board is present
        /// </summary>
        public static bool FctInput
        {
            get
            {
                bool fctInputLow;
                try
                {
                    Gpio.GetInput(GpioPort.Output, 1, out fctInputLow);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("{0}Unable to determine startup mode. {1}", LoggerClassPrefixes.Hal, ex.ToString()));
                    // A failed read is treated as a low input, so the property reports false.
                    fctInputLow = true;
                }

                // This is true only when the pin reads high.
                return !fctInputLow;
            }
        }
        /// <summary>
        /// Pin 1 of DIp Switch 1
        /// </summary>
        public static bool DipSwitch1Pin1
        {
            get
            {
                GpioPin gpioPins;
                Gpio.GetPortInputs(GpioPort.Output, out gpioPins);
                bool dipSwitch1Pin1 = false;
                // The switch is active low: on when bit 8 is clear.
                if (((int)gpioPins & 0x100) == 0)
                {
                    dipSwitch1Pin1 = true;
                }
                return dipSwitch1Pin1;
            }
        }

        /// <summary>
        /// Pin 2 of DIp Switch 1
        /// </summary>
        public static bool DipSwitch1Pin2
        {
            get
            {
                GpioPin gpioPins;
                Gpio.GetPortInputs(GpioPort.LocalIo, out gpioPins);
                bool dipSwitch1Pin2 = false;
                // unchecked is needed because 0x80000000 does not fit in an int. The switch is on
                // when bit 31 is clear.
                if (((int)gpioPins & unchecked((int)0x80000000)) == 0)
                {
                    dipSwitch1Pin2 = true;
                }
                return dipSwitch1Pin2;
            }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Scans for the tamper switch to see if TAMPER if active
        /// </summary>
        public static void ScanForTamperAndPowerAlarms()
        {
            bool tamperPinValue;
            Gpio.GetInput(GpioPort.LocalIo, 30, out tamperPinValue);
            
            // Counting continues while the reading disagrees with the reported state, or while no
            // state has been reported yet. This guarantees an initial report even when the switch
            // is closed.
            if ((tamperPinValue != Tamper) || (currentTamperStatus == (TamperStatus)0xFF))
            {
                tamperHitCount++;
                if (tamperHitCount >= hitCount)
                {
                    // True from the pin is taken as Closed.
                    currentTamperStatus = tamperPinValue ? TamperStatus.Closed : TamperStatus.Open;
                    StatusManager.Instance.Device.LocalTamperActive = currentTamperStatus == TamperStatus.Closed;
                    Logger.LogDebugMessage(LoggerClassPrefixes.Hal, () => "Tamper switch " + currentTamperStatus + ".");
                }
            }
            else
            {
                // Any agreeing sample restarts the consecutive count.
                tamperHitCount = 0;
            }

            PowerSupplyStatus localPowerSupplyStatus = PowerSupplyStatus.Reset;

            // With no supply type, Reset is reported and no ADC is read. Tamper scanning above
            // still runs.
            if (powerSupplyType == PowerSupplyType.None)
            {
                PowerSupplyStatus = PowerSupplyStatus.Reset;
                return;
            }

            localPowerSupplyStatus = readInstantaneousPowerSupplyStatus();

            // An exact match clears the AC count and the battery timer. chargerFailHitCount is
            // left as is.
            if (localPowerSupplyStatus == PowerSupplyStatus)
            {
                acStatusHitCount = 0;
                batteryStatusPending = false;
                return;
            }

            // Only the AC bits are replaced once the count is reached. Battery and charger bits
            // are kept.
            if ((localPowerSupplyStatus & acStatusMask) != (PowerSupplyStatus & acStatusMask))
            {
                acStatusHitCount++;
                if (acStatusHitCount >= hitCount)
                {
                    // Update the AC status, but keep the battery status the same
                    PowerSupplyStatus = (PowerSupplyStatus & (~acStatusMask)) | (localPowerSupplyStatus & acStatusMask);
                    acStatusHitCount = 0;
                }
            }
            else
            {
                acStatusHitCount = 0;
            }

            // ChargerFail is debounced in both directions using one shared counter. A sample that
            // agrees resets it.
            if (((localPowerSupplyStatus & PowerSupplyStatus.ChargerFail) == PowerSupplyStatus.ChargerFail) &&
                ((PowerSupplyStatus & PowerSupplyStatus.ChargerFail) != PowerSupplyStatus.ChargerFail))
            {
                chargerFailHitCount++;
                if (chargerFailHitCount >= hitCount)
                {
                    PowerSupplyStatus |= PowerSupplyStatus.ChargerFail;
                    chargerFailHitCount = 0;
                }
            }
            else if (((PowerSupplyStatus & PowerSupplyStatus.ChargerFail) == PowerSupplyStatus.ChargerFail) &&
                ((localPowerSupplyStatus & PowerSupplyStatus.ChargerFail) != PowerSupplyStatus.ChargerFail))
            {
                chargerFailHitCount++;
                if (chargerFailHitCount >= hitCount)
                {
                    PowerSupplyStatus &= ~PowerSupplyStatus.ChargerFail;
                    chargerFailHitCount = 0;
                }
            }
            else
            {
                chargerFailHitCount = 0;
            }

            // Battery changes are debounced by time, not by count. They go to low voltage after
            // 120 from Detected or 1000 otherwise, to Detected after 1000, and to neither after
            // 120000. Only the battery bits change; the AC and charger bits are kept.
            if ((localPowerSupplyStatus & batteryStatusMask) != (PowerSupplyStatus & batteryStatusMask))
            {
                if (batteryStatusPending)
                {
                    if ((localPowerSupplyStatus & PowerSupplyStatus.BatteryLowVoltage) == PowerSupplyStatus.BatteryLowVoltage)
                    {
                        if ((PowerSupplyStatus & PowerSupplyStatus.BatteryDetected) == PowerSupplyStatus.BatteryDetected)
                        {
                            if (pendingSince.ElapsedTime >= 120)
                            {
                                PowerSupplyStatus = (PowerSupplyStatus & ~batteryStatusMask) | PowerSupplyStatus.BatteryLowVoltage;
                            }
                        }
                        else
                        {
                            if (pendingSince.ElapsedTime >= 1000)
                            {
                                PowerSupplyStatus = (PowerSupplyStatus & ~batteryStatusMask) | PowerSupplyStatus.BatteryLowVoltage;
                            }
                        }
                    }
                    else
                    {
                        if ((localPowerSupplyStatus & PowerSupplyStatus.BatteryDetected) == PowerSupplyStatus.BatteryDetected)
                        {
                            if (pendingSince.ElapsedTime >= 1000)
                            {
                                PowerSupplyStatus = (PowerSupplyStatus & ~batteryStatusMask) | (localPowerSupplyStatus & batteryStatusMask);
                            }
                        }
                        else
                        {
                            if (pendingSince.ElapsedTime >= 120000)
                            {
                                PowerSupplyStatus = PowerSupplyStatus & ~batteryStatusMask;
                            }
                        }
                    }
                }
                else
                {
                    // The first differing sample only starts the timer. Nothing is committed yet.
                    batteryStatusPending = true;
                    pendingSince.Reset();
                }
            }
            else
            {
                batteryStatusPending = false;
            }
        }

        /// <summary>
        /// Causes the PCB to turn off the On-Board RS485 Transceiver
        /// </summary>
        public static void DeactivateOnboardRs485Driver()
        {
            Gpio.ClearOutput(GpioPort.LocalIo, 28);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Simulates the "Restart" Button Press
        /// </summary>
        public static void RestartController()
        {
            // Fire the ResetButtonPressed Event
            if (ResetButtonPressed != null)
                ResetButtonPressed(null, new EventArgs());
        }

        /// <summary>
        /// Method to monitor the "Push Buttons" on the PCB Board
        /// </summary>
        private static void buttonEventThreadMethod()
        {
            IntPtr resetButtonEvent = IntPtr.Zero;
            IntPtr oneTouchButtonEvent = IntPtr.Zero;
            try
            {
                resetButtonEvent = NativeMethods.OpenEvent(0x1F0003, false, "IO8603_RESET_BUTTON");
                oneTouchButtonEvent = NativeMethods.OpenEvent(0x1F0003, false, "IO8603_ONE_TOUCH_BUTTON");

                // The array order defines the wait result: 0 is reset, 1 is one-touch, and 2 is
                // application closing.
                IntPtr[] handles = new IntPtr[] { resetButtonEvent, oneTouchButtonEvent, Application.ClosingEvent };
                int waitResult;
                while (true)
                {
                    waitResult = NativeMethods.WaitForMultipleObjects(3, handles, 0, NativeMethods.INFINITE);
                    if (waitResult == 0)
                    {
                        Logger.LogDebugMessage(LoggerClassPrefixes.Hal, delegate() { return string.Format("Reset button pressed"); });

                        if (ResetButtonPressed != null)
                            ResetButtonPressed(null, new EventArgs());

                    }
                    else if (waitResult == 1)
                    {
                        Logger.LogDebugMessage(LoggerClassPrefixes.UserInterface, delegate() { return string.Format("One-touch button pressed"); });

                        // Handler exceptions are caught here so the loop keeps running. An
                        // exception from a reset handler reaches the outer catch instead and ends
                        // the thread.
                        try
                        {
                            if (OneTouchButtonPressed != null)
                                OneTouchButtonPressed(null, new EventArgs());
                        }
                        catch (Exception ex)
                        {
                            Logger.LogErrorMessage(LoggerClassPrefixes.Hal, delegate() { return string.Format("Error while processing One Touch Button Method. {0}", ex.Message); });
                        }
                    }
                    else
                    {
                        // Closing, or any other wait result, ends the thread.
                        break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.Hal, delegate() { return string.Format("Button Scan Thread is aborted."); });
            }
            catch (Exception ex)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.Hal, delegate() { return string.Format("Button Scan Thread Method Error. {0}", ex.Message); });
            }
            finally
            {
                // The two button events are released on every exit path.
                if (resetButtonEvent != IntPtr.Zero)
                    NativeMethods.CloseHandle(resetButtonEvent);
                if (oneTouchButtonEvent != IntPtr.Zero)
                    NativeMethods.CloseHandle(oneTouchButtonEvent);
            }

            // This is logged on every exit path, including a normal close.
            Logger.LogErrorMessage(LoggerClassPrefixes.Hal, delegate() { return "Button Scan Thread Method - Exit"; });

        }
        #endregion
    }
}
