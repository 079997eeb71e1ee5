// Stand-in for Windows CE's storage manager (coredll: stores, partitions, mount, volume info) and
// the board's three stores: DSK1: (NAND, the restricted region), DSK2: (the public region) and SHC5:
// (the SD card). Kept in memory; the structures go through the caller's buffers as on the device.
namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public static class NativeStorageManager
    {
        internal class PartitionState
        {
            public string Name;
            public ulong Sectors;
            public bool Mounted;
            public bool Formatted;
            public uint FatVersion;
            public uint NumFats;
            public uint ClusterSize;
            public bool TransactionSafe;
            public bool[] FatConsistent = { true, true };
        }

        internal class StoreState
        {
            public string DeviceName;
            public string Root;
            public ulong Sectors;
            public readonly List<PartitionState> Partitions = new List<PartitionState>();
        }

        private class FindState
        {
            public object[] Items;
            public int Next;
        }

        private const uint BytesPerSector = 512;

        internal static readonly List<StoreState> Stores = new List<StoreState>();

        /// <summary>
        /// Each store with one good partition, formatted as the HAL formats it, and mounted.
        /// Called by Board.Reset with Board.Sync held.
        /// </summary>
        internal static void ResetStores()
        {
            Stores.Clear();
            Stores.Add(store("DSK1:", @"\RestrictedRegion", 262144, (uint)FatVersion.exFAT, 2, 2048, true));
            Stores.Add(store("DSK2:", @"\PublicRegion", 262144, (uint)FatVersion.FAT32, 1, 4096, false));
            Stores.Add(store("SHC5:", @"\SDRegion", 1048576, (uint)FatVersion.FAT32, 1, 4096, false));
        }

        private static StoreState store(string deviceName, string root, ulong sectors, uint fatVersion, uint numFats, uint clusterSize, bool transactionSafe)
        {
            StoreState state = new StoreState { DeviceName = deviceName, Root = root, Sectors = sectors };
            state.Partitions.Add(new PartitionState
            {
                Name = "Part00", Sectors = sectors, Mounted = true, Formatted = true, FatVersion = fatVersion,
                NumFats = numFats, ClusterSize = clusterSize, TransactionSafe = transactionSafe
            });
            return state;
        }

        internal static StoreState FindStore(string deviceName)
        {
            return Stores.Find(s => s.DeviceName == deviceName);
        }

        private static StoreState storeOf(IntPtr handle)
        {
            return NativeMethods.GetHandle(handle) as StoreState;
        }

        private static PartitionState partitionOf(IntPtr handle)
        {
            return NativeMethods.GetHandle(handle) as PartitionState;
        }

        private static StoreInfo storeInfo(StoreState state)
        {
            ulong used = 0;
            foreach (PartitionState partition in state.Partitions)
            {
                used += partition.Sectors;
            }
            ulong free = used > state.Sectors ? 0 : state.Sectors - used;
            // Every store reports 512-byte sectors whatever its device. The real storage manager
            // reports the disk's own sector size.
            return new StoreInfo
            {
                cbSize = (uint)Marshal.SizeOf(typeof(StoreInfo)),
                szDeviceName = state.DeviceName,
                szStoreName = state.DeviceName,
                dwBytesPerSector = BytesPerSector,
                snNumSectors = state.Sectors,
                snFreeSectors = free,
                snBiggestPartCreatable = free,
                dwPartitionCount = (uint)state.Partitions.Count
            };
        }

        private static PartInfo partInfo(PartitionState partition)
        {
            return new PartInfo
            {
                cbSize = (uint)Marshal.SizeOf(typeof(PartInfo)),
                szPartitionName = partition.Name,
                szFileSys = partition.Formatted ? "FATFS" : "",
                snNumSectors = partition.Sectors,
                dwAttributes = partition.Mounted ? (uint)PartitionAttributes.Mounted : 0
            };
        }

        private static IntPtr findFirst(object[] items, IntPtr buffer)
        {
            if (items.Length == 0)
            {
                return new IntPtr(-1);
            }
            // The caller's cbSize is not checked, and the whole structure is written over the
            // buffer. The real FindFirstStore and FindFirstPartition require cbSize to be set to
            // the structure's size beforehand.
            write(items[0], buffer);
            return NativeMethods.AddHandle(new FindState { Items = items, Next = 1 });
        }

        private static bool findNext(IntPtr hSearch, IntPtr buffer)
        {
            FindState find = NativeMethods.GetHandle(hSearch) as FindState;
            if (find == null || find.Next >= find.Items.Length)
            {
                return false;
            }
            write(find.Items[find.Next++], buffer);
            return true;
        }

        private static void write(object item, IntPtr buffer)
        {
            if (item is StoreState)
            {
                Marshal.StructureToPtr(storeInfo((StoreState)item), buffer, false);
            }
            else
            {
                Marshal.StructureToPtr(partInfo((PartitionState)item), buffer, false);
            }
        }

        public static IntPtr FindFirstStore(IntPtr pStoreInfo)
        {
            lock (Board.Sync)
            {
                return findFirst(Stores.ToArray(), pStoreInfo);
            }
        }

        public static bool FindNextStore(IntPtr hSearch, IntPtr pStoreInfo)
        {
            lock (Board.Sync)
            {
                return findNext(hSearch, pStoreInfo);
            }
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            return NativeMethods.RemoveHandle(hObject);
        }

        public static IntPtr OpenStore(string szDeviceName)
        {
            lock (Board.Sync)
            {
                StoreState state = FindStore(szDeviceName);
                return state == null ? new IntPtr(-1) : NativeMethods.AddHandle(state);
            }
        }

        /// <summary>
        /// Erases the store's partition table.
        /// </summary>
        public static bool FormatStore(IntPtr hStore)
        {
            lock (Board.Sync)
            {
                StoreState state = storeOf(hStore);
                if (state == null || state.Partitions.Exists(p => p.Mounted))
                {
                    return false;
                }
                state.Partitions.Clear();
                return true;
            }
        }

        /// <summary>
        /// A new partition, neither formatted nor mounted. A size of 0, or more than is free, takes
        /// all the free space.
        /// </summary>
        public static bool CreatePartition(IntPtr hStore, string szPartitionName, ulong snNumSectors)
        {
            lock (Board.Sync)
            {
                StoreState state = storeOf(hStore);
                if (state == null || state.Partitions.Exists(p => p.Name == szPartitionName))
                {
                    return false;
                }
                ulong free = storeInfo(state).snBiggestPartCreatable;
                if (free == 0)
                {
                    return false;
                }
                state.Partitions.Add(new PartitionState { Name = szPartitionName, Sectors = (snNumSectors == 0 || snNumSectors > free) ? free : snNumSectors });
                return true;
            }
        }

        public static bool DismountStore(IntPtr hStore)
        {
            lock (Board.Sync)
            {
                StoreState state = storeOf(hStore);
                if (state == null)
                {
                    return false;
                }
                state.Partitions.ForEach(p => p.Mounted = false);
                return true;
            }
        }

        public static IntPtr FindFirstPartition(IntPtr hStore, IntPtr pPartInfo)
        {
            lock (Board.Sync)
            {
                StoreState state = storeOf(hStore);
                return state == null ? new IntPtr(-1) : findFirst(state.Partitions.ToArray(), pPartInfo);
            }
        }

        public static bool FindNextPartition(IntPtr hSearch, IntPtr pPartInfo)
        {
            lock (Board.Sync)
            {
                return findNext(hSearch, pPartInfo);
            }
        }

        public static bool DeletePartition(IntPtr hStore, string szPartitionName)
        {
            lock (Board.Sync)
            {
                StoreState state = storeOf(hStore);
                return state != null && state.Partitions.RemoveAll(p => p.Name == szPartitionName && !p.Mounted) == 1;
            }
        }

        public static IntPtr OpenPartition(IntPtr hStore, string szPartitionName)
        {
            lock (Board.Sync)
            {
                StoreState state = storeOf(hStore);
                PartitionState partition = state == null ? null : state.Partitions.Find(p => p.Name == szPartitionName);
                return partition == null ? new IntPtr(-1) : NativeMethods.AddHandle(partition);
            }
        }

        public static bool GetPartitionInfo(IntPtr hPartition, IntPtr pPartInfo)
        {
            lock (Board.Sync)
            {
                PartitionState partition = partitionOf(hPartition);
                if (partition == null)
                {
                    return false;
                }
                Marshal.StructureToPtr(partInfo(partition), pPartInfo, false);
                return true;
            }
        }

        public static bool DismountPartition(IntPtr hPartition)
        {
            lock (Board.Sync)
            {
                PartitionState partition = partitionOf(hPartition);
                if (partition == null || !partition.Mounted)
                {
                    return false;
                }
                partition.Mounted = false;
                return true;
            }
        }

        /// <summary>
        /// Only a formatted partition mounts.
        /// </summary>
        public static bool MountPartition(IntPtr hPartition)
        {
            lock (Board.Sync)
            {
                PartitionState partition = partitionOf(hPartition);
                if (partition == null || !partition.Formatted || partition.Mounted)
                {
                    return false;
                }
                partition.Mounted = true;
                return true;
            }
        }

        /// <summary>
        /// The volume at a root: the first partition of the store mounted there. Every such volume
        /// is on a store; it is transaction safe when formatted TFAT; its block is the cluster.
        /// </summary>
        public static bool CeGetVolumeInfo(string pszRootPath, CEVolumeInfoLevel level, IntPtr lpVolumeInfo)
        {
            lock (Board.Sync)
            {
                // Only a path exactly equal to a store's root is found, and level is ignored. The
                // real CeGetVolumeInfo accepts a path to any file or directory on the volume.
                StoreState state = Stores.Find(s => s.Root == pszRootPath);
                if (state == null || state.Partitions.Count == 0 || !state.Partitions[0].Mounted)
                {
                    return false;
                }
                PartitionState partition = state.Partitions[0];
                CEVolumeInfo info = new CEVolumeInfo
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(CEVolumeInfo)),
                    dwFlags = (uint)CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE | (partition.TransactionSafe ? (uint)CEVolumeInfoFlags.CE_VOLUME_TRANSACTION_SAFE : 0),
                    dwBlockSize = partition.ClusterSize,
                    szStoreName = state.DeviceName,
                    szPartitionName = partition.Name
                };
                Marshal.StructureToPtr(info, lpVolumeInfo, false);
                return true;
            }
        }
    }

    /// <summary>
    /// Stand-in for CE's FAT utilities (fatutil.dll): format and scan a dismounted partition.
    /// </summary>
    public static class NativeFatUtilities
    {
        /// <summary>
        /// Formats as the FormatParams ask; 0 is success.
        /// </summary>
        public static uint FormatVolumeEx(IntPtr hPartition, IntPtr pFormatParams)
        {
            FormatParams parameters = (FormatParams)Marshal.PtrToStructure(pFormatParams, typeof(FormatParams));
            lock (Board.Sync)
            {
                NativeStorageManager.PartitionState partition = NativeMethods.GetHandle(hPartition) as NativeStorageManager.PartitionState;
                if (partition == null || partition.Mounted)
                {
                    return 1;
                }
                partition.Formatted = true;
                partition.FatVersion = parameters.fo.dwFatVersion;
                partition.NumFats = parameters.fo.dwNumFats;
                partition.ClusterSize = parameters.fo.dwClusSize;
                partition.TransactionSafe = (parameters.fo.dwFlags & (uint)FatUtilitiesFlags.FATUTIL_FORMAT_TFAT) != 0;
                partition.FatConsistent = new bool[] { true, true };
                parameters.fr.dwNumFats = parameters.fo.dwNumFats;
                parameters.fr.dwFatVersion = parameters.fo.dwFatVersion;
            }
            Marshal.StructureToPtr(parameters, pFormatParams, false);
            return 0;
        }

        /// <summary>
        /// Scans the FAT the options name and reports whether it is consistent; 0 is success.
        /// </summary>
        public static uint ScanVolumeEx(IntPtr hPartition, IntPtr pScanParams)
        {
            ScanParams parameters = (ScanParams)Marshal.PtrToStructure(pScanParams, typeof(ScanParams));
            lock (Board.Sync)
            {
                NativeStorageManager.PartitionState partition = NativeMethods.GetHandle(hPartition) as NativeStorageManager.PartitionState;
                uint fat = parameters.so.dwFatToUse;
                if (partition == null || partition.Mounted || !partition.Formatted || fat < 1 || fat > 2)
                {
                    return 1;
                }
                if (Board.FailingFatScans > 0)
                {
                    Board.FailingFatScans--;
                    return 1;
                }
                parameters.sr.dwFatVersion = partition.FatVersion;
                parameters.sr.fConsistentFats = partition.FatConsistent[fat - 1];
                parameters.sr.fErrorNotFixed = !partition.FatConsistent[fat - 1];
            }
            Marshal.StructureToPtr(parameters, pScanParams, false);
            return 0;
        }
    }
}
