/*
 * Wraps native storage-manager and FAT-utility calls in an abstract base class; concrete checkers
 * implement CheckAndMount. Most helpers open their own store or partition handle by name and fill
 * an unmanaged buffer with a struct whose cbSize is set. They then call the native function, copy
 * the result back into a managed struct, and free the buffer and close handles in finally blocks.
 * Most helpers report failure as false or as an empty list, and log exceptions through the
 * LogMessageLine delegate rather than rethrowing. The helpers share no state besides the two
 * logging delegates and the dispose flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Handles are compared against -1, which the native calls return when opening or finding
    /// fails. Each helper opens and closes its own handles, so any helper can be called on its own
    /// in any order.
    /// </summary>
    public abstract class StorageRegionCheckBase : IDisposable
    {
        public delegate void LogMessageDelegate(string message);
        /// <summary>
        /// The second delegate is the one the helpers here invoke for every message, including
        /// exception text.
        /// </summary>
        public delegate void LogMessageLineDelegate(string message);

        protected LogMessageDelegate LogMessage;
        protected LogMessageLineDelegate LogMessageLine;

        /// <summary>
        /// Set by the first Dispose call so that later calls return at once.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Each concrete checker supplies this as its entry point; the base class itself never
        /// calls it.
        /// </summary>
        public abstract bool CheckAndMount();

        /// <summary>
        /// Neither delegate is checked for null. The catch blocks and PrintPartitionInfo invoke
        /// LogMessageLine directly, so callers must pass a usable delegate.
        /// </summary>
        protected StorageRegionCheckBase(LogMessageDelegate logMessage, LogMessageLineDelegate logMessageLine)
        {
            // Stored as given and shared by every helper for the life of the object.
            this.LogMessage = logMessage;
            this.LogMessageLine = logMessageLine;
        }

        /// <summary>
        /// Removes the scandisk files.
        /// </summary>
        /// <param name="mountDirectory">Mnt directory.</param>
        protected void CleanScanDiskFiles(string mountDirectory)
        {
            // Deletes only files matching *.CHK directly inside mountDirectory; subdirectories are
            // not searched. A single try wraps both the listing and the loop. Any exception, such
            // as a missing directory or a locked file, is swallowed and stops the remaining
            // deletions.
            try
            {
                string[] files = Directory.GetFiles(mountDirectory, "*.CHK");
                foreach (string file in files)
                {
                    // Deletion is permanent and unlogged, so the caller gets no signal of how many
                    // files went.
                    File.Delete(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the size info.
        /// </summary>
        /// <param name="store">Store.</param>
        /// <param name="partition">Partition.</param>
        /// <param name="volumeInfo">Volume info.</param>
        protected void PrintPartitionInfo(StoreInfo store, PartInfo partition, CEVolumeInfo volumeInfo)
        {
            // Only LogMessageLine is called here, with no try block, so a throwing delegate
            // propagates to the caller.
            LogMessageLine("Number of sectors: " + partition.snNumSectors);
            LogMessageLine("Bytes per sector: " + store.dwBytesPerSector);
            LogMessageLine("Block size: " + volumeInfo.dwBlockSize);
            // Total bytes are divided by 1048576 (1024 × 1024) with integer division, so the size
            // is truncated. For example, 1,000,000 sectors at 512 bytes give 512,000,000 bytes,
            // which logs as 488 MB rather than 488.28.
            ulong sizeInMB = ((partition.snNumSectors * store.dwBytesPerSector) / 1048576);
            LogMessageLine("Size: " + sizeInMB + "MB");
        }

        /// <summary>
        /// Gets the stores.
        /// </summary>
        /// <returns>The stores.</returns>
        /// <param name="resultList">Result list.</param>
        protected bool GetStores(out List<StoreInfo> resultList)
        {
            // The list is created before any native call, so the out parameter always holds a
            // list, possibly empty.
            resultList = new List<StoreInfo>();

            try
            {
                // -1 is the "no handle" value the native find functions return, and it is used
                // here as the starting value too.
                IntPtr findStoreHandle = new IntPtr(-1);
                // cbSize must equal the marshalled size of StoreInfo; it is written into the
                // buffer so the native side receives it on the first call.
                StoreInfo storeInfo = new StoreInfo
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(StoreInfo))
                };
                // One unmanaged buffer is reused for FindFirstStore and every FindNextStore call;
                // the finally block frees it on all paths.
                IntPtr lpsiPointer = Marshal.AllocHGlobal(Marshal.SizeOf(storeInfo));

                try
                {
                    Marshal.StructureToPtr(storeInfo, lpsiPointer, false);

                    // Find First Store.
                    findStoreHandle = NativeStorageManager.FindFirstStore(lpsiPointer);
                    // A -1 handle means no store was found, and the method returns false with an
                    // empty list.
                    if (findStoreHandle.ToInt32() != -1)
                    {
                        do
                        {
                            // Each pass copies the buffer into a new StoreInfo before
                            // FindNextStore overwrites it, so the list holds one distinct entry
                            // per store.
                            storeInfo = (StoreInfo)Marshal.PtrToStructure(lpsiPointer, typeof(StoreInfo));
                            resultList.Add(storeInfo);
                        }
                        while (NativeStorageManager.FindNextStore(findStoreHandle, lpsiPointer));

                        // The find handle is closed only after the loop ends normally, when
                        // FindNextStore returns false.
                        NativeStorageManager.CloseHandle(findStoreHandle);

                        // True means at least one store was enumerated.
                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    // After this log the method falls through to the final return false. Entries
                    // added before the exception stay in the list, because only the outer catch
                    // clears it.
                    LogMessageLine("GetStores error: " + e.ToString());
                }
                finally
                {
                    Marshal.FreeHGlobal(lpsiPointer);
                }
            }
            catch
            {
                // The outer catch covers failures before the inner try, such as the size
                // calculation or allocation. Here the list is cleared so the caller sees an empty
                // result with false.
                if (resultList != null)
                {
                    resultList.Clear();
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the partition TFAT.
        /// </summary>
        /// <returns><c>true</c>, if TF fat partition was created, <c>false</c> otherwise.</returns>
        /// <param name="storeName">Store name.</param>
        /// <param name="biggestPartCreatable">Biggest part creatable.</param>
        protected bool CreatePartition(string storeName, ulong biggestPartCreatable)
        {
            // Starts at -1 so the finally block skips CloseHandle when OpenStore was never reached
            // or failed.
            IntPtr hStore = new IntPtr(-1);
            try
            {
                // The handle stays open across both native calls and is closed once in finally on
                // every path, including early returns.
                hStore = NativeStorageManager.OpenStore(storeName);
                if (hStore.ToInt32() != -1)
                {
                    // Format The Store
                    if (!NativeStorageManager.FormatStore(hStore))
                    {
                        return false;
                    }

                    // Create Partition
                    if (!NativeStorageManager.CreatePartition(hStore, "Part00", biggestPartCreatable))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // True only when the store opened, was formatted and the partition was created.
                return true;
            }
            catch (Exception e)
            {
                LogMessageLine("CreateTFatPartition error: " + e.ToString());
                // Exceptions are logged and reported as false; the finally block still closes any
                // open store handle.
                return false;
            }
            finally
            {
                // Skips the close when OpenStore returned -1, so an invalid handle is never passed
                // to CloseHandle.
                if (hStore.ToInt32() != -1)
                    NativeStorageManager.CloseHandle(hStore);
            }
        }

        /// <summary>
        /// Dismounts the store.
        /// </summary>
        /// <returns><c>true</c>, if store was dismounted, <c>false</c> otherwise.</returns>
        /// <param name="storeName">Store name.</param>
        protected bool DismountStore(string storeName)
        {
            // Same open, act, close pattern as CreatePartition, with the single action being a
            // store dismount.
            IntPtr hStore = new IntPtr(-1);
            try
            {
                // Open Store Handle
                hStore = NativeStorageManager.OpenStore(storeName);
                // A -1 handle from OpenStore returns false without any dismount attempt.
                if (hStore.ToInt32() != -1)
                {
                    // Dismount it
                    if (!NativeStorageManager.DismountStore(hStore))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // True only when both the open and the dismount succeeded.
                return true;
            }
            catch (Exception e)
            {
                LogMessageLine("FormatStore error: " + e.ToString());
                return false;
            }
            finally
            {
                // Runs after every return above, so the store handle opened in the try is always
                // released.
                if (hStore.ToInt32() != -1)
                    NativeStorageManager.CloseHandle(hStore);
            }
        }

        /// <summary>
        /// Formats the store.
        /// </summary>
        /// <returns><c>true</c>, if store was formated, <c>false</c> otherwise.</returns>
        /// <param name="storeName">Store name.</param>
        protected bool FormatStore(string storeName)
        {
            // Same open, act, close pattern as DismountStore, with FormatStore as the single
            // native action on the opened handle.
            IntPtr hStore = new IntPtr(-1);
            try
            {
                // Open Store Handle
                hStore = NativeStorageManager.OpenStore(storeName);
                // Open failure (-1) returns false directly and the finally block then skips
                // CloseHandle.
                if (hStore.ToInt32() != -1)
                {
                    // Format It
                    if (!NativeStorageManager.FormatStore(hStore))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogMessageLine("FormatStore error: " + e.ToString());
                return false;
            }
            finally
            {
                // Closes the handle on both the success and failure paths once OpenStore produced
                // a valid value.
                if (hStore.ToInt32() != -1)
                    NativeStorageManager.CloseHandle(hStore);
            }
        }

        /// <summary>
        /// Deletes the partitions from store.
        /// </summary>
        /// <returns><c>true</c>, if all store's partitions were deletedds, <c>false</c> otherwise.</returns>
        /// <param name="storeName">Store name.</param>
        protected bool DeletePartitionsFromStore(string storeName)
        {
            // Dismounts the store, then deletes every partition it enumerates, stopping at the
            // first delete that fails. A store with no partitions returns false, because
            // FindFirstPartition returns -1.
            try
            {
                IntPtr findPartitionHandle = new IntPtr(-1);
                IntPtr hStore = new IntPtr(-1);
                // cbSize is set before marshalling so the native enumeration receives the struct
                // size in the buffer.
                PartInfo partInfo = new PartInfo
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(PartInfo))
                };

                hStore = NativeStorageManager.OpenStore(storeName);
                // When OpenStore fails, nothing was allocated or opened, so the else branch
                // returns false without cleanup.
                if (hStore.ToInt32() != -1)
                {
                    // Dismount The Store
                    if (!NativeStorageManager.DismountStore(hStore))
                    {
                        // This close is explicit because the finally that also closes hStore only
                        // covers code after the buffer allocation below.
                        NativeStorageManager.CloseHandle(hStore);
                        return false;
                    }

                    // From here on the outer finally frees this buffer and closes hStore together,
                    // so no later path closes them by hand.
                    IntPtr lppiPointer = Marshal.AllocHGlobal(Marshal.SizeOf(partInfo));

                    try
                    {
                        Marshal.StructureToPtr(partInfo, lppiPointer, false);

                        // Find First Partition.
                        findPartitionHandle = NativeStorageManager.FindFirstPartition(hStore, lppiPointer);
                        // A -1 find handle means the store has no partitions, which is reported as
                        // false.
                        if (findPartitionHandle.ToInt32() != -1)
                        {
                            try
                            {
                                // Clear
                                do
                                {
                                    // Each pass reads the partition name from the shared buffer
                                    // before DeletePartition and FindNextPartition reuse it.
                                    partInfo = (PartInfo)Marshal.PtrToStructure(lppiPointer, typeof(PartInfo));
                                    // Partitions are deleted while the enumeration handle is still
                                    // open. The first failure returns false, leaving any later
                                    // partitions in place and earlier ones already deleted.
                                    if (!NativeStorageManager.DeletePartition(hStore, partInfo.szPartitionName))
                                    {
                                        return false;
                                    }
                                }
                                while (NativeStorageManager.FindNextPartition(findPartitionHandle, lppiPointer));
                            }
                            catch(Exception e)
                            {
                                LogMessageLine("DeletePartitionsFromStore error (during iteration): " + e.ToString());
                                // The inner finally still closes the find handle, and the outer
                                // finally frees the buffer and closes the store.
                                return false;
                            }
                            finally
                            {
                                // Runs on normal loop exit, early return and exception alike, so
                                // the find handle is closed before the store handle.
                                NativeStorageManager.CloseHandle(findPartitionHandle);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        // The buffer is freed before the store handle is closed; both run on every
                        // path after allocation.
                        Marshal.FreeHGlobal(lppiPointer);
                        NativeStorageManager.CloseHandle(hStore);
                    }
                }
                else
                {
                    return false;
                }

                // Reached only after the loop ended because FindNextPartition returned false, so
                // every enumerated partition was deleted.
                return true;
            }
            catch (Exception e)
            {
                LogMessageLine("DeletePartitionsFromStore error: " + e.ToString());
                // Covers failures outside the inner try blocks, such as in OpenStore or
                // DismountStore, which are logged and reported as false.
                return false;
            }
        }

        /// <summary>
        /// Gets the store partitions.
        /// </summary>
        /// <returns>The partitions.</returns>
        /// <param name="storeName">Store name.</param>
        protected List<PartInfo> GetPartitions(string storeName)
        {
            // The list is the only result. It is empty when the store cannot be opened, has no
            // partitions, or an exception occurs, so callers cannot tell these cases apart.
            List<PartInfo> resultList = new List<PartInfo>();

            try
            {
                IntPtr findStorePartitionHandle = new IntPtr(-1);
                IntPtr hStore = new IntPtr(-1);
                PartInfo partInfo = new PartInfo
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(PartInfo))
                };

                // Open Store Handle
                hStore = NativeStorageManager.OpenStore(storeName);
                // If OpenStore returns -1, nothing else runs and the empty list is returned.
                if (hStore.ToInt32() != -1)
                {
                    try
                    {
                        // One buffer serves FindFirstPartition and each FindNextPartition call;
                        // the finally below frees it on every path.
                        IntPtr lppiPointer = Marshal.AllocHGlobal(Marshal.SizeOf(partInfo));

                        try
                        {
                            Marshal.StructureToPtr(partInfo, lppiPointer, false);

                            // Find First Partition.
                            findStorePartitionHandle = NativeStorageManager.FindFirstPartition(hStore, lppiPointer);
                            // A -1 find handle means no partitions, and the empty list is returned
                            // after the finally blocks free the buffer and close the store.
                            if (findStorePartitionHandle.ToInt32() != -1)
                            {
                                do
                                {
                                    // Copies the buffer into a new PartInfo each pass so the next
                                    // native call cannot change entries already in the list.
                                    partInfo = (PartInfo)Marshal.PtrToStructure(lppiPointer, typeof(PartInfo));
                                    resultList.Add(partInfo);
                                }
                                while (NativeStorageManager.FindNextPartition(findStorePartitionHandle, lppiPointer));

                                // Closed only when enumeration finishes normally; the store handle
                                // is closed separately by the outer finally.
                                NativeStorageManager.CloseHandle(findStorePartitionHandle);
                            }
                            else
                            {
                                return resultList;
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(lppiPointer);
                        }
                    }
                    finally
                    {
                        NativeStorageManager.CloseHandle(hStore);
                    }
                }
            }
            catch (Exception e)
            {
                LogMessageLine("GetPartitions error: " + e.ToString());
                // Cleared so that a failure partway through enumeration never returns a partial
                // list.
                resultList.Clear();
            }

            return resultList;
        }
        /// <summary>
        /// Formats the partition TFAT.
        /// </summary>
        /// <returns><c>true</c>, if partition as TF at was formated, <c>false</c> otherwise.</returns>
        /// <param name="transactionSafe">Transaction safe.</param>
        /// <param name="storeName">Store name.</param>
        /// <param name="partName">Part name.</param>
        /// <param name="clusterSize">Cluster size.</param>
        /// <param name="fatVersion">FAT format</param>
        protected bool FormatPartition(FatVersion fatVersion, bool transactionSafe, string storeName, string partName, int clusterSize)
        {
            // Opens the store and partition by name, dismounts the partition if it is mounted,
            // formats it with the given FAT version and cluster size, then mounts it again. It
            // returns true only if every step succeeds; a failed OpenStore or OpenPartition falls
            // through to the final return false.
            try
            {
                IntPtr hStore = new IntPtr(-1);
                IntPtr hPart = new IntPtr(-1);

                // Open Store Handle
                hStore = NativeStorageManager.OpenStore(storeName);
                if (hStore.ToInt32() != -1)
                {
                    try
                    {
                        // Open Partition Handle
                        hPart = NativeStorageManager.OpenPartition(hStore, partName);
                        // A -1 partition handle skips the whole body, closes the store handle and
                        // returns false at the end.
                        if (hPart.ToInt32() != -1)
                        {
                            try
                            {
                                // Check if mounted, if so include the dismount flag
                                PartInfo partInfo = new PartInfo
                                {
                                    cbSize = (uint)Marshal.SizeOf(typeof(PartInfo))
                                };
                                // This buffer only lives long enough to read the partition
                                // attributes; it is freed before formatting starts.
                                IntPtr lppiPointer = Marshal.AllocHGlobal(Marshal.SizeOf(partInfo));
                                try
                                {
                                    Marshal.StructureToPtr(partInfo, lppiPointer, false);
                                    // If the partition info cannot be read, the method gives up
                                    // before touching the partition.
                                    if (!NativeStorageManager.GetPartitionInfo(hPart, lppiPointer))
                                    {
                                        return false;
                                    }
                                    partInfo = (PartInfo)Marshal.PtrToStructure(lppiPointer, typeof(PartInfo));
                                }
                                finally
                                {
                                    Marshal.FreeHGlobal(lppiPointer);
                                }

                                // Dismounts only when the Mounted bit is set; an unmounted
                                // partition goes straight to formatting.
                                if ((partInfo.dwAttributes & (uint)PartitionAttributes.Mounted) != 0)
                                {
                                    // Dismount Partition
                                    if (!NativeStorageManager.DismountPartition(hPart))
                                    {
                                        return false;
                                    }
                                }

                                // Format Partition
                                FormatParams formatParams = new FormatParams();
                                // The format request is built in managed memory and then copied
                                // into an unmanaged buffer for FormatVolumeEx.
                                formatParams.cbSize = (uint)Marshal.SizeOf(typeof(FormatParams));
                                // The FatVersion value is cast straight to the native version
                                // field, so its numeric values must match what FormatVolumeEx
                                // expects.
                                formatParams.fo.dwFatVersion = (uint)fatVersion;
                                formatParams.fo.dwClusSize = (uint)clusterSize;
                                formatParams.fo.dwRootEntries = 512; // Maximum Number of Root Entries
                                // Flags start at zero and the exFAT and transaction-safe bits are
                                // ORed in independently. For example, exFAT with transactionSafe
                                // true sets both bits and two FATs.
                                formatParams.fo.dwFlags = 0;
                                if (fatVersion == FatVersion.exFAT)
                                {
                                    formatParams.fo.dwFlags |= (uint)FatUtilitiesFlags.FATUTIL_FORMAT_EXFAT;
                                }
                                // Transaction-safe formatting sets the TFAT flag together with two
                                // FAT tables; otherwise one FAT table is used.
                                if (transactionSafe == true)
                                {
                                    formatParams.fo.dwFlags |= (uint)FatUtilitiesFlags.FATUTIL_FORMAT_TFAT;
                                    formatParams.fo.dwNumFats = 2;
                                }
                                else
                                {
                                    formatParams.fo.dwNumFats = 1; // Number of FAT Tables is 1
                                }
                                // No progress or message callbacks are passed, so the format runs
                                // without reporting back.
                                formatParams.pfnProgress = IntPtr.Zero;
                                formatParams.pfnMessage = IntPtr.Zero;

                                IntPtr formatParamsPointer = Marshal.AllocHGlobal(Marshal.SizeOf(formatParams));
                                try
                                {
                                    Marshal.StructureToPtr(formatParams, formatParamsPointer, false);
                                    // A return value of 0 is treated as success; any other value
                                    // returns false and leaves the partition unmounted.
                                    uint ret = NativeFatUtilities.FormatVolumeEx(hPart, formatParamsPointer);
                                    if (ret != 0)
                                    {
                                        return false;
                                    }

                                    formatParams = (FormatParams)Marshal.PtrToStructure(formatParamsPointer, typeof(FormatParams));

                                    // Mount Partition
                                    if (!NativeStorageManager.MountPartition(hPart))
                                    {
                                        return false;
                                    }

                                    return true;
                                }
                                finally
                                {
                                    // Frees the format buffer on success, failure and exception,
                                    // before the partition and store handles are closed by the
                                    // outer finally blocks.
                                    Marshal.FreeHGlobal(formatParamsPointer);
                                }
                            }
                            finally
                            {
                                // The partition handle is closed before the store handle it was
                                // opened from.
                                NativeStorageManager.CloseHandle(hPart);
                            }
                        }
                    }
                    finally
                    {
                        NativeStorageManager.CloseHandle(hStore);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from any step are logged and reported as false after all finally
                // blocks have released the handles and buffers.
                LogMessageLine("FormatPartitionAsTFAT error: " + e.ToString());
                return false;
            }

            return false;
        }

        /// <summary>
        /// Determines whether flag is contained in partition info.
        /// </summary>
        /// <returns><c>true</c> if is partition attribute the specified part attr; otherwise, <c>false</c>.</returns>
        /// <param name="part">Part.</param>
        /// <param name="attr">Attribute.</param>
        protected static bool IsPartitionAttribute(PartInfo part, PartitionAttributes attr)
        {
            // True only if every bit of attr is set in dwAttributes. For example, attributes 0x5
            // with attr 0x4 gives true, with attr 0x6 gives false, and an attr of 0 always gives
            // true.
            return ((part.dwAttributes & (uint)attr) == (uint)attr);
        }

        /// <summary>
        /// Scans the partition.
        /// </summary>
        /// <returns><c>true</c>, if partition was scanned, <c>false</c> otherwise.</returns>
        /// <param name="storeName">Store name.</param>
        /// <param name="partName">Part name.</param>
        /// <param name="fats">Fats to scan.</param>
        protected bool ScanPartition(string storeName, string partName, ScanPartitionType fats)
        {
            // Stays false unless the final mount succeeds, so any failure before or at the mount
            // makes the method return false.
            bool isScanned = false;
            IntPtr hStore = new IntPtr(-1);
            IntPtr hPart = new IntPtr(-1);
            // Pointers start at -1 so the finally block can tell which were allocated: -1 is not
            // greater than 0, so unallocated ones are never freed.
            IntPtr lpiPointer = new IntPtr(-1);
            IntPtr scanParamsFat1Pointer = new IntPtr(-1);
            IntPtr scanParamsFat2Pointer = new IntPtr(-1);

            try
            {
                // Open Store Handle
                hStore = NativeStorageManager.OpenStore(storeName);
                // Unlike the other helpers, this one treats both -1 and 0 as a failed open.
                if (hStore.ToInt32() != -1 && hStore.ToInt32() != 0)
                {
                    // Open Partition Handle
                    hPart = NativeStorageManager.OpenPartition(hStore, partName);
                    if (hPart.ToInt32() != -1 && hPart.ToInt32() != 0)
                    {
                        // Get The File System Type
                        PartInfo partInfo = new PartInfo
                        {
                            cbSize = (uint)Marshal.SizeOf(typeof(PartInfo))
                        };
                        // This buffer is freed only in the outer finally, not right after use.
                        lpiPointer = Marshal.AllocHGlobal(Marshal.SizeOf(partInfo));
                        Marshal.StructureToPtr(partInfo, lpiPointer, false);
                        if (NativeStorageManager.GetPartitionInfo(hPart, lpiPointer))
                        {
                            // Starts false and becomes true only if the partition is already
                            // unmounted or the dismount succeeds.
                            bool result = false;
                            partInfo = (PartInfo)Marshal.PtrToStructure(lpiPointer, typeof(PartInfo));

                            // A mounted partition must be dismounted before scanning; if that
                            // dismount fails, no scan runs and the partition is not remounted.
                            if ((partInfo.dwAttributes & (uint)PartitionAttributes.Mounted) != 0)
                            {
                                // Dismount Partition
                                result = NativeStorageManager.DismountPartition(hPart);
                            }
                            else
                            {
                                result = true;
                            }

                            if (result)
                            {
                                // FAT 1 is scanned for FirstFatTable or BothFatTables. For
                                // SecondFatTable this block is skipped and result stays true from
                                // the dismount step.
                                if (fats == ScanPartitionType.BothFatTables || fats == ScanPartitionType.FirstFatTable)
                                {
                                    // Scan FAT 1
                                    ScanParams scanParamsFat1 = new ScanParams();
                                    scanParamsFat1.cbSize = (uint)Marshal.SizeOf(typeof(ScanParams));
                                    // dwFatToUse selects which FAT copy the scan reads, 1 here and
                                    // 2 in the second scan.
                                    scanParamsFat1.so.dwFatToUse = 1;
                                    scanParamsFat1.so.dwFlags = 0;
                                    scanParamsFat1.hevCancel = IntPtr.Zero;
                                    scanParamsFat1.pfnProgress = IntPtr.Zero;
                                    scanParamsFat1.pfnMessage = IntPtr.Zero;
                                    scanParamsFat1Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(scanParamsFat1));
                                    Marshal.StructureToPtr(scanParamsFat1, scanParamsFat1Pointer, false);
                                    // A scan passes only if ScanVolumeEx returns 0, the FATs are
                                    // reported consistent, and no error was left unfixed; anything
                                    // else sets result to false.
                                    if (NativeFatUtilities.ScanVolumeEx(hPart, scanParamsFat1Pointer) == 0)
                                    {
                                        scanParamsFat1 = (ScanParams)Marshal.PtrToStructure(scanParamsFat1Pointer, typeof(ScanParams));
                                        if (scanParamsFat1.sr.fConsistentFats == true && scanParamsFat1.sr.fErrorNotFixed == false)
                                        {
                                            result = true;
                                        }
                                        else
                                        {
                                            result = false;
                                        }
                                    }
                                    else
                                    {
                                        result = false;
                                    }
                                }

                                // The partition is remounted afterwards whatever the scan results
                                // were, as long as the dismount step succeeded; isScanned is set
                                // from that mount and the scan results.
                                if (result)
                                {
                                    // The FAT 2 scan runs only if everything before it passed. For
                                    // BothFatTables, a FAT 1 failure skips this scan.
                                    if (fats == ScanPartitionType.BothFatTables || fats == ScanPartitionType.SecondFatTable)
                                    {
                                        // Scan FAT 2
                                        ScanParams scanParamsFat2 = new ScanParams();
                                        scanParamsFat2.cbSize = (uint)Marshal.SizeOf(typeof(ScanParams));
                                        scanParamsFat2.so.dwFatToUse = 2;
                                        scanParamsFat2.so.dwFlags = 0;
                                        scanParamsFat2.hevCancel = IntPtr.Zero;
                                        scanParamsFat2.pfnProgress = IntPtr.Zero;
                                        scanParamsFat2.pfnMessage = IntPtr.Zero;
                                        scanParamsFat2Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(scanParamsFat2));
                                        Marshal.StructureToPtr(scanParamsFat2, scanParamsFat2Pointer, false);
                                        // Uses the same pass rule as FAT 1; with BothFatTables,
                                        // result is true only if both scans pass.
                                        if (NativeFatUtilities.ScanVolumeEx(hPart, scanParamsFat2Pointer) == 0)
                                        {
                                            scanParamsFat2 = (ScanParams)Marshal.PtrToStructure(scanParamsFat2Pointer, typeof(ScanParams));
                                            if (scanParamsFat2.sr.fConsistentFats == true && scanParamsFat2.sr.fErrorNotFixed == false)
                                            {
                                                result = true;
                                            }
                                            else
                                            {
                                                result = false;
                                            }
                                        }
                                        else
                                        {
                                            result = false;
                                        }
                                    }
                                }

                                // Mount Partition
                                if (NativeStorageManager.MountPartition(hPart))
                                {
                                    // A mount failure leaves isScanned false even when every scan
                                    // passed.
                                    isScanned = result;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and the method returns false; the finally block still
                // releases whatever was allocated or opened.
                LogMessageLine("ScanPartition error: " + e.ToString());
            }
            finally
            {
                // Each resource is released only when its value is above 0, which skips both the
                // -1 start value and a 0 handle. Buffers are freed first, then the partition
                // handle, then the store handle.
                if (scanParamsFat2Pointer.ToInt64() > 0)
                    Marshal.FreeHGlobal(scanParamsFat2Pointer);
                if (scanParamsFat1Pointer.ToInt64() > 0)
                    Marshal.FreeHGlobal(scanParamsFat1Pointer);
                if (lpiPointer.ToInt64() > 0)
                    Marshal.FreeHGlobal(lpiPointer);
                if (hPart.ToInt32() > 0)
                    NativeStorageManager.CloseHandle(hPart);
                if (hStore.ToInt32() > 0)
                    NativeStorageManager.CloseHandle(hStore);
            }

            return isScanned;
        }

        /// <summary>
        /// Gets the root info.
        /// </summary>
        /// <returns><c>true</c>, if root info was gotten, <c>false</c> otherwise.</returns>
        /// <param name="rootPath">Root path.</param>
        /// <param name="info">Info.</param>
        protected bool GetRootInfo(string rootPath, out CEVolumeInfo info)
        {
            // Reads the standard volume information for a path through CeGetVolumeInfo. The out
            // parameter is always assigned: the real data on success, or a blank CEVolumeInfo with
            // zero sizes, attributes and flags and empty names on failure or exception.
            try
            {
                CEVolumeInfo volumeInfo = new CEVolumeInfo();
                // The struct is marshalled into this buffer before the call, and the finally frees
                // it on every path.
                IntPtr volumeInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(volumeInfo));

                try
                {
                    Marshal.StructureToPtr(volumeInfo, volumeInfoPtr, false);
                    bool success = NativeStorageManager.CeGetVolumeInfo(rootPath,
                                                                        CEVolumeInfoLevel.CeVolumeInfoLevelStandard,
                                                                        volumeInfoPtr);
                    if (success)
                    {
                        // Only on success is the native result copied back into the out parameter.
                        info = (CEVolumeInfo)Marshal.PtrToStructure(volumeInfoPtr, typeof(CEVolumeInfo));
                        return true;
                    }
                    else
                    {
                        // The blank value lets callers read fields such as szStoreName without a
                        // null check after a false return.
                        info = new CEVolumeInfo();
                        info.cbSize = 0;
                        info.dwAttributes = 0;
                        info.dwFlags = 0;
                        info.szPartitionName = "";
                        info.szStoreName = "";
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(volumeInfoPtr);
                }
            }
            catch (Exception e)
            {
                LogMessageLine("GetRootInfo error: " + e.ToString());

                // Same blank value as the failure branch, so a caller sees the same shape whether
                // the native call failed or threw.
                info = new CEVolumeInfo();
                info.cbSize = 0;
                info.dwAttributes = 0;
                info.dwFlags = 0;
                info.szPartitionName = "";
                info.szStoreName = "";
                return false;
            }
        }

        /// <summary>
        /// Determines whether root info contains flag.
        /// </summary>
        /// <returns><c>true</c> if is root info flag the specified info; otherwise, <c>false</c>.</returns>
        /// <param name="info">Info.</param>
        /// <param name="attr">Attribute.</param>
        protected static bool IsRootInfoFlag(CEVolumeInfo info, CEVolumeInfoFlags attr)
        {
            // Same all-bits test as IsPartitionAttribute, applied to dwFlags; an attr of 0 always
            // counts as present.
            return ((info.dwFlags & (uint)attr) == (uint)attr);
        }

        /// <summary>
        /// Gets the root info.
        /// </summary>
        /// <returns>The flags.</returns>
        /// <param name="info">Information.</param>
        protected static List<CEVolumeInfoFlags> GetRootInfoFlags(CEVolumeInfo info)
        {
            // Tests nine known flags in a fixed order, so the list order follows these checks and
            // not the bit order. Unlisted bits in dwFlags are ignored.
            List<CEVolumeInfoFlags> list = new List<CEVolumeInfoFlags>();

            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_64BIT_FILES_SUPPORTED))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_64BIT_FILES_SUPPORTED);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_FILE_SECURITY_SUPPORTED))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_FILE_SECURITY_SUPPORTED);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_LOCKFILE_SUPPORTED))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_LOCKFILE_SUPPORTED);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_NETWORK))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_NETWORK);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_RAMFS))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_RAMFS);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_STORE);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_TRANSACT_WRITE))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_TRANSACT_WRITE);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_FLAG_WFSC_SUPPORTED))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_FLAG_WFSC_SUPPORTED);
            }
            if (IsRootInfoFlag(info, CEVolumeInfoFlags.CE_VOLUME_TRANSACTION_SAFE))
            {
                list.Add(CEVolumeInfoFlags.CE_VOLUME_TRANSACTION_SAFE);
            }

            // An empty list means none of the nine checked flags were set, including the blank
            // CEVolumeInfo from a failed GetRootInfo.
            return list;
        }

        /// <summary>
        /// The base class holds no unmanaged resources between calls, so this only records
        /// disposal. Overrides can release their own resources and call this base method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (disposed)
                return;

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after Dispose(true) so any finalizer a subclass adds is skipped once cleanup
            // has run.
            GC.SuppressFinalize(this);
        }
    }
}
