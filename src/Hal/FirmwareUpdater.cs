using System;
using System.IO;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Applies a downloaded firmware file to the NAND. The file is the image followed by an
    /// 8-byte trailer: version major, minor, build number (16-bit) and the image's CRC-32 (32-bit),
    /// little-endian. A file whose CRC does not match is not applied.
    /// </summary>
    public class FirmwareUpdater : IFirmwareUpdater
    {
        /// <summary>
        /// Where the device-loop download leaves the file (the same path as the command processor).
        /// </summary>
        public const string DownloadFileName = @"\RestrictedRegion\Download\Firmware";

        private const int TrailerLength = 8;

        private readonly INandFlash nandFlash;

        public FirmwareUpdater(INandFlash nandFlash)
        {
            this.nandFlash = nandFlash;
        }

        /// <summary>
        /// Applies the device-loop download.
        /// </summary>
        public void PerformUpdate()
        {
            PerformUpdate(DownloadFileName);
        }

        /// <summary>
        /// Applies a firmware file; false when it is unreadable, corrupt or cannot be written.
        /// </summary>
        public bool PerformUpdate(string filePath)
        {
            byte[] file;
            try
            {
                file = File.ReadAllBytes(filePath);
            }
            catch (IOException ex)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Unable to read the firmware file. " + ex.Message);
                return false;
            }
            if (file.Length <= TrailerLength)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.FirmwareUpdate, () => "The firmware file is too short.");
                return false;
            }

            int length = file.Length - TrailerLength;
            FirmwareVersion version = new FirmwareVersion(file[length], file[length + 1]);
            int buildNumber = BitConverter.ToUInt16(file, length + 2);
            uint crc = BitConverter.ToUInt32(file, length + 4);
            if (Crc32(file, length) != crc)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.FirmwareUpdate, () => "The firmware file is corrupt (CRC mismatch).");
                return false;
            }

            bool applied = nandFlash.ApplyFirmwareUpdate(filePath, length, (int)crc, version, buildNumber);
            Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => string.Format("Firmware {0} build {1} {2}.", version, buildNumber, applied ? "applied" : "not applied"));
            return applied;
        }

        /// <summary>
        /// CRC-32 (IEEE 802.3, reflected, polynomial 0xEDB88320) of the first length bytes.
        /// </summary>
        public static uint Crc32(byte[] data, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
