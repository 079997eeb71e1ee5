namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Fx7500
{
    // The per-owner commands address the points of one owner (the main card, an input card, the
    // tamper, ...). Data: the owner (its OwnerType value), the point number of the first value
    // on that owner (0-based), then one value per point.
    using System;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;

    /// <summary>
    /// Sets an owner's outputs: 1 (on) or 0 (off) per output.
    /// </summary>
    public class SetOutputsCommand : DeviceLoopMessageBase
    {
        public SetOutputsCommand(byte[] frame) : base(frame)
        {
        }

        public void GetOutputStates(out OwnerType owner, out int startingPointNumber, out bool[] outputStates)
        {
            owner = (OwnerType)ByteAt(0);
            startingPointNumber = ByteAt(1);
            outputStates = FlagsFrom(2);
        }
    }

    /// <summary>
    /// Sets which of an owner's inputs are reported: 1 (reported) or 0 per input.
    /// </summary>
    public class SetConfiguredInputsCommand : DeviceLoopMessageBase
    {
        public SetConfiguredInputsCommand(byte[] frame) : base(frame)
        {
        }

        public void GetConfiguredInputs(out OwnerType owner, out int startingPointNumber, out bool[] configuration)
        {
            owner = (OwnerType)ByteAt(0);
            startingPointNumber = ByteAt(1);
            configuration = FlagsFrom(2);
        }
    }

    /// <summary>
    /// Sets which of an owner's outputs are configured: 1 (configured) or 0 per output.
    /// </summary>
    public class SetConfiguredOutputsCommand : DeviceLoopMessageBase
    {
        public SetConfiguredOutputsCommand(byte[] frame) : base(frame)
        {
        }

        public void GetConfiguredOutputs(out OwnerType owner, out int startingPointNumber, out bool[] configuration)
        {
            owner = (OwnerType)ByteAt(0);
            startingPointNumber = ByteAt(1);
            configuration = FlagsFrom(2);
        }
    }

    /// <summary>
    /// Sets an owner's hit counts: one count per input. For the Tamper owner, one count: the
    /// tamper's.
    /// </summary>
    public class SetInputHitCountsCommand : DeviceLoopMessageBase
    {
        public SetInputHitCountsCommand(byte[] frame) : base(frame)
        {
        }

        public void GetInputHitCounts(out OwnerType owner, out int startingPointNumber, out int[] hitCounts)
        {
            owner = (OwnerType)ByteAt(0);
            startingPointNumber = ByteAt(1);
            hitCounts = ValuesFrom(2);
        }
    }

    /// <summary>
    /// Sets one kind of resistance of an owner's inputs. Data: the owner, the kind (its
    /// ResistanceValueType value), the first point, then one resistance in ohms (2 bytes) per input.
    /// </summary>
    public class SetInputResistanceValuesCommand : DeviceLoopMessageBase
    {
        public SetInputResistanceValuesCommand(byte[] frame) : base(frame)
        {
        }

        public void GetResistanceValues(out OwnerType owner, out ResistanceValueType resistanceValueType,
            out int startingPointNumber, out int[] resistanceValues)
        {
            owner = (OwnerType)ByteAt(0);
            resistanceValueType = (ResistanceValueType)ByteAt(1);
            startingPointNumber = ByteAt(2);
            resistanceValues = UInt16ValuesFrom(3);
        }
    }

    /// <summary>
    /// Sets an owner's end-of-line resistor tolerances: one ResistorTolerance value per input.
    /// </summary>
    public class SetEndOfLineResistorTolerancesCommand : DeviceLoopMessageBase
    {
        public SetEndOfLineResistorTolerancesCommand(byte[] frame) : base(frame)
        {
        }

        public void GetEndOfLineResistorTolerances(out OwnerType owner, out int startingPointNumber,
            out ResistorTolerance[] tolerances)
        {
            owner = (OwnerType)ByteAt(0);
            startingPointNumber = ByteAt(1);
            tolerances = Array.ConvertAll(ValuesFrom(2), v => (ResistorTolerance)v);
        }
    }

    /// <summary>
    /// Sets an owner's analog resolutions: one resolution per input.
    /// </summary>
    public class SetResolutionForAnalogInputsCommand : DeviceLoopMessageBase
    {
        public SetResolutionForAnalogInputsCommand(byte[] frame) : base(frame)
        {
        }

        public void GetAnalogInputsResolutionValue(out OwnerType owner, out int startingPointNumber, out int[] resolutions)
        {
            owner = (OwnerType)ByteAt(0);
            startingPointNumber = ByteAt(1);
            resolutions = ValuesFrom(2);
        }
    }
}
