namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    // The messages the device sends. A reply carries the function code of its request; an alarm
    // (sent unasked) has a code of its own. Each class says its data.
    using System.Collections.Generic;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// Asks the controller for a firmware bank. Data: the request type as given (the command
    /// processor sends 2), the bank number (2 bytes).
    /// </summary>
    public class BankDownloadRequest : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.SoftwareDownload;

        public BankDownloadRequest(int requestType, int bank)
            : base(FunctionCodeValue, new byte[] { (byte)requestType, (byte)(bank >> 8), (byte)bank })
        {
        }
    }

    /// <summary>
    /// The tamper and power supply state. Data: tamper (0/1), PowerSupplyStatus (2 bytes), then
    /// one ReaderOnlineTamperStatus byte per reader (none when not given).
    /// </summary>
    public class TamperOrPowerChangedStateAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.RequestTamperAndPowerSupplyState;

        public TamperOrPowerChangedStateAlarm(bool tamperActive, PowerSupplyStatus powerSupplyStatus,
            ReaderOnlineTamperStatus[] readersStatus)
            : base(FunctionCodeValue, data(tamperActive, powerSupplyStatus, readersStatus))
        {
        }

        static List<byte> data(bool tamperActive, PowerSupplyStatus powerSupplyStatus, ReaderOnlineTamperStatus[] readersStatus)
        {
            List<byte> data = new List<byte>();
            AddFlag(data, tamperActive);
            AddUInt16(data, (int)powerSupplyStatus);
            if (readersStatus != null)
            {
                foreach (ReaderOnlineTamperStatus readerStatus in readersStatus)
                {
                    data.Add((byte)readerStatus);
                }
            }

            return data;
        }
    }

    /// <summary>
    /// The line error counts. Data: parity, checksum, data errors and contention timeouts, 2
    /// bytes each (a count beyond 65535 is sent as 65535).
    /// </summary>
    public class ErrorCountsResponse : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.RequestErrorCounts;

        public ErrorCountsResponse(int parityErrors, int checksumErrors, int dataErrors, int contentionTimeouts)
            : base(FunctionCodeValue, data(parityErrors, checksumErrors, dataErrors, contentionTimeouts))
        {
        }

        static List<byte> data(params int[] counts)
        {
            List<byte> data = new List<byte>();
            foreach (int count in counts)
            {
                AddUInt16(data, count);
            }

            return data;
        }
    }

    /// <summary>
    /// The serial number. Data: the serial number in ASCII.
    /// </summary>
    public class SerialNumberResponse : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.RequestSerialNumber;

        public SerialNumberResponse(string serialNumber)
            : base(FunctionCodeValue, System.Text.Encoding.ASCII.GetBytes(serialNumber ?? string.Empty))
        {
        }
    }

    /// <summary>
    /// The states of the eight onboard inputs (legacy points 0-7). Data: one InputStatus byte per input.
    /// </summary>
    public class OnboardInputChangedStateAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = (int)CommandCode.RequestInputStates;

        public OnboardInputChangedStateAlarm(InputStatus[] statuses)
            : base(FunctionCodeValue, System.Array.ConvertAll(statuses, s => (byte)s))
        {
        }
    }

    /// <summary>
    /// States of inputs at their legacy point numbers. Data: per input, its point number and its
    /// InputStatus byte.
    /// </summary>
    public class LegacyInputChangedStateAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x08;

        public LegacyInputChangedStateAlarm(InputPoint[] inputPoints)
            : base(FunctionCodeValue, data(inputPoints))
        {
        }

        public LegacyInputChangedStateAlarm(int legacyPointNumber, InputStatus status)
            : this(new[] { new InputPoint(legacyPointNumber, status) })
        {
        }

        static List<byte> data(InputPoint[] inputPoints)
        {
            List<byte> data = new List<byte>();
            foreach (InputPoint inputPoint in inputPoints)
            {
                data.Add((byte)inputPoint.PointNumber);
                data.Add((byte)inputPoint.Status);
            }

            return data;
        }
    }

    /// <summary>
    /// Analog readings of inputs at their legacy point numbers. Data: per input, its point number
    /// and its reading (2 bytes).
    /// </summary>
    public class LegacyAnalogInputChangedAlarm : DeviceLoopMessageBase
    {
        public const int FunctionCodeValue = 0x09;

        public LegacyAnalogInputChangedAlarm(AnalogInputPoint[] analogInputPoints)
            : base(FunctionCodeValue, data(analogInputPoints))
        {
        }

        static List<byte> data(AnalogInputPoint[] analogInputPoints)
        {
            List<byte> data = new List<byte>();
            foreach (AnalogInputPoint analogInputPoint in analogInputPoints)
            {
                data.Add((byte)analogInputPoint.PointNumber);
                AddUInt16(data, analogInputPoint.AdcValue);
            }

            return data;
        }
    }
}
