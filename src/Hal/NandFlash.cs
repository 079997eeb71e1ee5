/*
 * Writes and reads raw NAND flash sectors through a device driver that is opened once when the
 * type initializes, and installs firmware images into whichever of two boot image slots is not
 * currently booted. The static initializer opens driverHandle and fills flashInfo, whose sector
 * and block sizes WriteFromFile and ReadToFile use to turn byte offsets into sector and block
 * numbers. Both transfer methods move one sector at a time, check each newly entered block for a
 * bad-block flag and step over whole bad blocks; WriteFromFile also erases each good block before
 * writing into it. ApplyFirmwareUpdate picks the target slot, writes the file with WriteFromFile,
 * and only then records length, CRC, version, build number and a zero boot count in the data flash
 * configuration.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    // This class is a direct call to the controller chip and runs on the device.
    // Attempts to instantiate it on a PC will result in driver errors.

    public class NandFlash : INandFlash
    {
        /// <summary>
        /// Control codes passed to DeviceIoControl on driverHandle: one fills flashInfo, the others
        /// act on a single sector or block.
        /// </summary>
        private const int IOCTL_FMD_GET_INFO = 0x00071FB0;
        private const int IOCTL_DISK_WRITE_SECTOR = 0x0022A000;
        private const int IOCTL_DISK_READ_SECTOR = 0x0022A004;
        private const int IOCTL_DISK_DELETE_BLOCK = 0x0022A008;
        private const int IOCTL_DISK_BADBLOCK = 0x0022A00C;

        /// <summary>
        /// Flash geometry written by initialize through DeviceIoControl; every offset, sector and
        /// block conversion in the transfer methods divides by its fields.
        /// </summary>
        private static NandFlashInfoStructure flashInfo;
        /// <summary>
        /// Opened during type initialization, so the first use of any member of this class opens
        /// the device, and all later calls share this one handle.
        /// </summary>
        private static IntPtr driverHandle = initialize();

        private static IntPtr initialize()
        {
            IntPtr handle = NativeMethods.CreateFile("DSK1:", FileAccess.GenericRead | FileAccess.GenericWrite,
                                                     FileShare.Read | FileShare.Write, IntPtr.Zero,
                                                     CreationDisposition.OpenExisting, FileAttribute.Normal,
                                                     IntPtr.Zero);
            // -1 is the Win32 invalid handle value; a failure is reported through the status LED
            // and critical log rather than an exception, so type initialization still completes.
            if (handle.ToInt32() == -1)
            {
                StatusLed.AddStatus(SystemStatus.FlashFailure);
                Logger.LogCriticalMessage(LoggerClassPrefixes.NandFlash, () => "DSK driver failed to open!");
            }

            // A zero return means the geometry query failed; on success the driver's output is
            // marshalled straight into flashInfo.
            if (NativeMethods.DeviceIoControl(handle, IOCTL_FMD_GET_INFO/* Get flash info */, IntPtr.Zero, 0,
                ref flashInfo , Marshal.SizeOf(typeof(NandFlashInfoStructure)), IntPtr.Zero, IntPtr.Zero) == 0)
            {
                StatusLed.AddStatus(SystemStatus.FlashFailure);
                Logger.LogCriticalMessage(LoggerClassPrefixes.NandFlash, () => "Failed to read flash geometry!");
            }

            return handle;
        }

        #region Public Methods

        /// <summary>
        /// Returns false without writing when the bootloader configuration reads back with major
        /// version 0, or when the write or the configuration update fails; the FirmwareUpdating
        /// status stays set for the whole call.
        /// </summary>
        public bool ApplyFirmwareUpdate(string filePath, int length, int crc, FirmwareVersion version, int buildNumber)
        {
            StatusLed.AddStatus(SystemStatus.FirmwareUpdating);

            try
            {
                DataFlashConfig dataFlashConfig = new DataFlashConfig(DataFlash.Instance);

                if (dataFlashConfig.BootloaderVersion.Major == 0)
                {
                    Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => "Failed reading back bootloader configuration. Unable to update firmware at this stage.");

                    return false;
                }

                BootImage8603 newBootImage;
                BootImageConfig imageConfig;
                // The image that is not booting is overwritten, so the running image stays intact
                // if the write fails.
                if (dataFlashConfig.BootImage == BootImage8603.Image1)
                {
                    Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Updating image 2.");

                    newBootImage = BootImage8603.Image2;
                    imageConfig = dataFlashConfig.BootImageConfig[1];

                    // The new slot becomes the boot image only when the major version is below 240
                    // and the version is at least the other slot's; for example, with Image1 at
                    // 2.0, version 2.1 switches to Image2, while 1.9 is written but Image1 keeps
                    // booting.
                    if (version.Major < 240 && version >= dataFlashConfig.BootImageConfig[0].ImageVersion)
                    {
                        Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Image 2 will be the new boot image.");

                        dataFlashConfig.BootImage = newBootImage;
                    }
                    
                }
                else
                {
                    Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Updating image 1.");

                    newBootImage = BootImage8603.Image1;
                    imageConfig = dataFlashConfig.BootImageConfig[0];
                    if (version.Major < 240 && version >= dataFlashConfig.BootImageConfig[1].ImageVersion)
                    {
                        Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Image 1 will be the new boot image.");

                        dataFlashConfig.BootImage = newBootImage;
                    }
                }
                Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => String.Format("Writing to Nand flash at offset {0}.", (int)imageConfig.OffsetInFlash));

                // The BootImage change above only sits in the in-memory configuration until Update
                // is called, so returning here leaves the stored boot choice unchanged.
                if (!WriteFromFile((int)imageConfig.OffsetInFlash, filePath))
                {
                    // A failed write leaves the boot configuration as it was.
                    return false;
                }

                Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Finished writing to Nand flash. Updating bootloader configuration.");

                imageConfig.Length = length;
                imageConfig.Crc = (uint)crc;
                imageConfig.ImageVersion = version;
                imageConfig.BuildNumber = buildNumber;
                // The new image starts with a boot count of zero.
                imageConfig.BootCount = 0;

                if (!dataFlashConfig.Update())
                {
                    // The image is written, but the boot configuration could not be stored.
                    return false;
                }
            }
            finally
            {
                // Runs on every exit, including false returns and exceptions, so the status is
                // always cleared and this message is logged even after a failure.
                Logger.LogDebugMessage(LoggerClassPrefixes.FirmwareUpdate, () => "Writing firmware complete.");

                StatusLed.ClearStatus(SystemStatus.FirmwareUpdating);
            }

            return true;
        }

        /// <summary>
        /// The offset must be block aligned because every block the write enters is erased first.
        /// Example: with 2048-byte sectors and 64 sectors per block, offset 262144 starts at sector
        /// 128, block 2. A bad block moves the data on to the next block, so the image can span
        /// more blocks than its length needs.
        /// </summary>
        public static bool WriteFromFile(int offset, string fileName)
        {
            if ((offset % (int)flashInfo.bytesPerBlock) != 0)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => string.Format("NandFlash.WriteFromFile must be block aligned!"));
                return false;
            }

            NandFlashReadWriteStructure nandFlashReadWriteStructure = new NandFlashReadWriteStructure();

            // The file is opened before the buffer is pinned, so a file that cannot be opened
            // leaves nothing pinned.
            FileStream fileStream = new FileStream(fileName, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            // One sector of data; it is pinned so the driver can use the address held in the
            // structure throughout the loop, and it is freed on every return path.
            byte[] buffer = new byte[(int)flashInfo.bytesPerSector];
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            nandFlashReadWriteStructure.bufferAddress = pinnedBuffer.AddrOfPinnedObject();

            int length = (int)fileStream.Length;

            // -1 matches no real block, so the first pass always checks and erases the starting
            // block.
            int blockId = -1;
            nandFlashReadWriteStructure.sectorNumber = (uint)(offset / flashInfo.bytesPerSector);
            while (length > 0)
            {
                int currentBlockId = (int)(nandFlashReadWriteStructure.sectorNumber / flashInfo.sectorsPerBlock);
                if (currentBlockId != blockId)
                {
                    blockId = currentBlockId;
                    int fIsBadBlock = 0;

                    if (NativeMethods.DeviceIoControl(driverHandle,
                        IOCTL_DISK_BADBLOCK, ref currentBlockId, Marshal.SizeOf(typeof(Int32)),
                        ref fIsBadBlock, Marshal.SizeOf(typeof(Int32)), IntPtr.Zero, IntPtr.Zero) == 0)
                    {
                        Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => "Failed to read if flash block is bad!");
                        pinnedBuffer.Free();
                        fileStream.Close();
                        fileStream.Dispose();
                        return false;
                    }

                    if (fIsBadBlock != 0)
                    {
                        // Since writing starts block aligned, adding one block's sectors lands on
                        // the start of the next block; no file data is consumed, so it goes into
                        // that next block instead.
                        nandFlashReadWriteStructure.sectorNumber += flashInfo.sectorsPerBlock;
                        continue;
                    }

                    // Erase the good block before its first sector is written; the output buffer
                    // size of 0 means nothing is read back.
                    if (NativeMethods.DeviceIoControl(driverHandle,
                        IOCTL_DISK_DELETE_BLOCK, ref currentBlockId, Marshal.SizeOf(typeof(Int32)), ref fIsBadBlock,
                        0, IntPtr.Zero, IntPtr.Zero) == 0)
                    {
                        Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => "Failed to erase flash block!");
                        pinnedBuffer.Free();
                        fileStream.Close();
                        fileStream.Dispose();
                        return false;
                    }
                }

                // When at most one sector remains, the rest of the file is read into the start of
                // the buffer and the loop ends after this write.
                if (length > flashInfo.bytesPerSector)
                {
                    fileStream.Read(buffer, 0, (int)flashInfo.bytesPerSector);
                    length -= (int)flashInfo.bytesPerSector;
                }
                else
                {
                    fileStream.Read(buffer, 0, length);
                    length = 0;
                }

                // The driver takes the target sector and the pinned buffer's address from the
                // structure.
                if (NativeMethods.DeviceIoControl(driverHandle,
                    IOCTL_DISK_WRITE_SECTOR,
                    ref nandFlashReadWriteStructure, Marshal.SizeOf(typeof(NandFlashReadWriteStructure)),
                    IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                {
                    Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => "Failed to write flash sector!");
                    pinnedBuffer.Free();
                    fileStream.Close();
                    fileStream.Dispose();
                    return false;
                }

                ++nandFlashReadWriteStructure.sectorNumber;
            }

            pinnedBuffer.Free();
            fileStream.Close();
            fileStream.Dispose();
            return true;
        }

        /// <summary>
        /// The file is created or truncated. The offset need not be aligned: with 2048-byte
        /// sectors, offset 5000 and length 3000 read sector 2, write 1144 bytes from position 904,
        /// then write 1856 bytes from sector 3.
        /// </summary>
        public static bool ReadToFile(int offset, int length, string fileName)
        {
            NandFlashReadWriteStructure nandFlashReadWriteStructure = new NandFlashReadWriteStructure();

            // The file is opened before the buffer is pinned, so a file that cannot be opened
            // leaves nothing pinned.
            FileStream fileStream = new FileStream(fileName, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
            byte[] buffer = new byte[(int)flashInfo.bytesPerSector];
            GCHandle pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            nandFlashReadWriteStructure.bufferAddress = pinnedBuffer.AddrOfPinnedObject();

            // -1 forces the bad-block check on the first sector read.
            int blockId = -1;
            nandFlashReadWriteStructure.sectorNumber = (uint)(offset / flashInfo.bytesPerSector);
            while (length > 0)
            {
                int currentBlockId = (int)(nandFlashReadWriteStructure.sectorNumber / flashInfo.sectorsPerBlock);
                if (currentBlockId != blockId)
                {
                    blockId = currentBlockId;
                    int fIsBadBlock = 0;

                    if (NativeMethods.DeviceIoControl(driverHandle,
                        IOCTL_DISK_BADBLOCK, ref currentBlockId, Marshal.SizeOf(typeof(Int32)),
                        ref fIsBadBlock, Marshal.SizeOf(typeof(Int32)), IntPtr.Zero, IntPtr.Zero) == 0)
                    {
                        Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => "Failed to read if flash block is bad!");
                        pinnedBuffer.Free();
                        fileStream.Close();
                        fileStream.Dispose();
                        return false;
                    }

                    if (fIsBadBlock != 0)
                    {
                        // Bad blocks are stepped over the same way WriteFromFile does, so data
                        // written there reads back in the same order.
                        nandFlashReadWriteStructure.sectorNumber += flashInfo.sectorsPerBlock;
                        continue;
                    }
                }

                if (NativeMethods.DeviceIoControl(driverHandle,
                    IOCTL_DISK_READ_SECTOR,
                    ref nandFlashReadWriteStructure, Marshal.SizeOf(typeof(NandFlashReadWriteStructure)),
                    IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) == 0)
                {
                    Logger.LogErrorMessage(LoggerClassPrefixes.NandFlash, () => "Failed to read flash sector!");
                    pinnedBuffer.Free();
                    fileStream.Close();
                    fileStream.Dispose();
                    return false;
                }

                // The byte offset only matters within the first sector; clearing it makes every
                // later sector start at buffer position 0.
                if (offset % flashInfo.bytesPerSector != 0)
                {
                    int skipBytes = offset % flashInfo.bytesPerSector;
                    int count = Math.Min(length, (int)flashInfo.bytesPerSector - skipBytes);
                    fileStream.Write(buffer, skipBytes, count);
                    length -= count;
                    offset = 0;
                }
                else
                {
                    if (length < flashInfo.bytesPerSector)
                    {
                        fileStream.Write(buffer, 0, length);
                        length = 0;
                    }
                    else
                    {
                        fileStream.Write(buffer, 0, (int)flashInfo.bytesPerSector);
                        length -= (int)flashInfo.bytesPerSector;
                    }
                }

                ++nandFlashReadWriteStructure.sectorNumber;
            }

            pinnedBuffer.Free();
            // Buffered bytes are flushed before the stream is closed.
            fileStream.Flush();
            fileStream.Close();
            fileStream.Dispose();
            return true;
        }
        #endregion
    }
}
