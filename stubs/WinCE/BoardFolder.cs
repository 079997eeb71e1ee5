// Stand-in for the board's physical side in a run by hand: board events come from files in the folder
// named by the environment variable SOLROVIA_BOARD, read every 100 ms.
//   tamper            "1" closes the tamper switch (tamper active), "0" opens it   (kept; level)
//   usb               "1" attaches the USB cable, "0" detaches it                   (kept; level)
//   input<N>          the ADC count of input point N (0-15), e.g. input3 = 600     (kept; level)
//   power<C>          the ADC count of power-supply channel C (0 mains/Vin, 1 battery) (kept)
//   card<D>           a card presented at door D (1 or 2): hex bytes, optionally "reader bits"
//                     before them, e.g. "0 26 0A1B2C3D"                            (consumed)
//   reset, onetouch   a press of the restart or one-touch button                   (consumed)
// It also keeps the board's non-volatile memories, as raw bytes: dataflash.bin (the data flash) and
// eeprom.bin (the EEPROM), loaded at start when there (else written from the erased state) and
// written through on every write, so they survive a restart.
// Other stand-ins (the COMn: port) read their settings from the same folder.
namespace Solrovia.Peripheral.Hal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    public static class BoardFolder
    {
        internal const string DataFlashFile = "dataflash.bin";
        internal const string EepromFile = "eeprom.bin";

        private static readonly Dictionary<string, string> levels = new Dictionary<string, string>();
        private static Thread watchThread;

        /// <summary>
        /// The folder named by SOLROVIA_BOARD, or null when it is not set.
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SOLROVIA_BOARD");
                return string.IsNullOrEmpty(folder) ? null : folder;
            }
        }

        /// <summary>
        /// Starts reading the folder, when one is set. Repeated calls do nothing.
        /// </summary>
        internal static void Start()
        {
            lock (levels)
            {
                if (watchThread != null || Folder == null)
                {
                    return;
                }
                watchThread = new Thread(watch);
                watchThread.Name = "Board Folder Thread";
                watchThread.IsBackground = true;
                watchThread.Start();
            }
        }

        /// <summary>
        /// Loads a memory from its file, when a folder is set; without the file, writes the
        /// memory as it stands to start the file.
        /// </summary>
        internal static void Load(string name, byte[] memory)
        {
            if (Folder == null)
            {
                return;
            }
            string path = Path.Combine(Folder, name);
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                Array.Copy(bytes, memory, Math.Min(bytes.Length, memory.Length));
                return;
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(path, memory);
        }

        /// <summary>
        /// Writes bytes of a memory through to its file, when a folder is set.
        /// </summary>
        internal static void Store(string name, byte[] memory, int offset, int count)
        {
            if (Folder == null)
            {
                return;
            }
            using (FileStream file = File.OpenWrite(Path.Combine(Folder, name)))
            {
                file.Seek(offset, SeekOrigin.Begin);
                file.Write(memory, offset, count);
            }
        }

        private static void watch()
        {
            while (true)
            {
                try
                {
                    readFolder(Folder);
                }
                catch (IOException)
                {
                    // A file being written is read on the next pass.
                }
                Thread.Sleep(100);
            }
        }

        private static void readFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string path in Directory.GetFiles(folder))
            {
                string name = Path.GetFileName(path).ToLowerInvariant();
                if (name == DataFlashFile || name == EepromFile)
                {
                    continue;
                }
                string text = File.ReadAllText(path).Trim();
                int number;
                if (name == "reset" || name == "onetouch")
                {
                    File.Delete(path);
                    Board.Signal(name == "reset" ? "IO8603_RESET_BUTTON" : "IO8603_ONE_TOUCH_BUTTON");
                }
                else if (name.StartsWith("card") && int.TryParse(name.Substring(4), out number) && (number == 1 || number == 2))
                {
                    File.Delete(path);
                    string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    {
                        continue;
                    }
                    byte[] data = Convert.FromHexString(parts[parts.Length - 1]);
                    int reader = parts.Length == 3 ? int.Parse(parts[0]) : 0;
                    int bits = parts.Length == 3 ? int.Parse(parts[1]) : data.Length * 8;
                    Board.PresentCard(number, reader, data, bits, false);
                }
                else if (!levels.ContainsKey(name) || levels[name] != text)
                {
                    levels[name] = text;
                    applyLevel(name, text);
                }
            }
        }

        private static void applyLevel(string name, string text)
        {
            int number;
            int value;
            if (!int.TryParse(text, out value))
            {
                return;
            }
            if (name == "tamper")
            {
                Board.SetInput(GpioPort.LocalIo, 30, value != 0);
            }
            else if (name == "usb")
            {
                Board.SetUsbCable(value != 0);
            }
            else if (name.StartsWith("input") && int.TryParse(name.Substring(5), out number) && number >= 0 && number < 16)
            {
                Board.SetAdc(AdcDevice.ControllerPrimary, number, value);
            }
            else if (name.StartsWith("power") && int.TryParse(name.Substring(5), out number) && (number == 0 || number == 1))
            {
                Board.SetAdc(AdcDevice.ControllerSecondary, number, value);
            }
        }
    }
}
