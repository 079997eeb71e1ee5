namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx7500.Legacy
{
    // Legacy commands address 24 input points (8 onboard, input card 1 at 8-15, input card 2 at
    // 16-23) and 16 output points with one value per point, in point order from point 0.
    using System;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;

    /// <summary>
    /// Sets the outputs. Data: the number of onboard outputs N, N onboard states, then the
    /// expansion states (none, 8 or 16) in the legacy pair-swapped order (card 2's four before
    /// card 1's, card 4's before card 3's). A state is 1 (on) or 0 (off).
    /// </summary>
    public class SetOutputsLegacyCommand : DeviceLoopMessageBase
    {
        public SetOutputsLegacyCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>
        /// expansionOutputs is null when the command carries none.
        /// </summary>
        public void GetOutputStates(out bool[] onboardOutputs, out bool[] expansionOutputs)
        {
            int onboardCount = Math.Min(ByteAt(0), Length - 1);
            bool[] states = FlagsFrom(1);
            onboardOutputs = new bool[onboardCount];
            Array.Copy(states, onboardOutputs, onboardCount);
            expansionOutputs = null;
            if (states.Length > onboardCount)
            {
                expansionOutputs = new bool[states.Length - onboardCount];
                Array.Copy(states, onboardCount, expansionOutputs, 0, expansionOutputs.Length);
            }
        }
    }

    /// <summary>
    /// Sets the alarm and secure resistances of the onboard inputs. Data: for each input from
    /// point 0, its alarm and its secure resistance in ohms (2 bytes each).
    /// </summary>
    public class SetOnboardInputResistanceValuesLegacyCommand : DeviceLoopMessageBase
    {
        public SetOnboardInputResistanceValuesLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public void GetResistanceValues(out int[] alarmResistances, out int[] secureResistances)
        {
            ResistancePairs.Read(UInt16ValuesFrom(0), out alarmResistances, out secureResistances);
        }
    }

    /// <summary>
    /// Sets the alarm and secure resistances of expansion inputs. Data: the starting point within
    /// the 16 expansion points (0 is legacy point 8), then the pairs as
    /// SetOnboardInputResistanceValuesLegacyCommand.
    /// </summary>
    public class SetExpansionInputResistanceValuesLegacyCommand : DeviceLoopMessageBase
    {
        public SetExpansionInputResistanceValuesLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public int StartingPointNumber
        {
            get { return ByteAt(0); }
        }

        public void GetResistanceValues(out int[] alarmResistances, out int[] secureResistances)
        {
            ResistancePairs.Read(UInt16ValuesFrom(1), out alarmResistances, out secureResistances);
        }
    }

    /// <summary>
    /// Splits alarm, secure, alarm, secure, ... into the two lists.
    /// </summary>
    static class ResistancePairs
    {
        public static void Read(int[] values, out int[] alarmResistances, out int[] secureResistances)
        {
            alarmResistances = new int[values.Length / 2];
            secureResistances = new int[values.Length / 2];
            for (int i = 0; i < alarmResistances.Length; i++)
            {
                alarmResistances[i] = values[2 * i];
                secureResistances[i] = values[2 * i + 1];
            }
        }
    }

    /// <summary>
    /// Sets the hit counts. Data: the tamper hit count, then one hit count per input point.
    /// </summary>
    public class SetInputHitCountsLegacyCommand : DeviceLoopMessageBase
    {
        public SetInputHitCountsLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public int TamperHitCount
        {
            get { return ByteAt(0); }
        }

        public void GetInputHitCounts(out int[] hitCounts)
        {
            hitCounts = ValuesFrom(1);
        }
    }

    /// <summary>
    /// Sets the end-of-line resistor tolerances. Data: one ResistorTolerance value per input point.
    /// </summary>
    public class SetEndOfLineResistorTolerancesLegacyCommand : DeviceLoopMessageBase
    {
        public SetEndOfLineResistorTolerancesLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public void GetEndOfLineResistorTolerances(out ResistorTolerance[] tolerances)
        {
            tolerances = Array.ConvertAll(ValuesFrom(0), v => (ResistorTolerance)v);
        }
    }

    /// <summary>
    /// Sets the analog resolutions. Data: one resolution per input point; 0 leaves the point as it is.
    /// </summary>
    public class SetResolutionForAnalogInputsLegacyCommand : DeviceLoopMessageBase
    {
        public SetResolutionForAnalogInputsLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public void GetResolutionForAnalogInputs(out int[] resolutions)
        {
            resolutions = ValuesFrom(0);
        }
    }

    /// <summary>
    /// Sets which inputs are reported. Data: 1 (reported) or 0 per input point.
    /// </summary>
    public class SetConfiguredInputsLegacyCommand : DeviceLoopMessageBase
    {
        public SetConfiguredInputsLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public void GetConfiguredInputs(out bool[] configuration)
        {
            configuration = FlagsFrom(0);
        }
    }

    /// <summary>
    /// Sets which outputs are configured. Data: 1 (configured) or 0 per output point.
    /// </summary>
    public class SetConfiguredOutputsLegacyCommand : DeviceLoopMessageBase
    {
        public SetConfiguredOutputsLegacyCommand(byte[] frame) : base(frame)
        {
        }

        public void GetConfiguredOutputs(out bool[] configuration)
        {
            configuration = FlagsFrom(0);
        }
    }
}
