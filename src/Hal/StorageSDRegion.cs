/*
 * Brings the SD card store named "SHC5:" up as a single FAT32 partition with 4096-byte blocks,
 * mounted at "\SDRegion". The constructor opens a named event, and CheckAndMount waits on it
 * before each pass over the store. A pass recreates the partition when there are none, more than
 * one, or a leftover scan marker directory. It then scans the first FAT table and polls the volume
 * info until the mount appears. A first-FAT fault or a wrong block size on a store not yet rebuilt
 * in this call deletes the partitions and starts another pass; after a rebuild, such a fault ends
 * the call unmounted, and the store is then dismounted.
 */
using System;
using System.Collections.Generic;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Common.Utils;
using System.IO;
using System.Threading;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Class related to the SD region.
    /// </summary>
    public class StorageSDRegion : StorageRegionCheckBase
    {
        /// <summary>
        /// Used both as the cluster size when formatting and as the value the mounted volume's
        /// dwBlockSize must match; a mismatch counts as a bad format.
        /// </summary>
        public const int BlockSize = 4096;
        public const FatVersion FatType = FatVersion.FAT32;

        #region initialization

        /// <summary>
        /// Name of an existing named event; the constructor only opens it and never creates it.
        /// </summary>
        private const string SdHostControllerInitDoneEventName = "IO8603_SDHC_INIT_DONE";

        /// <summary>
        /// Stays IntPtr.Zero when the event cannot be opened; CheckAndMount then logs a critical
        /// error and goes on without waiting.
        /// </summary>
        private IntPtr sdhcInitDoneEvent = IntPtr.Zero;

        /// <summary>
        /// Initializes the SD Region class.
        /// </summary>
        /// <param name="logMessage">Log callback</param>
        /// <param name="logMessageLine">LogLine callback</param>
        /// <seealso cref="StorageRegionCheckBase(LogMessageDelegate, LogMessageLineDelegate)"/>
        public StorageSDRegion(LogMessageDelegate logMessage, LogMessageLineDelegate logMessageLine)
            : base(logMessage, logMessageLine)
        {
            // Opens the event once for the object's lifetime, so every pass of CheckAndMount waits
            // on the same handle.
            sdhcInitDoneEvent = NativeMethods.OpenEvent(0x1F0003, false, SdHostControllerInitDoneEventName);
        }
        
        #endregion

        #region CheckAndMount

        /// <summary>
        /// Checks and mounts the SD Region.
        /// </summary>
        /// <returns>Always <c>true</c>; failures are logged.</returns>
        /// <seealso cref="StorageRegionCheckBase.CheckAndMount"/>
        public override bool CheckAndMount()
        {
            LogMessageLine("********************************** SDRegion");
            LogMessage("Checking: ");

            CEVolumeInfo info;
            List<StoreInfo> lstStores;
            List<PartInfo> lstParts;
            PartInfo rootPartInfo;

            StoreInfo storeInfo;

            // mounted becomes true only after the volume check passes; it alone decides whether
            // the store is dismounted at the end.
            bool mounted = false;
            bool checkAgain = true;
            // Set to 1 once this call has rebuilt the store, so a later fault in the same call
            // ends it instead of rebuilding again.
            int RetryCount = 0;

            // The loop runs again only when checkAgain is set back to true after the partitions
            // were deleted. Each new pass waits on the event again and starts from an empty store,
            // so the store is created from scratch.
            while (checkAgain)
            {
                if (sdhcInitDoneEvent != IntPtr.Zero)
                    {
                        LogMessageLine("Waiting on SDHC Initialization Done Event!");
                        // uint.MaxValue is the infinite timeout, so this blocks until the event is
                        // signaled, with no upper bound.
                        NativeMethods.WaitForSingleObject(sdhcInitDoneEvent, uint.MaxValue);
                        LogMessageLine("Done waiting on SDHC Initialization Done Event!");
                    }
                    else
                    {
                        LogMessageLine("CRITICAL ERROR: Failed to open SDHC Initialization Done Event!");
                    }
                
                LogMessageLine("SD card store initialization complete - wait on SDHCInitDoneEvent successful.");

                // Cleared at the top so that any break or normal end of the pass stops the outer
                // loop; only the two fault paths set it again.
                checkAgain = false;

                // A break here skips straight to removing the marker and, since nothing was
                // mounted, dismounting the store.
                if (!GetStores(out lstStores) || null == lstStores)
                {
                    break;
                }

                // Placeholder only; it is replaced by the one found partition before it is
                // printed.
                rootPartInfo = new PartInfo
                {
                    snNumSectors = 0
                };

                storeInfo = lstStores.FirstOrDefault(item => item.szDeviceName == "SHC5:");

                // Rechecked because a lookup with no matching store does not give "SHC5:" back,
                // and the pass then stops.
                if (storeInfo.szDeviceName != "SHC5:")
                {
                    break;
                }

                bool bShallCreateStore = false;

                // The count drives the choice: 0 means create, more than 1 means delete everything
                // and create, exactly 1 means keep it unless the scan marker says otherwise.
                lstParts = GetPartitions(storeInfo.szDeviceName);

                if (lstParts.Count == 0)
                {
                    LogMessageLine("No partitions in SD card store.");
                    bShallCreateStore = true;
                }
                else if (lstParts.Count > 1)
                {
                    LogMessageLine("Too many partitions in SD card store.");

                    // Clean up and remove all partitions from the store.
                    if (!DeletePartitionsFromStore(storeInfo.szDeviceName))
                    {
                        LogMessageLine("Unable to delete multiple partitions from SD card store.");
                        break;
                    }
                    bShallCreateStore = true;
                }
                else
                {
                    LogMessageLine("Found one partition in SD card store.");
                    bShallCreateStore = false;
                }

                //
                // A leftover scan marker means the previous scan did not finish,
                // so the storage is recreated.
                //
                if (!bShallCreateStore && Directory.Exists("\\RestrictedRegion\\SDCardScanInProgress"))
                {
                    LogMessageLine("SD Card Scan was attempted but took too long.");
                    if (!DeletePartitionsFromStore(storeInfo.szDeviceName))
                    {
                        LogMessageLine("Unable to delete the partition from SD card store.");
                        break;
                    }
                    bShallCreateStore = true;
                }

                if (bShallCreateStore)
                {
                    // Recording the rebuild here means that if the first pass itself recreated the
                    // store, any later fault stops at once.
                    RetryCount = 1;
                    LogMessageLine("Recreating SD card storage...");

                    // The store is read again, as a deletion above has freed space;
                    // snBiggestPartCreatable makes the single partition use all the space the
                    // store can give.
                    if (!GetStores(out lstStores) || null == lstStores)
                    {
                        break;
                    }
                    // The store is looked up again because the delete above changes the space it
                    // reports.
                    storeInfo = lstStores.FirstOrDefault(item => item.szDeviceName == "SHC5:");

                    if (!CreatePartition(storeInfo.szDeviceName, storeInfo.snBiggestPartCreatable))
                    {
                        LogMessageLine("Fatal error: Unable to create SD card partition.");
                        break;
                    }

                    // The partition is formatted as FAT32 with BlockSize-byte clusters under the
                    // name "Part00".
                    if (!FormatPartition(FatVersion.FAT32, false, storeInfo.szDeviceName, "Part00", BlockSize))
                    {
                        LogMessageLine("Fatal error: Unable to format SD card partition.");
                        break;
                    }
                }

                // After either path the store is read again to confirm that exactly one partition
                // now exists before it is scanned.
                if (!GetStores(out lstStores) || null == lstStores)
                {
                    break;
                }

                storeInfo = lstStores.FirstOrDefault(item => item.szDeviceName == "SHC5:");

                if (storeInfo.szDeviceName != "SHC5:")
                {
                    break;
                }
                lstParts = GetPartitions(storeInfo.szDeviceName);
                if (lstParts.Count != 1)
                {
                    LogMessageLine("Fatal error: Expected to find one partition on SD card.");
                    break;
                }

                //
                // Mark the scan as in progress.
                //
                if (!Solrovia.Peripheral.Common.DirectoryExtensions.Recreate("\\RestrictedRegion\\SDCardScanInProgress"))
                {
                    // A failure is only logged; the scan still runs, but an interruption would
                    // then go unnoticed on the next call.
                    LogMessageLine("Failed to set SD Card state.");
                }

                rootPartInfo = lstParts[0];
                LogMessage("Scanning first FAT table on " + storeInfo.szDeviceName + "\\" + rootPartInfo.szPartitionName + ": ");

                // Only the first FAT table is scanned; a failure here is treated as corruption.
                if (ScanPartition(storeInfo.szDeviceName, rootPartInfo.szPartitionName, ScanPartitionType.FirstFatTable))
                {
                    LogMessageLine("OK");
                }
                else if (RetryCount != 1)
                {
                    // Reached only when this call has not rebuilt the store yet, so one rebuild is
                    // allowed.
                    LogMessageLine("Error");
                    LogMessageLine("First FAT table appears to be corrupted. Dropping all partitions and starting again...");
                    if (!DeletePartitionsFromStore(storeInfo.szDeviceName))
                    {
                        LogMessageLine("Unable to delete multiple partitions from SD Card store for restoring the region.");
                        break;
                    }
                    // The next pass waits on the event again, finds no partitions, recreates them
                    // and sets RetryCount, so a second corruption ends the call.
                    checkAgain = true;
                    continue;
                }
                else
                {
                    LogMessageLine("Error. SD card was detected to be faulty, and one format did not allow to mount it.");
                    checkAgain = false;
                    break;
                }

                // Up to 250 polls with a 1 ms sleep after each failed one. The count is
                // decremented first, so progress lines appear on failing polls that leave it at
                // 200, 100 and 0.
                int nTimeout = 250;
                LogMessage("SD card storage volume info");
                while (nTimeout > 0)
                {
                    --nTimeout;

                    if (GetRootInfo("\\SDRegion", out info))
                    {
                        var flags = GetRootInfoFlags(info);
                        // The mount point counts only if its info carries the store flag;
                        // otherwise the volume is treated as missing.
                        if (!flags.Exists(f => f == CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE))
                        {
                            LogMessageLine(": Error. SD card volume not found.");
                            break;
                        }

                        // For example, a card formatted with 512-byte clusters reports 512 instead
                        // of 4096 and is rebuilt once or, after a rebuild, rejected.
                        if (info.dwBlockSize != BlockSize)
                        {
                            if (RetryCount != 1)
                            {
                                LogMessageLine(": Error.");
                                LogMessageLine(string.Format(
                                    "Block size on SD card should be {0} but is formated with {1}. Dropping all partitions and starting again...",
                                    BlockSize, info.dwBlockSize));
                                if (!DeletePartitionsFromStore(storeInfo.szDeviceName))
                                {
                                    LogMessageLine("Unable to delete multiple partitions from SD Card store for restoring the region.");
                                    break;
                                }
                                checkAgain = true;
                                // This only leaves the polling loop. checkAgain being true makes
                                // the outer while start another pass.
                                break;
                            }
                            else
                            {
                                LogMessageLine("Error. SD card was detected to be incorrectly formated.");
                                break;
                            }
                        }
                        LogMessageLine(": OK");
                        PrintPartitionInfo(storeInfo, rootPartInfo, info);
                        // Scan leftovers on the volume are removed only after a successful mount.
                        CleanScanDiskFiles("\\SDRegion");
                        // The break leaves the poll loop, and checkAgain is still false, so the
                        // outer loop ends too.
                        mounted = true;
                        break;
                    }
                    else if ((nTimeout % 100) == 0)
                    {
                        LogMessageLine("...");
                        LogMessageLine("Waiting for SD card region volume...");
                    }
                    Thread.Sleep(1);
                }

            }
            //
            // Clear the scan marker.
            //
            Solrovia.Peripheral.Common.DirectoryExtensions.Delete("\\RestrictedRegion\\SDCardScanInProgress");

            // The marker directory has just been deleted on every exit from the loop, so the next
            // call sees it again only if this one stopped before reaching here.
            if (!mounted)
            {
                // Any exception from dismounting is swallowed so that the method still finishes
                // with its log line and return value.
                try { DismountStore("SHC5:"); }
                catch { }

                LogMessageLine("SD card not detected.");
            }
            // The result never reports failure; callers learn the outcome only from the log.
            return true;
        }
        #endregion

    }
}
