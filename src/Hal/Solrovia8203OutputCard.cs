using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The 8203 card of four relay outputs. Each change is sent at once as a set-outputs command
    /// (length, 0x10, output bits, checksum); the outputs follow the onboard ones in numbering.
    /// </summary>
    public class Solrovia8203OutputCard : ExpansionCardBase, IOutputContainer
    {
        public const int OutputCount = 4;
        private const byte SetOutputsCommand = 0x10;

        private readonly byte[] statusResponse = new byte[36];
        private byte outputs;

        public Solrovia8203OutputCard(int slotNumber, byte[] identityResponse)
            : base(slotNumber, identityResponse, ExpansionCardType.CardOfInputsAndRelayOutputs)
        {
        }

        /// <summary>
        /// After power-up or a restart the card's relays are off; it is sent the outputs held here.
        /// </summary>
        protected override void initialise()
        {
            WriteOutputs();
        }

        public override int RequiredPollTime()
        {
            return 500;
        }

        public override bool PollDevice()
        {
            bool ret = I2c.ReadFromDevice(this.i2cAddress | 0x01, 0x00, 0x00, this.statusResponse);
            if (ret && ExpansionCardBase.ValidChecksum(this.statusResponse))
            {
                this.ProcessStatus(statusResponse[1]);
            }
            return ret;
        }

        public int ContainerOutputCount
        {
            get { return OutputCount; }
        }

        public int FirstOutputPoint
        {
            get { return OnboardOutputs.OnboardOutputsCount + slotNumber * OutputCount; }
        }

        public bool SetOutput(int outputNumber)
        {
            if (outputNumber < 0 || outputNumber >= OutputCount)
            {
                return false;
            }
            lock (statusResponse)
            {
                outputs |= (byte)(1 << outputNumber);
                return WriteOutputs();
            }
        }

        public bool ClearOutput(int outputNumber)
        {
            if (outputNumber < 0 || outputNumber >= OutputCount)
            {
                return false;
            }
            lock (statusResponse)
            {
                outputs &= (byte)~(1 << outputNumber);
                return WriteOutputs();
            }
        }

        /// <summary>
        /// Sends the card the outputs held here.
        /// </summary>
        public bool WriteOutputs()
        {
            byte[] command = new byte[] { 4, SetOutputsCommand, outputs, 0 };
            ExpansionCardBase.SetChecksum(command);
            return I2c.WriteToDevice(this.i2cAddress, 0x00, 0x00, command);
        }

        public bool ClearAllOutputs()
        {
            lock (statusResponse)
            {
                outputs = 0;
                return WriteOutputs();
            }
        }
    }
}
