namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Threading;
    using Solrovia.Peripheral.Common;

    public class Eeprom : IEeprom
    {
        private static IEeprom instance;

        /// <summary>
        /// Gets Eeprom object.
        /// </summary>
        public static IEeprom Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Eeprom();
                }

                return instance;
            }
        }

        /// <summary>
        /// Private so callers go through Instance, which creates the object on first access and
        /// reuses it afterwards.
        /// </summary>
        private Eeprom()
        {
        }

        /// <summary>
        /// Reads from EEPROM.
        /// </summary>
        /// <param name="address">EEPROM address.</param>
        /// <param name="data">Buffer for read data.</param>
        /// <returns>True if successfull.</returns>
        public bool ReadEeprom(uint address, byte[] data)
        {
            // Up to three attempts. Each failure sleeps 100 ms, including the last one, so a read
            // that never succeeds blocks the caller about 300 ms before returning false.
            for (int i = 0; i < 3; i++)
            {
                if (I2c.ReadFromDevice(0x56, address, 2, data))
                {
                    return true;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }

            return false;
        }

        /// <summary>
        /// Writes to EEPROM.
        /// </summary>
        /// <param name="address">EEPROM address.</param>
        /// <param name="data">Data to write.</param>
        /// <returns>True if successfull.</returns>
        public bool WriteEeprom(uint address, byte[] data)
        {
            // Same retry rule as reads: three attempts with 100 ms after every failure, so a write
            // that always fails takes about 300 ms.
            for (int i = 0; i < 3; i++)
            {
                if (I2c.WriteToDevice(0x56, address, 2, data))
                {
                    return true;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }

            return false;
        }
    }
}
