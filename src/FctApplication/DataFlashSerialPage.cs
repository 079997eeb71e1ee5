 
/*
 * Reads and writes fixed byte ranges of one DataFlash page: a 16-byte serial number at offset 0, a
 * 50-byte manufacturer's serial number at offset 16 and a one-byte FCT result flag at offset 66,
 * directly after it. Getters return DataFlash.Instance.ReadData unchanged, and setters return the
 * result of WriteAndVerifyData.
 */
using Solrovia.Peripheral.Hal;

namespace Solrovia.Peripheral.FctApplication
{
    static class DataFlashSerialPage
    {
        /// <summary>
        /// Fields must not overlap: 0 + 16 ends where the manufacturer's field starts, and 16 + 50
        /// = 66 is the flag byte.
        /// </summary>
        private const int serialPage = 1057;
        private const int serialNumberMaxSize = 16;
        private const int manufacturersSerialNumberSize = 50;
        /// <summary>
        /// Only this exact byte reads as passed; any other stored value, including one never
        /// written, reads as not passed.
        /// </summary>
        private const byte fctPassedOk = 89;
        private const byte fctNotPassedOk = 78;

        public static byte[] SerialNumber
        {
            get
            {
                const int page = serialPage;
                const int start = 0;
                const int length = serialNumberMaxSize;

                return DataFlash.Instance.ReadData(page, start, length);
            }
        }
        /// <summary>
        /// Writes only when the array is exactly 16 bytes; any other length returns false with no
        /// write, and a null array throws NullReferenceException.
        /// </summary>
        public static bool SetSerialNumber(byte[] newSerial)
        {
            const int page = serialPage;
            const int start = 0;
            const int length = serialNumberMaxSize;

            bool success = false;

            if (newSerial.Length == length)
            {
                success = DataFlash.Instance.WriteAndVerifyData(page, start, newSerial);
            }

            return success;
        }

        public static byte[] ManufacturersSerialNumber
        {
            get
            {
                const int page = serialPage;
                const int start = 16;
                const int length = manufacturersSerialNumberSize;

                return DataFlash.Instance.ReadData(page, start, length);
            }
        }
        /// <summary>
        /// Same rule as SetSerialNumber, but the array must be exactly 50 bytes.
        /// </summary>
        public static bool SetManufacturersSerialNumber(byte[] newManufacturersSerial)
        {
            const int page = serialPage;
            const int start = 16;
            const int length = manufacturersSerialNumberSize;

            bool success = false;

            if (newManufacturersSerial.Length == length)
            {
                success = DataFlash.Instance.WriteAndVerifyData(page, start, newManufacturersSerial);
            }

            return success;
        }

        public static bool FctPassedOk
        {
            get
            {
                const int page = serialPage;
                const int start = 66;
                const int length = 1;

                byte[] data = DataFlash.Instance.ReadData(page, start, length);
                
                return ((null != data) && (fctPassedOk == data[0]));
            }
        }
        /// <summary>
        /// Reads the flag first and writes only when it differs, returning true without writing
        /// otherwise. Because any byte other than the passed value reads as false, asking for false
        /// on a flag never set writes nothing, so the not-passed byte is stored only when it
        /// replaces a passed one.
        /// </summary>
        public static bool SetFctPassedOk(bool passed)
        {
            const int page = serialPage;
            const int start = 66;
            
            bool success = true;

            if (FctPassedOk != passed)
            {
                const int length = 1;

                byte[] fctPassed = new byte[length];

                fctPassed[0] = passed ? fctPassedOk : fctNotPassedOk;
                
                success = DataFlash.Instance.WriteAndVerifyData(page, start, fctPassed);
            }

            return success;
        }
    }
}
