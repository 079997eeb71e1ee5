using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;
using Solrovia.Peripheral.Common.Utils;


namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Checks and mounts the restricted storage area, which lives on the store named "DSK1:". It
    /// keeps exactly one partition there and rebuilds it when the partition is missing, duplicated,
    /// damaged or not mounted transaction safe.
    /// </summary>
    public class StorageRestrictedRegion : StorageRegionCheckBase
    {
        public StorageRestrictedRegion(LogMessageDelegate logMessage, LogMessageLineDelegate logMessageLine)
            : base(logMessage, logMessageLine)
        {
        }

        /// <summary>
        /// <c>true</c> if succeeds checking the persisted store and partition and mounting it.
        /// </summary>
        public override bool CheckAndMount()
        {
            LogMessageLine("********************************** RestrictedRegion");
            
            LogMessage("Checking: ");
            
            // Get all installed stores
            List<StoreInfo> stores;
            if (GetStores(out stores) == false || stores == null)
                return false; // Unable to check the store that contains the restricted storage
            StoreInfo mainStore;
            int tries = 0;
            bool reiterate = true;
            // Each pass ensures one partition exists, re-reads the store and then verifies the
            // mounted volume. Any recovery step sets reiterate and starts a new pass from the top.
            while (reiterate == true)
            {
                // If the main store doesn't contain any partition, format and create new.
                reiterate = false;
                PartInfo tmpPartInfo;
                // Get the main store
                mainStore = stores.FirstOrDefault(item => item.szDeviceName == "DSK1:");
                // The name comparison is how a found store is told apart from the default value
                // FirstOrDefault returns when "DSK1:" is absent.
                if (mainStore.szDeviceName == "DSK1:")
                {
                    // If there are no more partitions in the main store, create one

                    bool createPart = false;

                    var parts = GetPartitions(mainStore.szDeviceName);
                    if (parts.Count == 0)
                    {
                        LogMessageLine("No partitions in restricted store. Will create one.");
                        createPart = true;
                    }
                    // if more than one partition is there... drop all
                    else if (parts.Count > 1)
                    {
                        LogMessageLine("Too many partitions in restricted store. All partition are deleted.");
                        // Several partitions are never repaired one by one. The store is emptied
                        // and a single new partition is created in this same pass.
                        if (DeletePartitionsFromStore(mainStore.szDeviceName) == false)
                        {
                            LogMessageLine("Unable to delete multiple partitions from restricted store. Contact support.");

                            return false;
                        }
                        else
                            createPart = true;
                    }
                    // Otherwise, do nothing.
                    else
                        LogMessageLine("Found one partition in restricted store.");
                    
                    // Try to create 1 partition within the restricted store
                    if (createPart == true)
                    {
                        // Marks that this pass has created and formatted a fresh partition. If the
                        // mounted volume still fails the first FAT, transaction-safe or second FAT
                        // check after that, the method stops with a fatal error instead of
                        // reformatting again, so a faulty device cannot loop forever.
                        tries = 1;
                        LogMessageLine("Recreating restricted storage...");

                        // Reload stores: a deletion since they were read has freed space.
                        if (GetStores(out stores) == false || stores == null)
                            return false; // Unable to check the store that contains the restricted storage
                        mainStore = stores.FirstOrDefault(item => item.szDeviceName == "DSK1:");

                        // Create partition
                        if (CreatePartition(mainStore.szDeviceName, mainStore.snBiggestPartCreatable) == false)
                        {
                            // Could not create new partition... this is a catastrophic failure
                            LogMessageLine("Fatal error: Unable to create restricted store partition. Contact support.");

                            return false;
                        }
                        else
                        {
                            // Format partition. Forcing drop of sectors just in case. This will force the FS to be exFAT.
                            if (FormatPartition(FatVersion.exFAT, true, mainStore.szDeviceName, "Part00", 2048) == false)
                            {
                                LogMessageLine("Fatal error: Unable to format restricted store partition. Contact support.");

                                return false;
                            }
                        }
                    }
                }
                else
                {
                    LogMessageLine("Fatal error: NAND driver not mounted. Contact support.");

                    return false;
                }

                // Reload stores
                if (GetStores(out stores) == false || stores == null)
                    return false; // Unable to check the store that contains the restricted storage
                // Get the main store
                mainStore = stores.FirstOrDefault(item => item.szDeviceName == "DSK1:");
                if (mainStore.szDeviceName == "DSK1:")
                {
                    // Get the partition in the restricted storage
                    var lstParts = GetPartitions(mainStore.szDeviceName);
                    // After the steps above the store must hold exactly one partition. Any other
                    // count here means those steps did not take effect.
                    if (lstParts.Count == 1)
                    {
                        tmpPartInfo = lstParts[0];
                        LogMessage("Scanning first FAT table on " + mainStore.szDeviceName + @"\" + tmpPartInfo.szPartitionName + ": ");
                        if (ScanPartition(mainStore.szDeviceName, tmpPartInfo.szPartitionName, ScanPartitionType.FirstFatTable))
                            LogMessageLine("OK");
                        else
                        {
                            LogMessageLine("Error");

                            // Start over
                            LogMessageLine("First FAT table appears to be corrupted. Dropping all partitions and starting again...");

                            // Same rule as the checks below: once this pass has formatted, a
                            // second failure is final.
                            if (tries == 1)
                            {
                                LogMessageLine("Fatal error: Restricted region was detected to be faulty, and one format did not allow to mount it. Contact support.");

                                return false;
                            }

                            if (DeletePartitionsFromStore(mainStore.szDeviceName) == false)
                            {
                                LogMessageLine("Unable to delete multiple partitions from restricted store for restoring the region. Contact support.");

                                return false;
                            }

                            // Check again
                            reiterate = true;

                            // Since reiterate is set, continue goes back to the outer loop
                            // condition and rebuilds the partition from scratch.
                            continue; // this will return the beginning of the block
                        }
                    }
                    else
                    {
                        LogMessageLine("Fatal error: Expected to find one partition on restricted store. Contact support.");

                        return false;
                    }
                }
                else
                {
                    LogMessageLine("Fatal error: Expected to find one restricted store. Contact support.");

                    return false;
                }

                // If we reach here, we know that there is an installed store (there's no more partitions)
                // but we need to check whether it's properly mounted.
                CEVolumeInfo restrictedRoot;
                bool polledBefore = false;
                LogMessage("Restricted storage volume info");
                // Polls until the volume is reported at \RestrictedRegion, because mounting can
                // finish after the partition is created; as for the SD card, up to 250 polls with
                // at least 1 ms of sleep each. Every exit from this loop is a return or a break.
                int nTimeout = 250;
                while (true)
                {
                    if (GetRootInfo(@"\RestrictedRegion", out restrictedRoot))
                    {
                        // Check the volume info for both restricted storage and persisted restricted storage is the same
                        // It must contain the CE_VOLUME_FLAG_STORE to mark the volume as part of a secondary store (our restricted storage), and
                        // CE_VOLUME_TRANSACTION_SAFE to mark it as transaction safe, and therefore, stable.
                        var flags = GetRootInfoFlags(restrictedRoot);

                        // Check for transaction safe persisted restricted storage
                        if (flags.Exists(f => f == CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE) == false ||
                            flags.Exists(f => f == CEVolumeInfoFlags.CE_VOLUME_TRANSACTION_SAFE) == false)
                        {
                            // A volume without the store flag is not backed by the flash store at
                            // all. Reformatting cannot fix that, so it is fatal whatever the value
                            // of tries.
                            if (flags.Exists(f => f == CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE) == false)
                            {
                                LogMessageLine(": Error");

                                // This is a HW failure... there's nothing we can do.
                                LogMessageLine("Fatal error: Expected to find restricted store on persisted device. Contact support.");

                                return false;
                            }
                            else if (tries == 1)
                            {
                                // Something really bad happened, and we have beem unable to fix the faulty storage
                                LogMessageLine("Fatal error: Restricted region was detected to be faulty, and one format did not allow to mount it. Contact support.");

                                return false;
                            }
                            else
                            {
                                LogMessageLine("Restricted store not in transaction safe mode. Reformatting store...");

                                // There are some persisted partitions.
                                // Drop all partitions in the main store (and reset the fat table).
                                // Compose block to check again. We may not fail twice.
                                if (DeletePartitionsFromStore(mainStore.szDeviceName) == false)
                                {
                                    LogMessageLine("Fatal error: Unable to delete restricted partition(s) from restricted store for restoring the region. Contact support.");

                                    return false;
                                }
                                // Reload store/partition/etc
                                reiterate = true;
                                // The break leaves only the polling loop. Because reiterate is
                                // true, the outer loop runs again.
                                break; // this will return the beginning of the while loop
                            }
                        }
                        else
                        {
                            LogMessageLine(": OK, Partition is transaction safe.");

                            // Scan the sector map for exFAT corruption... 
                            LogMessage("Scanning second FAT table for " + mainStore.szDeviceName + @"\" + tmpPartInfo.szPartitionName + ": ");
                            if (ScanPartition(mainStore.szDeviceName, tmpPartInfo.szPartitionName, ScanPartitionType.SecondFatTable))
                            {
                                LogMessageLine("OK");
                                PrintPartitionInfo(mainStore, tmpPartInfo, restrictedRoot);
                                // Uses the same root path that is polled above.
                                CleanScanDiskFiles(@"\RestrictedRegion");

                                // reiterate is still false here, so both loops end and the method
                                // returns true.
                                break; // this will end the checks and return true.
                            }
                            else
                            {
                                LogMessageLine("Error");

                                LogMessageLine("Second FAT table appears to be corrupted. Dropping all partitions and starting again...");

                                // Same rule as the transaction-safe check: once this pass has
                                // formatted, a second failure is final.
                                if (tries == 1)
                                {
                                    LogMessageLine("Fatal error: Restricted region was detected to be faulty, and one format did not allow to mount it. Contact support.");

                                    return false;
                                }
                                else
                                {
                                    if (DeletePartitionsFromStore(mainStore.szDeviceName) == false)
                                    {
                                        LogMessageLine("Unable to delete multiple partitions from restricted store for restoring the region. Contact support.");

                                        return false;
                                    }
                                    
                                    // Reload store/partition/etc
                                    reiterate = true;
                                    // The break leaves the polling loop. With reiterate set, the
                                    // outer loop deletes nothing more and starts the rebuild.
                                    break; // this will return the beginning of the while loop
                                }
                            }
                        }
                    }
                    else
                    {
                        // polledBefore is false only on the first poll, so the waiting message is logged
                        // once no matter how long the wait lasts.
                        if (polledBefore == false)
                        {
                            LogMessageLine("...");
                            LogMessageLine("Waiting for restricted region volume...");
                        }
                        if (--nTimeout == 0)
                        {
                            LogMessageLine("Fatal error: Restricted region volume not found. Contact support.");

                            return false;
                        }
                    }

                    // Gives up the processor between polls, so the mount can proceed while this
                    // thread waits.
                    Thread.Sleep(1);

                    polledBefore = true;
                }
            } // While reiterate

            // Reached only through the break after the second FAT scan succeeds.
            return true; // Region ready
        }
    }
}
