// Stand-in for the 8603 board and Windows CE: the state of the board's devices, kept in memory.
// NativeMethods, NativeStorageManager, NativeFatUtilities and NativeIpHelper (this folder) answer the
// HAL's calls from this state; tests set and read it through the members below. For a run by hand,
// BoardFolder feeds board events from the folder named by SOLROVIA_BOARD and keeps the data flash and
// the EEPROM there in files (loaded at start, written through), as the board keeps them over a restart.
namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Solrovia.Peripheral.Common;

    /// <summary>
    /// The board's state. Every member takes Sync, so the HAL's threads and a test see one state.
    /// </summary>
    public static class Board
    {
        public static readonly object Sync = new object();

        /// <summary>
        /// The named events the drivers signal, with the reset mode the HAL's use implies.
        /// SDHC init done is manual-reset and signalled: the SD controller is up.
        /// </summary>
        internal static readonly Dictionary<string, EventWaitHandle> NamedEvents = new Dictionary<string, EventWaitHandle>
        {
            { "IO8603_CRI_DATA_DOOR_1", new AutoResetEvent(false) },
            { "IO8603_CRI_DATA_DOOR_2", new AutoResetEvent(false) },
            { "IO8603_USB_CONNECT_STATUS", new AutoResetEvent(false) },
            { "IO8603_RESET_BUTTON", new AutoResetEvent(false) },
            { "IO8603_ONE_TOUCH_BUTTON", new AutoResetEvent(false) },
            { "IO8603_SDHC_INIT_DONE", new ManualResetEvent(true) },
        };

        // GPIO, per port: input levels and output latch (bit n = pin n); every latch value written.
        internal static readonly uint[] GpioInputs = new uint[3];
        internal static readonly uint[] GpioLatch = new uint[3];
        internal static readonly List<uint>[] GpioHistory = { new List<uint>(), new List<uint>(), new List<uint>() };

        // ADC counts by (device, channel).
        internal static readonly Dictionary<uint, int> AdcCounts = new Dictionary<uint, int>();

        // I2C: EEPROM at 0x56 (16-bit addresses), the port expanders (registers input, output,
        // polarity, configuration), and the expansion cards' replies by slot.
        internal static readonly byte[] Eeprom = new byte[32768];
        internal static readonly Dictionary<int, byte[]> Expanders = new Dictionary<int, byte[]>();
        internal static readonly byte[][] CardIdentity = new byte[4][];
        internal static readonly byte[][] CardStatus = new byte[4][];
        internal static readonly List<byte[]>[] CardCommands = { new List<byte[]>(), new List<byte[]>(), new List<byte[]>(), new List<byte[]>() };
        internal static int FailingTransfers;

        // FAT scans still to fail, whatever the partition holds.
        internal static int FailingFatScans;

        // Data flash (AT45DB081: 4096 pages of 264 bytes, the page size DegradedMemoryAgent lays its
        // records out in) behind SPI1 chip select 0.
        internal const int DataFlashPageSize = 264;
        internal static readonly byte[] DataFlashBytes = new byte[4096 * DataFlashPageSize];

        // NAND behind DSK1: geometry, bad blocks and the written sectors (unwritten reads 0xFF).
        internal const ushort NandBytesPerSector = 2048;
        internal const ushort NandSectorsPerBlock = 64;
        internal const uint NandBlocks = 256;
        internal static readonly HashSet<int> NandBadBlocks = new HashSet<int>();
        internal static readonly Dictionary<uint, byte[]> NandSectors = new Dictionary<uint, byte[]>();
        internal static bool NandFailWrites;

        // Card reads waiting in the card-reader interface, per door.
        internal static readonly Queue<CriStructure>[] CriQueues = { new Queue<CriStructure>(), new Queue<CriStructure>() };

        // The USB function driver's IOCTLs, in order; active device-manager devices.
        internal static readonly List<uint> UsbCalls = new List<uint>();
        internal static readonly HashSet<string> ActiveDevices = new HashSet<string>();

        /// <summary>
        /// The clock as last set through SetSystemTime (UTC); null until it is set. The host's
        /// clock is left alone.
        /// </summary>
        public static DateTime? SystemTime;

        // Where the bootloader's block says the two NAND images are (blocks 8 and 128).
        internal const uint Image1Offset = 8u * NandBytesPerSector * NandSectorsPerBlock;
        internal const uint Image2Offset = 128u * NandBytesPerSector * NandSectorsPerBlock;

        // The network adapter the IP helper reports.
        internal static string IpAddress, SubnetMask, Gateway;
        internal static string[] DnsServers;

        static Board()
        {
            Reset();
            BoardFolder.Load(BoardFolder.DataFlashFile, DataFlashBytes);
            BoardFolder.Load(BoardFolder.EepromFile, Eeprom);
            BoardFolder.Start();
        }

        /// <summary>
        /// Puts the board back to its state at power-up: inputs at rest, outputs off, empty queues,
        /// memories erased, storage good and mounted. Named events and open handles stay.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                // DIP switches are active low with pull-ups, so at rest their pins read high.
                GpioInputs[(int)GpioPort.LocalIo] = 1u << 31;
                GpioInputs[(int)GpioPort.Output] = 1u << 8;
                GpioInputs[(int)GpioPort.PortC] = 0;
                for (int i = 0; i < 3; i++)
                {
                    GpioLatch[i] = 0;
                    GpioHistory[i].Clear();
                }
                AdcCounts.Clear();
                for (uint channel = 0; channel < 16; channel++)
                {
                    // An input point at rest reads its closed band.
                    AdcCounts[key(AdcDevice.ControllerPrimary, (int)channel)] = 250;
                }
                Array.Clear(Eeprom, 0, Eeprom.Length);
                Expanders.Clear();
                foreach (IOExpanderDevice device in Enum.GetValues(typeof(IOExpanderDevice)))
                {
                    Expanders[(int)device] = new byte[] { 0, 0, 0, 0xFF };
                }
                // Board version 1, fitted for RS485.
                Expanders[(int)IOExpanderDevice.Solrovia8454][0] = 0x80;
                for (int slot = 0; slot < 4; slot++)
                {
                    CardIdentity[slot] = null;
                    CardStatus[slot] = null;
                    CardCommands[slot].Clear();
                }
                FailingTransfers = 0;
                for (int i = 0; i < DataFlashBytes.Length; i++)
                {
                    DataFlashBytes[i] = 0xFF;
                }
                // The bootloader's block at the start of page 0 (DataFlashConfig's layout):
                // bootloader 1.0, booting image 1; images 1 and 2, version 1.0, in their NAND areas.
                DataFlashConfig bootBlock = new DataFlashConfig();
                bootBlock.BootloaderVersion = new FirmwareVersion(1, 0);
                bootBlock.BootImage = BootImage8603.Image1;
                bootBlock.BootImageConfig[0].OffsetInFlash = Image1Offset;
                bootBlock.BootImageConfig[0].ImageVersion = new FirmwareVersion(1, 0);
                bootBlock.BootImageConfig[1].OffsetInFlash = Image2Offset;
                bootBlock.BootImageConfig[1].ImageVersion = new FirmwareVersion(1, 0);
                bootBlock.Update();
                Array.Copy(bootBlock.GetBytes(), DataFlashBytes, bootBlock.GetBytes().Length);
                SystemTime = null;
                NandBadBlocks.Clear();
                NandSectors.Clear();
                NandFailWrites = false;
                CriQueues[0].Clear();
                CriQueues[1].Clear();
                UsbCalls.Clear();
                ActiveDevices.Clear();
                IpAddress = "127.0.0.1";
                SubnetMask = "255.0.0.0";
                Gateway = "127.0.0.1";
                DnsServers = new string[] { "127.0.0.1" };
                FailingFatScans = 0;
                NativeStorageManager.ResetStores();
            }
        }

        internal static uint key(AdcDevice device, int channel)
        {
            return ((uint)device << 8) | (uint)channel;
        }

        /// <summary>
        /// Sets the level of a GPIO input pin.
        /// </summary>
        public static void SetInput(GpioPort port, int pin, bool high)
        {
            lock (Sync)
            {
                if (high)
                {
                    GpioInputs[(int)port] |= 1u << pin;
                }
                else
                {
                    GpioInputs[(int)port] &= ~(1u << pin);
                }
            }
        }

        /// <summary>
        /// The level the HAL drives on a GPIO output pin.
        /// </summary>
        public static bool GetOutput(GpioPort port, int pin)
        {
            lock (Sync)
            {
                return (GpioLatch[(int)port] & (1u << pin)) != 0;
            }
        }

        /// <summary>
        /// Every output latch value of a port since Reset or the last call, oldest first.
        /// </summary>
        public static uint[] TakeOutputHistory(GpioPort port)
        {
            lock (Sync)
            {
                uint[] history = GpioHistory[(int)port].ToArray();
                GpioHistory[(int)port].Clear();
                return history;
            }
        }

        /// <summary>
        /// Sets the raw 10-bit count an ADC channel reads.
        /// </summary>
        public static void SetAdc(AdcDevice device, int channel, int count)
        {
            lock (Sync)
            {
                AdcCounts[key(device, channel)] = count;
            }
        }

        /// <summary>
        /// The output register of a port expander.
        /// </summary>
        public static byte GetExpanderOutputs(IOExpanderDevice device)
        {
            lock (Sync)
            {
                return Expanders[(int)device][1];
            }
        }

        /// <summary>
        /// Sets the output register of a port expander, as left by an earlier run.
        /// </summary>
        public static void SetExpanderOutputs(IOExpanderDevice device, byte value)
        {
            lock (Sync)
            {
                Expanders[(int)device][1] = value;
            }
        }

        /// <summary>
        /// Makes the next I2C or SPI transfers fail, as a bus error would.
        /// </summary>
        public static void FailTransfers(int count)
        {
            lock (Sync)
            {
                FailingTransfers = count;
            }
        }

        /// <summary>
        /// Takes one pending failure, if any, for the transfer being made.
        /// </summary>
        internal static bool takeFailure()
        {
            if (FailingTransfers > 0)
            {
                FailingTransfers--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fits an expansion card in a slot: the identity it answers and the status reply it
        /// gives when polled. Null takes the card out.
        /// </summary>
        public static void SetExpansionCard(int slot, byte[] identity, byte[] status)
        {
            lock (Sync)
            {
                CardIdentity[slot] = identity;
                CardStatus[slot] = status;
            }
        }

        /// <summary>
        /// The commands the HAL has written to the card in a slot, oldest first.
        /// </summary>
        public static byte[][] GetCardCommands(int slot)
        {
            lock (Sync)
            {
                return CardCommands[slot].ToArray();
            }
        }

        /// <summary>
        /// Marks a NAND block bad.
        /// </summary>
        public static void SetBadBlock(int block)
        {
            lock (Sync)
            {
                NandBadBlocks.Add(block);
            }
        }

        /// <summary>
        /// Makes every NAND sector write fail (or succeed again).
        /// </summary>
        public static void FailNandWrites(bool fail)
        {
            lock (Sync)
            {
                NandFailWrites = fail;
            }
        }

        /// <summary>
        /// The NAND's block size in bytes.
        /// </summary>
        public static int NandBlockSize
        {
            get { return NandBytesPerSector * NandSectorsPerBlock; }
        }

        /// <summary>
        /// Reads the NAND's bytes from a byte offset, block by block as stored.
        /// </summary>
        public static byte[] ReadNand(int offset, int length)
        {
            lock (Sync)
            {
                byte[] result = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    byte[] sector;
                    uint sectorNumber = (uint)((offset + i) / NandBytesPerSector);
                    result[i] = NandSectors.TryGetValue(sectorNumber, out sector) ? sector[(offset + i) % NandBytesPerSector] : (byte)0xFF;
                }
                return result;
            }
        }

        /// <summary>
        /// Presents a card at a door's reader (door 1 or 2, reader 0 or 1) and signals the driver's
        /// event for that door.
        /// </summary>
        public static void PresentCard(int door, int reader, byte[] data, int bitLength, bool collision)
        {
            CriStructure record = new CriStructure();
            record.criBuffer = new byte[32];
            Array.Copy(data, record.criBuffer, Math.Min(data.Length, 32));
            record.criBufferLength = (uint)bitLength;
            record.readerNumber = (uint)reader;
            record.collisionOccurred = collision ? 1u : 0u;
            lock (Sync)
            {
                CriQueues[door - 1].Enqueue(record);
            }
            Signal(door == 1 ? "IO8603_CRI_DATA_DOOR_1" : "IO8603_CRI_DATA_DOOR_2");
        }

        /// <summary>
        /// Attaches or detaches the USB cable: the cable pin and the driver's connect event.
        /// </summary>
        public static void SetUsbCable(bool attached)
        {
            SetInput(GpioPort.LocalIo, 13, attached);
            Signal("IO8603_USB_CONNECT_STATUS");
        }

        /// <summary>
        /// The USB function driver's IOCTL codes received since Reset.
        /// </summary>
        public static uint[] GetUsbCalls()
        {
            lock (Sync)
            {
                return UsbCalls.ToArray();
            }
        }

        /// <summary>
        /// Signals one of the drivers' named events (a button press, for example).
        /// </summary>
        public static void Signal(string eventName)
        {
            NamedEvents[eventName].Set();
        }

        /// <summary>
        /// Sets what the IP helper reports for the network adapter.
        /// </summary>
        public static void SetNetwork(string ipAddress, string subnetMask, string gateway, params string[] dnsServers)
        {
            lock (Sync)
            {
                IpAddress = ipAddress;
                SubnetMask = subnetMask;
                Gateway = gateway;
                DnsServers = dnsServers;
            }
        }

        /// <summary>
        /// Takes every partition out of a store ("DSK1:", "DSK2:", "SHC5:"), as a blank device.
        /// </summary>
        public static void ClearPartitions(string store)
        {
            lock (Sync)
            {
                NativeStorageManager.FindStore(store).Partitions.Clear();
            }
        }

        /// <summary>
        /// Adds an unformatted, unmounted partition to a store.
        /// </summary>
        public static void AddPartition(string store, string name, ulong sectors)
        {
            lock (Sync)
            {
                NativeStorageManager.FindStore(store).Partitions.Add(new NativeStorageManager.PartitionState { Name = name, Sectors = sectors });
            }
        }

        /// <summary>
        /// Marks a FAT (1 or 2) of a store's first partition inconsistent, until it is formatted.
        /// </summary>
        public static void CorruptFat(string store, int fat)
        {
            lock (Sync)
            {
                NativeStorageManager.FindStore(store).Partitions[0].FatConsistent[fat - 1] = false;
            }
        }

        /// <summary>
        /// Makes the next FAT scans fail, on any partition and however often it is formatted, as
        /// on a worn-out flash.
        /// </summary>
        public static void FailFatScans(int count)
        {
            lock (Sync)
            {
                FailingFatScans = count;
            }
        }

        /// <summary>
        /// The partitions of a store, each as "name fat=version fats=n cluster=bytes" followed by
        /// " tfat" when transaction safe and " mounted" when mounted ("name unformatted" when not
        /// formatted).
        /// </summary>
        public static string[] GetPartitions(string store)
        {
            lock (Sync)
            {
                return NativeStorageManager.FindStore(store).Partitions.ConvertAll(p => !p.Formatted ? p.Name + " unformatted" :
                    string.Format("{0} fat={1} fats={2} cluster={3}{4}{5}", p.Name, p.FatVersion, p.NumFats, p.ClusterSize,
                                  p.TransactionSafe ? " tfat" : "", p.Mounted ? " mounted" : "")).ToArray();
            }
        }

        /// <summary>
        /// Whether a device has been activated through the device manager.
        /// </summary>
        public static bool IsDeviceActive(string deviceName)
        {
            lock (Sync)
            {
                return ActiveDevices.Contains(deviceName);
            }
        }
    }
}
