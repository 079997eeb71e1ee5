/*
 * Drives a star coupler expansion card: the slot number picks its serial port, and each poll reads
 * a 36-byte block over I2C, checks its checksum and passes byte 1 to the base class's status
 * processing.
 */
namespace Solrovia.Peripheral.Hal
{
    using Solrovia.Peripheral.Common;

    public class Solrovia8207StarCouplerCard : ExpansionCardBase
    {
        private readonly PhysicalSerialPort portId;
        private byte[] getInputsResponseBuffer = new byte[36];

        public Solrovia8207StarCouplerCard(int slotNumber, byte[] identityResponse)
            : base(slotNumber, identityResponse, ExpansionCardType.Solrovia8207StarCoupler)
        {
            // Only slots 0 and 1 map to a port; any other slot leaves portId at the enum's default
            // value.
            switch (slotNumber)
            {
                case 0:
                    this.portId = PhysicalSerialPort.EXPANSION_0;
                    break;
                case 1:
                    this.portId = PhysicalSerialPort.EXPANSION_1;
                    break;
                default:
                    break;
            }
        }

        public PhysicalSerialPort PortId
        {
            get { return this.portId; }
        }

        protected override void initialise()
        {
        }

        public override int RequiredPollTime()
        {
            return 500;
        }

        public override bool Initialized
        {
            get { return true; }
        }

        public override bool PollDevice()
        {
            byte statusByte = 0;
            // The address is used with its low bit set, and one buffer is reused on every poll.
            bool ret = I2c.ReadFromDevice((this.i2cAddress | 0x01), 0x00, 0x00, this.getInputsResponseBuffer);
            if (ret)
            {
                if (ExpansionCardBase.ValidChecksum(this.getInputsResponseBuffer))
                {
                    statusByte = this.getInputsResponseBuffer[1];
                    this.ProcessStatus(statusByte);
                }
            }

            // Reports only whether the read succeeded, so a bad checksum still returns true but
            // skips ProcessStatus.
            return ret;
        }
    }
}
