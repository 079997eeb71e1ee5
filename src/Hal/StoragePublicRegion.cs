using System.Collections.Generic;
using Solrovia.Peripheral.Common.Utils;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// The public storage area, on the store named "DSK2:" and mounted at \PublicRegion, where the
    /// logs go. It holds one FAT32 partition, which is rebuilt when it is missing, duplicated or
    /// fails its FAT scan.
    /// </summary>
    public class StoragePublicRegion : StorageRegionCheckBase
    {
        private const string StoreName = "DSK2:";
        private const string PartitionName = "Part00";
        private const int ClusterSize = 4096;

        public StoragePublicRegion(LogMessageDelegate logMessage, LogMessageLineDelegate logMessageLine)
            : base(logMessage, logMessageLine)
        {
        }

        /// <summary>
        /// Dismounts the public store, so nothing holds it while the restricted region is repaired.
        /// </summary>
        public bool Unmount()
        {
            return DismountStore(StoreName);
        }

        /// <summary>
        /// Scans and mounts the partition, rebuilding it first when needed, and checks that the
        /// volume is up.
        /// </summary>
        public override bool CheckAndMount()
        {
            LogMessageLine("********************************** PublicRegion");

            List<PartInfo> parts = GetPartitions(StoreName);
            if (parts.Count == 1)
            {
                LogMessage("Scanning first FAT table on " + StoreName + @"\" + parts[0].szPartitionName + ": ");
                if (ScanPartition(StoreName, parts[0].szPartitionName, ScanPartitionType.FirstFatTable))
                {
                    LogMessageLine("OK");
                    return volumeMounted();
                }
                LogMessageLine("Error");
            }

            LogMessageLine("Recreating public storage...");
            if (parts.Count > 0 && !DeletePartitionsFromStore(StoreName))
            {
                LogMessageLine("Fatal error: Unable to delete the public store partitions.");
                return false;
            }
            List<StoreInfo> stores;
            if (!GetStores(out stores))
            {
                return false;
            }
            StoreInfo store = stores.FirstOrDefault(item => item.szDeviceName == StoreName);
            if (store.szDeviceName != StoreName ||
                !CreatePartition(StoreName, store.snBiggestPartCreatable) ||
                !FormatPartition(FatVersion.FAT32, false, StoreName, PartitionName, ClusterSize))
            {
                LogMessageLine("Fatal error: Unable to create the public store partition.");
                return false;
            }
            return volumeMounted();
        }

        private bool volumeMounted()
        {
            CEVolumeInfo info;
            return GetRootInfo(@"\PublicRegion", out info) && IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE);
        }
    }
}
