using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Configuration;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Output container representing onboard software-driven output points.
    /// </summary>
    public class OnboardOutputs : IOutputContainer
    {
        /// <summary>
        /// Number of output points in container.
        /// </summary>
        public const int OnboardOutputsCount = 8;

        /// <summary>
        /// Shared by CreateInstance and Instance; null until CreateInstance runs. The null check
        /// and assignment are not synchronized.
        /// </summary>
        private static OnboardOutputs instance;

        /// <summary>
        /// Creates instance of this class.
        /// </summary>
        /// <returns></returns>
        public static OnboardOutputs CreateInstance()
        {
            // Only the first call constructs, so the expander pin setup in the constructor runs
            // once through this path.
            if (instance == null)
            {
                instance = new OnboardOutputs();
            }
            return instance;
        }

        /// <summary>
        /// Returns instance of this class. <see cref="CreateInstance"/> method must be called before calling this property.
        /// </summary>
        public static OnboardOutputs Instance
        {
            get
            {
                // A missing instance is only logged, not thrown; callers then receive null.
                if (instance == null)
                {
                    Logger.LogErrorMessage(LoggerClassPrefixes.InputPointsManager, () => "Instance must be created before usage. Call CreateInstance() method before using this property.");
                }

                return instance;
            }
        }

        public OnboardOutputs()
        {
            // Marks P5-P7 on expander 39 and P3-P7 on expander 37 as inputs. Output pins are P0-P4
            // on 39 and P0-P2 on 37, matching the eight outputs.
            IOExpander.ConfigureInputs(IOExpanderDevice.IOExpander39, IOExpanderPin.P7 | IOExpanderPin.P6 | IOExpanderPin.P5);
            IOExpander.ConfigureInputs(IOExpanderDevice.IOExpander37, IOExpanderPin.P7 | IOExpanderPin.P6 | IOExpanderPin.P5 | IOExpanderPin.P4 | IOExpanderPin.P3);
        }

        /// <summary>
        /// Number of output points in this container.
        /// </summary>
        public int ContainerOutputCount
        {
            get
            {
                return OnboardOutputsCount;
            }
        }

        /// <summary>
        /// Activates specified output point.
        /// Changes are not written to IO expander until <see cref="WriteOutputs"/> method is called. 
        /// </summary>
        /// <param name="outputNumber">Refers to onboard output number in unified way. <see cref="IOSystem"/> for numbering example.</param>
        /// <returns>True if access to IO expander was successful. This does not guarantee changes are already written.</returns>
        public bool SetOutput(int outputNumber)
        {
            var pin = IOExpanderPin.None;
            var device = IOExpanderDevice.IOExpander39;

            // Mapping: outputs 0-4 go to expander 39 pins P3, P4, P2, P1, P0; outputs 5-7 go to
            // expander 37 pins P2, P1, P0. ClearOutput must keep the same table.
            switch (outputNumber)
            {
                case 0:
                    pin = IOExpanderPin.P3;
                    break;
                case 1:
                    pin = IOExpanderPin.P4;
                    break;
                case 2:
                    pin = IOExpanderPin.P2;
                    break;
                case 3:
                    pin = IOExpanderPin.P1;
                    break;
                case 4:
                    pin = IOExpanderPin.P0;
                    break;
                case 5:
                    pin = IOExpanderPin.P2;
                    device = IOExpanderDevice.IOExpander37;
                    break;
                case 6:
                    pin = IOExpanderPin.P1;
                    device = IOExpanderDevice.IOExpander37;
                    break;
                case 7:
                    pin = IOExpanderPin.P0;
                    device = IOExpanderDevice.IOExpander37;
                    break;
            }

            // A number outside 0-7 leaves pin as None on expander 39, so no pin is selected.
            return IOExpander.ActivateOutputs(device, pin);
        }

        /// <summary>
        /// Deactivates specified output point.
        /// Changes are not written to IO expander until <see cref="WriteOutputs"/> method is called. 
        /// </summary>
        /// <param name="outputNumber">Refers to onboard output number in unified way. <see cref="IOSystem"/> for numbering example.</param>
        /// <returns>True if access to IO expander was successful. This does not guarantee changes are already written.</returns>
        public bool ClearOutput(int outputNumber)
        {
            var pin = IOExpanderPin.None;
            var device = IOExpanderDevice.IOExpander39;

            // Same output-to-pin table as SetOutput; change both together.
            switch (outputNumber)
            {
                case 0:
                    pin = IOExpanderPin.P3;
                    break;
                case 1:
                    pin = IOExpanderPin.P4;
                    break;
                case 2:
                    pin = IOExpanderPin.P2;
                    break;
                case 3:
                    pin = IOExpanderPin.P1;
                    break;
                case 4:
                    pin = IOExpanderPin.P0;
                    break;
                case 5:
                    pin = IOExpanderPin.P2;
                    device = IOExpanderDevice.IOExpander37;
                    break;
                case 6:
                    pin = IOExpanderPin.P1;
                    device = IOExpanderDevice.IOExpander37;
                    break;
                case 7:
                    pin = IOExpanderPin.P0;
                    device = IOExpanderDevice.IOExpander37;
                    break;
            }

            // A number outside 0-7 passes None on expander 39.
            return IOExpander.DeactivateOutputs(device, pin);
        }

        /// <summary>
        /// Does nothing as there is no intermediate layer for onboard outputs - they are routed directly to IO expander.
        /// </summary>
        /// <returns>Always true.</returns>
        public bool WriteOutputs()
        {
            return true;
        }

        /// <summary>
        /// Deactivates all onboard outputs.
        /// Must call <see cref="WriteOutputs"/> to commit changes to expander.
        /// </summary>
        /// <returns></returns>
        public bool ClearAllOutputs()
        {
            // P3 and P4 on expander 39 (outputs 0 and 1) are cleared only when door 1 or door 2
            // respectively is configured; otherwise those pins are left as they are.
            IOExpanderPin pin39 = IOExpanderPin.P0 | IOExpanderPin.P1 | IOExpanderPin.P2;

            if (ConfigurationManager.Instance.Doors[1].IsConfigured == DoorConfiguredType.Yes)
            {
                pin39 |= IOExpanderPin.P3;
            }

            if (ConfigurationManager.Instance.Doors[2].IsConfigured == DoorConfiguredType.Yes)
            {
                pin39 |= IOExpanderPin.P4;
            }


            bool expander39Cleared = IOExpander.DeactivateOutputs(IOExpanderDevice.IOExpander39, pin39);
            bool expander37Cleared = IOExpander.DeactivateOutputs(IOExpanderDevice.IOExpander37, IOExpanderPin.P0 | IOExpanderPin.P1 | IOExpanderPin.P2);

            // True only when both expanders report success; both calls always run before this
            // check.
            return expander39Cleared ? expander37Cleared : false;
        }

        /// <summary>
        /// Returns number of first output point of this container.
        /// </summary>
        public int FirstOutputPoint
        {
            // Onboard outputs are numbered from 0, so output numbers 0-7 map directly to this
            // container.
            get { return 0; }
        }
    }
}
