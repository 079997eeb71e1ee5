namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages
{
    using System;

    /// <summary>
    /// Asks for the states of the inputs. No data.
    /// </summary>
    public class RequestInputStatesCommand : DeviceLoopMessageBase
    {
        public RequestInputStatesCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Asks for the tamper and power supply state. No data.
    /// </summary>
    public class RequestTamperAndPowerSupplyStateCommand : DeviceLoopMessageBase
    {
        public RequestTamperAndPowerSupplyStateCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Asks for the line error counts. No data.
    /// </summary>
    public class RequestErrorCountsCommand : DeviceLoopMessageBase
    {
        public RequestErrorCountsCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Asks for the firmware versions. No data.
    /// </summary>
    public class RequestVersionNumberCommand : DeviceLoopMessageBase
    {
        public RequestVersionNumberCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Asks for the serial number. No data.
    /// </summary>
    public class RequestSerialNumberCommand : DeviceLoopMessageBase
    {
        public RequestSerialNumberCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Sets the serial number. Data: the serial number in ASCII, e.g. "86-03-258".
    /// </summary>
    public class SetSerialNumberCommand : DeviceLoopMessageBase
    {
        public SetSerialNumberCommand(byte[] frame) : base(frame)
        {
        }

        public string SerialNumber
        {
            get { return TextFrom(0); }
        }
    }

    /// <summary>
    /// Sets the system time. Data: year (2 bytes), month, day, hour, minute, second, in UTC.
    /// </summary>
    public class SetSystemTimeCommand : DeviceLoopMessageBase
    {
        const int dataLength = 7;

        public SetSystemTimeCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>
        /// False when the data are too short; a date that does not exist gives DateTime.MinValue.
        /// </summary>
        public bool GetConfiguration(out DateTime time)
        {
            time = DateTime.MinValue;
            if (Length < dataLength)
            {
                return false;
            }

            try
            {
                time = new DateTime(UInt16At(0), ByteAt(2), ByteAt(3), ByteAt(4), ByteAt(5), ByteAt(6), DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                time = DateTime.MinValue;
            }

            return true;
        }
    }

    /// <summary>
    /// Sets the system time of every device; the data are those of SetSystemTimeCommand.
    /// </summary>
    public class SetSystemTimeBroadcastCommand : SetSystemTimeCommand
    {
        public SetSystemTimeBroadcastCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Restarts the device. No data.
    /// </summary>
    public class RestartDeviceCommand : DeviceLoopMessageBase
    {
        public RestartDeviceCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Starts a firmware download: the device clears its download file and asks for bank 0.
    /// No data.
    /// </summary>
    public class EraseProgramMemoryCommand : DeviceLoopMessageBase
    {
        public EraseProgramMemoryCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// A fragment of a 256-byte firmware bank. Data: bank (2 bytes), offset of the fragment in
    /// the bank, DownloadFlags, bank checksum (the byte that makes the bank's bytes add up to 0),
    /// then the fragment's bytes.
    /// </summary>
    public class SoftwareDownloadCommand : DeviceLoopMessageBase
    {
        const int payloadIndex = 5;

        public SoftwareDownloadCommand(byte[] frame) : base(frame)
        {
        }

        public int Bank
        {
            get { return UInt16At(0); }
        }

        public int BankOffset
        {
            get { return ByteAt(2); }
        }

        public DownloadFlags SoftwareDownloadFlags
        {
            get { return (DownloadFlags)ByteAt(3); }
        }

        public byte BankChecksum
        {
            get { return (byte)ByteAt(4); }
        }

        /// <summary>
        /// The fragment: buffer[start, start+length).
        /// </summary>
        public void GetPayload(out byte[] buffer, out int start, out int length)
        {
            buffer = Data;
            start = Offset + payloadIndex;
            length = Math.Max(0, Length - payloadIndex);
        }
    }
}
