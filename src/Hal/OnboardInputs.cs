using System;
using System.Threading;

using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Configuration;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The input-point scanner: reads the board's 16 supervised input points on the primary ADC
    /// every 50 ms, turns each reading into a state by its band and raises InputChangedStatus for
    /// each point whose new state has held for the point's hit count. The tamper switch and the
    /// power supply are board inputs too, so each pass also runs the Pcb scan for them.
    /// </summary>
    public class OnboardInputs
    {
        /// <summary>
        /// Number of input points on the board.
        /// </summary>
        public const int OnboardInputsCount = 16;

        /// <summary>
        /// The time between two scans, in milliseconds.
        /// </summary>
        private const int ScanPeriod = 50;

        // Bands of the 10-bit reading of a line with its end-of-line resistors: below the first
        // the line is shorted, then closed (secure), then open (active), then cut.
        private const int ShortCircuitBelow = 100;
        private const int ClosedBelow = 400;
        private const int OpenBelow = 800;

        private static OnboardInputs instance;
        private static readonly object sync = new object();

        private readonly int[] adcReadings = new int[OnboardInputsCount];
        private readonly InputStatus[] statuses = new InputStatus[OnboardInputsCount];
        // Consecutive scans that have read a state other than the reported one.
        private readonly int[] hits = new int[OnboardInputsCount];
        private bool scanned;
        private Thread scanThread;

        /// <summary>
        /// Raised on the scanning thread for each input point whose state has changed.
        /// </summary>
        public static event EventHandler<InputChangedStatusEventArgs> InputChangedStatus;

        /// <summary>
        /// The scanner shared by the program, made on first use.
        /// </summary>
        public static OnboardInputs Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new OnboardInputs();
                    }
                    return instance;
                }
            }
        }

        private OnboardInputs()
        {
        }

        /// <summary>
        /// The raw readings of the last scan, one per input point.
        /// </summary>
        public int[] CurrentAdcReadings
        {
            get
            {
                lock (sync)
                {
                    return (int[])adcReadings.Clone();
                }
            }
        }

        /// <summary>
        /// The state of an input point last reported (at the first scan, the state read).
        /// </summary>
        public InputStatus GetInputPointStatus(int inputNumber)
        {
            lock (sync)
            {
                return statuses[inputNumber];
            }
        }

        /// <summary>
        /// Starts the scanning thread; it ends when the application closes. Repeated calls do
        /// nothing.
        /// </summary>
        public void StartInputScan()
        {
            lock (sync)
            {
                if (scanThread != null)
                {
                    return;
                }
                scanThread = new Thread(scanThreadMethod);
                scanThread.Name = "Input Scan Thread";
                scanThread.IsBackground = true;
                scanThread.Start();
            }
        }

        private void scanThreadMethod()
        {
            try
            {
                // A zero result is the closing event; a timeout is the next scan.
                do
                {
                    Scan();
                }
                while (NativeMethods.WaitForSingleObject(Application.ClosingEvent, ScanPeriod) != 0);
            }
            catch (Exception ex)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.InputPointsManager, () => string.Format("Input Scan Thread Method Error. {0}", ex.Message));
            }
            Logger.LogDebugMessage(LoggerClassPrefixes.InputPointsManager, () => "Input Scan Thread Method - Exit");
        }

        /// <summary>
        /// One scan: reads every input point and reports each change that has held for the
        /// point's configured HitCount scans, at once for a point with no configuration (the
        /// first scan only takes the states), then scans the tamper switch and the power supply.
        /// </summary>
        public void Scan()
        {
            InputChangedStatusEventArgs[] changes = new InputChangedStatusEventArgs[OnboardInputsCount];
            lock (sync)
            {
                for (int input = 0; input < OnboardInputsCount; input++)
                {
                    int reading = Adc.PerformAdcRead(AdcDevice.ControllerPrimary, input);
                    if (reading < 0)
                    {
                        // A failed read keeps the last state.
                        continue;
                    }
                    InputStatus status = reading < ShortCircuitBelow ? InputStatus.ShortCircuit
                                       : reading < ClosedBelow ? InputStatus.Closed
                                       : reading < OpenBelow ? InputStatus.Open
                                       : InputStatus.OpenCircuit;
                    adcReadings[input] = reading;
                    // Each scan that reads another state than the reported one counts, as the
                    // tamper's; one that agrees restarts the count.
                    if (scanned && status != statuses[input])
                    {
                        InputConfiguration configuration = ConfigurationManager.Instance.Inputs[ConfigurationManager.Instance.Inputs.LogicalInputId(OwnerType.EightConMainCard, input)];
                        if (++hits[input] < (configuration == null ? 1 : configuration.HitCount))
                        {
                            continue;
                        }
                        changes[input] = new InputChangedStatusEventArgs(input, status);
                    }
                    hits[input] = 0;
                    statuses[input] = status;
                }
                scanned = true;
            }

            EventHandler<InputChangedStatusEventArgs> handler = InputChangedStatus;
            foreach (InputChangedStatusEventArgs change in changes)
            {
                if (change != null && handler != null)
                {
                    handler(null, change);
                }
            }

            Pcb.ScanForTamperAndPowerAlarms();
        }
    }
}
