/*
 * Wraps a firmware blob for an expansion card and decodes its trailing bytes: the last two give
 * the version, the two before them a checksum, and everything except the final six bytes forms the
 * image.
 */
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    public class ExpansionCardFirmware
    {
        private byte[] rawData;
        private ExpansionCardType cardType;
        
        public ExpansionCardFirmware(ExpansionCardType type, byte[] rawData)
        {
            cardType = type;
            this.rawData = rawData;
        }

        public ExpansionCardType CardType
        {
            get { return cardType; }
        }

        public FirmwareVersion Version
        {
            get
            {
                return new FirmwareVersion(rawData[rawData.Length - 1], rawData[rawData.Length - 2]);
            }
        }

        public int Checksum
        {
            get
            {
                // Little-endian 16-bit value: with 10 bytes, index 7 supplies the high byte and
                // index 6 the low byte.
                return (rawData[rawData.Length - 3] << 8) + rawData[rawData.Length - 4];
            }
        }

        public byte[] Image
        {
            get
            {
                // Each call returns a fresh copy, which needs at least six bytes of raw data.
                byte[] img = new byte[rawData.Length - 6];
                System.Buffer.BlockCopy(rawData, 0, img, 0, img.Length);
                return img;
            }
        }
    }
}
