using System;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// A card in one of the four expansion slots, talked to over I2C. The card in slot n writes
    /// at address 0x20 + 2n and is read at that address with bit 0 set. Its identity (read from
    /// register 0) is: length, type code, firmware major, minor, ..., checksum. Its status reply
    /// (read with no register) carries the status byte at 1. Every frame ends with a checksum
    /// byte that makes the sum of all its bytes zero.
    /// </summary>
    public abstract class ExpansionCardBase
    {
        /// <summary>
        /// The I2C address of slot 0.
        /// </summary>
        public const int FirstCardAddress = 0x20;

        protected readonly int slotNumber;
        protected readonly int i2cAddress;
        private readonly ExpansionCardType type;
        private readonly FirmwareVersion version;
        private ExpansionCardStatusByte status;

        protected ExpansionCardBase(int slotNumber, byte[] identityResponse, ExpansionCardType type)
        {
            this.slotNumber = slotNumber;
            this.i2cAddress = FirstCardAddress + 2 * slotNumber;
            this.type = type;
            this.version = new FirmwareVersion(identityResponse[2], identityResponse[3]);
            initialise();
        }

        /// <summary>
        /// Sends the card the settings it needs after power-up or a restart.
        /// </summary>
        protected abstract void initialise();

        /// <summary>
        /// How often the card must be polled, in milliseconds.
        /// </summary>
        public abstract int RequiredPollTime();

        /// <summary>
        /// Reads the card's status; false when the card cannot be reached.
        /// </summary>
        public abstract bool PollDevice();

        public virtual bool Initialized
        {
            get { return true; }
        }

        public int SlotNumber
        {
            get { return slotNumber; }
        }

        public ExpansionCardType Type
        {
            get { return type; }
        }

        public FirmwareVersion Version
        {
            get { return version; }
        }

        /// <summary>
        /// The status byte of the last good poll.
        /// </summary>
        public ExpansionCardStatusByte Status
        {
            get { return status; }
        }

        /// <summary>
        /// The state of one of the card's input points; a card without inputs reports Closed.
        /// </summary>
        public virtual InputStatus GetInputPointStatus(int inputNumber)
        {
            return InputStatus.Closed;
        }

        /// <summary>
        /// Takes the status byte of a poll. A card that has restarted is sent its settings again.
        /// </summary>
        protected void ProcessStatus(byte statusByte)
        {
            ExpansionCardStatusByte newStatus = (ExpansionCardStatusByte)statusByte;
            bool changed = newStatus != status;
            if (changed)
            {
                Logger.LogDebugMessage(LoggerClassPrefixes.Hal, () => string.Format("Expansion card {0} status: {1}", slotNumber, newStatus));
            }
            status = newStatus;
            if (changed)
            {
                // A card's new status reaches the controller as the expansion cards' report.
                Common.Status.StatusManager.Instance.ExpansionCards.TriggerExpansionCardsReport();
            }
            if ((newStatus & ExpansionCardStatusByte.DeviceRestarted) != 0)
            {
                initialise();
            }
        }

        /// <summary>
        /// Sets the last byte so that all the bytes add up to zero.
        /// </summary>
        public static void SetChecksum(byte[] frame)
        {
            byte sum = 0;
            for (int i = 0; i < frame.Length - 1; i++)
            {
                sum += frame[i];
            }
            frame[frame.Length - 1] = (byte)(-sum);
        }

        /// <summary>
        /// True when all the bytes add up to zero.
        /// </summary>
        public static bool ValidChecksum(byte[] frame)
        {
            byte sum = 0;
            foreach (byte value in frame)
            {
                sum += value;
            }
            return frame.Length > 1 && sum == 0;
        }
    }
}
