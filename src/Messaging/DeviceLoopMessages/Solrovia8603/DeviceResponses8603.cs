namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8603
{
    // The replies and alarms of the 8603 board: per-owner input blocks (the owner as its
    // OwnerType value, then the point number of the first value), versions with the running
    // image, expansion cards and OSDP readers.
    using System.Collections.Generic;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// The firmware versions. Data: major and minor of the application, the bootloader and the
    /// OS, then the running image (BootImage8603 value).
    /// </summary>
    public class VersionResponse : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.RequestVersionNumber;

        public VersionResponse(FirmwareVersion applicationVersion, FirmwareVersion bootloaderVersion,
            FirmwareVersion osVersion, BootImage8603 runningImage)
            : base(FunctionCodeValue, new byte[]
            {
                (byte)applicationVersion.Major, (byte)applicationVersion.Minor,
                (byte)bootloaderVersion.Major, (byte)bootloaderVersion.Minor,
                (byte)osVersion.Major, (byte)osVersion.Minor,
                (byte)runningImage
            })
        {
        }
    }

    /// <summary>
    /// States of a run of an owner's inputs (at most 50). Data: owner, first point, then one
    /// InputStatus byte per input.
    /// </summary>
    public class InputsChangedStateAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x60;

        public InputsChangedStateAlarm(OwnerType owner, int startingPoint, InputStatus[] statuses)
            : base(FunctionCodeValue, data(owner, startingPoint, statuses))
        {
        }

        static List<byte> data(OwnerType owner, int startingPoint, InputStatus[] statuses)
        {
            List<byte> data = new List<byte> { (byte)owner, (byte)startingPoint };
            foreach (InputStatus status in statuses)
            {
                data.Add((byte)status);
            }

            return data;
        }
    }

    /// <summary>
    /// One input changed. Data: owner, point, InputStatus, analog reading (2 bytes), UL model (0/1).
    /// </summary>
    public class InputChangedStateAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x61;

        public InputChangedStateAlarm(OwnerType owner, int pointNumber, InputStatus status, int adcValue, bool ulModel)
            : base(FunctionCodeValue, data(owner, pointNumber, status, adcValue, ulModel))
        {
        }

        static List<byte> data(OwnerType owner, int pointNumber, InputStatus status, int adcValue, bool ulModel)
        {
            List<byte> data = new List<byte> { (byte)owner, (byte)pointNumber, (byte)status };
            AddUInt16(data, adcValue);
            AddFlag(data, ulModel);
            return data;
        }
    }

    /// <summary>
    /// The analog readings of all an owner's inputs. Data: owner, then one reading (2 bytes) per input.
    /// </summary>
    public class AnalogInputStatesResponse : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x62;

        public AnalogInputStatesResponse(OwnerType owner, int[] adcValues)
            : base(FunctionCodeValue, AnalogData.Build(owner, null, adcValues))
        {
        }
    }

    /// <summary>
    /// The analog readings of a run of an owner's inputs. Data: owner, first point, then one
    /// reading (2 bytes) per input.
    /// </summary>
    public class AnalogInputChangedAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x63;

        public AnalogInputChangedAlarm(OwnerType owner, int startingPoint, int[] adcValues)
            : base(FunctionCodeValue, AnalogData.Build(owner, startingPoint, adcValues))
        {
        }
    }

    static class AnalogData
    {
        public static List<byte> Build(OwnerType owner, int? startingPoint, int[] adcValues)
        {
            List<byte> data = new List<byte> { (byte)owner };
            if (startingPoint.HasValue)
            {
                data.Add((byte)startingPoint.Value);
            }

            foreach (int adcValue in adcValues ?? new int[0])
            {
                data.Add((byte)(adcValue >> 8));
                data.Add((byte)adcValue);
            }

            return data;
        }
    }

    /// <summary>
    /// The expansion cards' states. Data: one ExpansionCardStatus (2 bytes) per slot.
    /// </summary>
    public class ExpansionCardChangedStateAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x64;

        public ExpansionCardChangedStateAlarm(ExpansionCardStatus[] statuses)
            : base(FunctionCodeValue, data(statuses))
        {
        }

        static List<byte> data(ExpansionCardStatus[] statuses)
        {
            List<byte> data = new List<byte>();
            foreach (ExpansionCardStatus status in statuses ?? new ExpansionCardStatus[0])
            {
                AddUInt16(data, (int)status);
            }

            return data;
        }
    }

    /// <summary>
    /// The types of the expansion cards found. Data: one ExpansionCardType byte per slot.
    /// </summary>
    public class ExpansionCardTypesAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x65;

        public ExpansionCardTypesAlarm(ExpansionCardType[] types)
            : base(FunctionCodeValue, System.Array.ConvertAll(types ?? new ExpansionCardType[0], t => (byte)t))
        {
        }
    }

    /// <summary>
    /// A reader's information. Data: the reader's loop address; for an OSDP reader then the
    /// manufacturer (the OSDP vendor code, 3 bytes), model, hardware revision, serial number
    /// (4 bytes) and firmware major, minor and build.
    /// </summary>
    public class OsdpReaderInfoResponse : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.RequestOsdpReaderInfo;

        public OsdpReaderInfoResponse(int readerLoopAddress)
            : base(FunctionCodeValue, new byte[] { (byte)readerLoopAddress })
        {
        }

        public OsdpReaderInfoResponse(int readerLoopAddress, int manufacturer, int model, int hardwareRevision,
            int serialNumber, int major, int minor, int build)
            : base(FunctionCodeValue, data(readerLoopAddress, manufacturer, model, hardwareRevision, serialNumber, major, minor, build))
        {
        }

        static List<byte> data(int readerLoopAddress, int manufacturer, int model, int hardwareRevision,
            int serialNumber, int major, int minor, int build)
        {
            List<byte> data = new List<byte> { (byte)readerLoopAddress };
            data.Add((byte)(manufacturer >> 16));
            data.Add((byte)(manufacturer >> 8));
            data.Add((byte)manufacturer);
            data.Add((byte)model);
            data.Add((byte)hardwareRevision);
            AddInt32(data, serialNumber);
            data.Add((byte)major);
            data.Add((byte)minor);
            data.Add((byte)build);
            return data;
        }
    }
}
