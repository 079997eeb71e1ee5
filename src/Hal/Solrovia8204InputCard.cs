using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The 8204 card of eight supervised inputs. At start it is told the resolution of its
    /// analogue inputs; its 36-byte status reply carries the eight readings (16-bit, little-endian,
    /// from byte 2) and the eight input states (from byte 18).
    /// </summary>
    public class Solrovia8204InputCard : ExpansionCardBase
    {
        public const int InputCount = 8;
        private const int AdcResolution = 10;

        private readonly byte[] statusResponse = new byte[36];
        private readonly int[] adcReadings = new int[InputCount];
        private readonly InputStatus[] inputStatuses = new InputStatus[InputCount];

        public Solrovia8204InputCard(int slotNumber, byte[] identityResponse)
            : base(slotNumber, identityResponse, ExpansionCardType.CardOfInputs)
        {
        }

        protected override void initialise()
        {
            Solrovia8204SetAnalogParametersCommand command = new Solrovia8204SetAnalogParametersCommand();
            for (int input = 0; input < InputCount; input++)
            {
                command.AnalogResolutionSet(input, AdcResolution);
            }
            I2c.WriteToDevice(this.i2cAddress, 0x00, 0x00, command.Command);
        }

        public override int RequiredPollTime()
        {
            return 100;
        }

        public override bool PollDevice()
        {
            bool ret = I2c.ReadFromDevice(this.i2cAddress | 0x01, 0x00, 0x00, this.statusResponse);
            if (ret && ExpansionCardBase.ValidChecksum(this.statusResponse))
            {
                lock (this.adcReadings)
                {
                    for (int input = 0; input < InputCount; input++)
                    {
                        adcReadings[input] = statusResponse[2 + 2 * input] | (statusResponse[3 + 2 * input] << 8);
                        inputStatuses[input] = (InputStatus)statusResponse[18 + input];
                    }
                }
                this.ProcessStatus(statusResponse[1]);
            }
            return ret;
        }

        /// <summary>
        /// The raw readings of the last good poll.
        /// </summary>
        public int[] GetAdcReadings()
        {
            lock (this.adcReadings)
            {
                return (int[])adcReadings.Clone();
            }
        }

        public override InputStatus GetInputPointStatus(int inputNumber)
        {
            lock (this.adcReadings)
            {
                return inputStatuses[inputNumber];
            }
        }
    }
}
