namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// The NAND that holds the firmware images.
    /// </summary>
    public interface INandFlash
    {
        /// <summary>
        /// Writes the image file into the image not running and records it in the boot
        /// configuration; false when that fails.
        /// </summary>
        bool ApplyFirmwareUpdate(string filePath, int length, int crc, FirmwareVersion version, int buildNumber);
    }
}
