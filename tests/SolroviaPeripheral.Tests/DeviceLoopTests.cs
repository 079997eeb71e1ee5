/*
 * Each test runs the device loop in-process against a loopback TCP listener acting as the
 * controller, sends frames to address 1, and checks the reply frames, the ConfigurationManager
 * settings, StatusManager state and board outputs. The constructor creates the configuration,
 * status, output, expansion-card and response-processor singletons inside a fresh temporary
 * working directory. start then configures the link and calls Program.StartDeviceLoop, and a
 * background thread turns incoming bytes into frames on a shared queue. expect and sync take
 * frames from that queue in order, so a test's assertions must follow the order in which the
 * device sends. Dispose undoes the static state. Two tests skip start: one drives a
 * SerialConnection directly and one launches the built program as its own process.
 */
namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Solrovia.Peripheral;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Common.Status;
    using Solrovia.Peripheral.Communications;
    using Solrovia.Peripheral.Hal;
    using Solrovia.Peripheral.Messaging;
    using Solrovia.Peripheral.Messaging.DeviceLoopMessages;
    using Xunit;
    using InputStatus = Solrovia.Peripheral.Common.InputStatus;

    /// <summary>
    /// The device loop as Program joins it: the controller (a loopback listener here) sends
    /// frames over the TCP/IP link, or over the RS-485 line of the board stand-in, and reads the
    /// frames the device answers; the work shows in the replies, the settings and the board.
    /// </summary>
    public class DeviceLoopTests : IDisposable
    {
        /// <summary>
        /// Address the device answers on; expect fails on any frame from another address.
        /// </summary>
        const int device = 1;
        /// <summary>
        /// Restored in Dispose. Tests switch the process's working directory so the settings file
        /// and the download file land in the per-test folder.
        /// </summary>
        readonly string previousFolder = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), "solrovia-loop-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Port 0 lets the system pick a free port, which start and the restart test read back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener controller = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled only by the readFrames thread and drained by expect and sync. xUnit makes a new
        /// instance per test, so each test has its own queue.
        /// </summary>
        readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe this same delegate from the static event; a
        /// new lambda would not match.
        /// </summary>
        readonly EventHandler<InputChangedStatusEventArgs> inputChanged = (s, e) => Program.ReportInputChange(e);
        CommunicationsManager communications;
        TcpClient link;

        public DeviceLoopTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Board.Reset();
            controller.Start();
            ConfigurationManager settings = ConfigurationManager.CreateInstance(DataFlash.Instance);
            // Each onboard input change is reported at the first scan that reads it.
            foreach (InputConfiguration input in settings.Inputs.Items)
            {
                input.HitCount = 1;
            }
            StatusManager.CreateInstance().OnboardOutputs = OnboardOutputs.CreateInstance();
            Pcb.SubscribeToConfigurationChanged();
            ExpansionCardManager.Instance.DetectExpansionCards();
            StatusManager.Instance.ExpansionCardManager = ExpansionCardManager.Instance;
            StatusManager.Instance.DeviceResponseProcessor = DeviceResponseProcessor.CreateInstance();
            // Attached before the first scan, so every scan in the test reports through
            // Program.ReportInputChange.
            OnboardInputs.InputChangedStatus += inputChanged;
            OnboardInputs.Instance.Scan();
        }

        public void Dispose()
        {
            // InputChangedStatus is static; without removing the handler, later tests would also
            // report through this one.
            OnboardInputs.InputChangedStatus -= inputChanged;
            if (communications != null)
            {
                communications.Dispose();
            }
            if (link != null)
            {
                link.Close();
            }
            controller.Stop();
            // The line mapping and echo delay are static on SerialPortStandIn; clearing them keeps
            // a serial test from affecting the next.
            SerialPortStandIn.SetLine(Program.DeviceLoopPort, null);
            SerialPortStandIn.EchoDelay = 0;
            // Reset, then detect again, so expansion cards a test placed on the board are not
            // still detected in the next test.
            Board.Reset();
            ExpansionCardManager.Instance.DetectExpansionCards();
            // The working directory is moved back before the folder is deleted, since a directory
            // in use as the current directory cannot always be deleted.
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts the device loop as Main does, on the TCP/IP link or on the RS-485 line, and takes
        /// the device's connection.
        /// </summary>
        void start(bool serial = false)
        {
            int port = ((IPEndPoint)controller.LocalEndpoint).Port;
            ConfigurationManager settings = ConfigurationManager.Instance;
            // Both connections use address 1. The first argument is true for exactly one of them:
            // TCP unless serial is asked for.
            settings.ConnectionSerial = new SerialConnectionConfiguration(serial, 9600, device);
            settings.ConnectionTcp = new IPConnectionConfiguration(!serial, false, new NetworkAddress("127.0.0.1"), port, 0, device);
            // The RS-485 port is mapped to the same loopback listener. In serial mode the line
            // also arrives as the connection accepted below, and its frames are read the same way.
            SerialPortStandIn.SetLine(Program.DeviceLoopPort, "127.0.0.1:" + port);
            // The command processor is made once per program; each test starts a new program.
            typeof(CommandProcessor).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            communications = Program.StartDeviceLoop(new FirmwareUpdater(new NandFlash()), null);
            // Pending is checked once first, so an already waiting connection passes at once;
            // otherwise the device gets five seconds to connect.
            Assert.True(controller.Pending() || SpinWait.SpinUntil(controller.Pending, 5000));
            link = controller.AcceptTcpClient();
            // Frames are sent only after the device reports a valid connection.
            Assert.True(SpinWait.SpinUntil(communications.IsAnyConnectionValid, 5000));
            // Background, so a reader blocked in Read cannot keep the test process alive.
            new Thread(readFrames) { IsBackground = true }.Start(link);
        }

        void readFrames(object client)
        {
            // Every chunk read, whatever its size, goes to Add, and each frame it returns is
            // queued in arrival order.
            DeviceLoopFrame.Reader frames = new DeviceLoopFrame.Reader();
            byte[] buffer = new byte[1024];
            try
            {
                NetworkStream stream = ((TcpClient)client).GetStream();
                int read;
                // Read returns 0 when the peer closes. A closed or disposed link throws instead,
                // and the empty catch lets the thread end either way.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    frames.Add(buffer, 0, read).ForEach(received.Add);
                }
            }
            catch (Exception)
            {
            }
        }

        void sendFrame(byte[] frame)
        {
            // Writes raw bytes, so a test can also send a frame it has altered.
            link.GetStream().Write(frame, 0, frame.Length);
        }

        void sendTo(int address, int functionCode, params byte[] data)
        {
            sendFrame(DeviceLoopFrame.Build(address, functionCode, data, 0, data.Length));
        }

        void send(int functionCode, params byte[] data)
        {
            sendTo(device, functionCode, data);
        }

        /// <summary>
        /// The data of the next frame with the function code, skipping others (e.g. alarms).
        /// </summary>
        byte[] expect(int functionCode)
        {
            byte[] frame;
            while (received.TryTake(out frame, 5000))
            {
                Assert.Equal(device, DeviceLoopFrame.Address(frame));
                if (DeviceLoopFrame.FunctionCode(frame) == functionCode)
                {
                    // The data begins after three header bytes and runs for DataLength bytes;
                    // anything after it is left out.
                    return frame.Skip(3).Take(DeviceLoopFrame.DataLength(frame)).ToArray();
                }
            }
            // Reached when five seconds pass without a frame.
            throw new Xunit.Sdk.XunitException("No frame 0x" + functionCode.ToString("X2"));
        }

        /// <summary>
        /// Sends a request and waits for its reply, so every command sent before has been acted
        /// on; returns the frames that came before the reply.
        /// </summary>
        List<byte[]> sync()
        {
            List<byte[]> before = new List<byte[]>();
            // 0x04 asks for the status reply. Its reply coming back shows that the frames sent
            // before it were handled.
            send(0x04);
            byte[] frame;
            // On timeout TryTake sets frame to null, which ends the loop and fails the NotNull
            // check. The frames taken before the reply go back to the caller, for example to show
            // that none answered a refused request.
            while (received.TryTake(out frame, 5000) && DeviceLoopFrame.FunctionCode(frame) != 0x04)
            {
                before.Add(frame);
            }
            Assert.NotNull(frame);
            return before;
        }

        static byte[] legacyInputs(int count, byte value)
        {
            // Repeats one status byte count times, the form the replies use for a run of equal
            // input states.
            return Enumerable.Repeat(value, count).ToArray();
        }

        [Fact]
        public void StatusQueriesAreAnswered()
        {
            // Reader 1 has every field set; reader 2 below has only its LogicalId.
            StatusManager.Instance.Readers.Items.Add(new ReaderStatus
            {
                LogicalId = 1, Interface = ReaderInterfacesMask.Osdp, Manufacturer = 0x0A0B0C, Model = "7",
                HardwareRevision = "2", SerialNumber = "1234", FirmwareVersion = "2.5"
            });
            StatusManager.Instance.Readers.Items.Add(new ReaderStatus { LogicalId = 2 });
            start();

            send(0x05);
            // Byte 6 of the 0x05 reply carries the running image number.
            Assert.Equal((byte)ConfigurationManager.Instance.RunningImage, expect(0x05)[6]);
            send(0x03);
            // Before any power change, byte 2 of the power reply is Reset and the other bytes are
            // zero.
            Assert.Equal(new byte[] { 0, 0, (byte)PowerSupplyStatus.Reset, 0, 0 }, expect(0x03));
            send(0x04);
            Assert.Equal(8, expect(0x04).Length);

            // No serial number, no reply; then the serial number in ASCII.
            send(0xFD);
            Assert.DoesNotContain(sync(), f => DeviceLoopFrame.FunctionCode(f) == 0xFD);
            ConfigurationManager.Instance.SerialNumber = "86-03-42";
            send(0xFD);
            Assert.Equal("86-03-42", Encoding.ASCII.GetString(expect(0xFD)));

            // An OSDP reader in full (a two-part version has build 0), another by its address.
            send(0x4A);
            // Traced: 1 is the id, 0x0A 0x0B 0x0C the three-byte manufacturer, then 7 and 2 for
            // model and revision. 0, 0, 0x04, 0xD2 is 1234 in four bytes, high first, and 2, 5, 0
            // is the version.
            Assert.Equal(new byte[] { 1, 0x0A, 0x0B, 0x0C, 7, 2, 0, 0, 0x04, 0xD2, 2, 5, 0 }, expect(0x4A));
            Assert.Equal(new byte[] { 2 }, expect(0x4A));

            // The expansion-card report: the types, then the statuses, of the four empty slots.
            send(0x40);
            // 0x65 carries one type byte per slot, all zero; 0x64 carries two bytes per slot, the
            // pair 1, 0 for each empty slot.
            Assert.Equal(new byte[4], expect(0x65));
            Assert.Equal(new byte[] { 1, 0, 1, 0, 1, 0, 1, 0 }, expect(0x64));
        }

        [Fact]
        public void InputStatesAreSentInTheFormTheMessagingFlagsSelect()
        {
            // An input card in slot 0, a power extender (star coupler) in slot 1.
            byte[] identity = { 8, (byte)ExpansionCardType.CardOfInputs, 1, 0, 0, 0, 0, 0 };
            // The first identity byte matches the array length. SetChecksum fills in the checksum
            // before the board takes the bytes.
            ExpansionCardBase.SetChecksum(identity);
            Board.SetExpansionCard(0, identity, null);
            identity = new byte[] { 8, (byte)ExpansionCardType.Solrovia8207StarCoupler, 1, 0, 0, 0, 0, 0 };
            ExpansionCardBase.SetChecksum(identity);
            Board.SetExpansionCard(1, identity, null);
            // Detection runs again because the cards were placed after the constructor had already
            // detected.
            ExpansionCardManager.Instance.DetectExpansionCards();
            start();
            // A reading of 600 on channel 2 makes onboard input 2 read open, as asserted below.
            Board.SetAdc(AdcDevice.ControllerPrimary, 2, 600);
            OnboardInputs.Instance.Scan();

            // Legacy: the eight onboard states (input 2 open), then the card's at points 8-15.
            send(0x01);
            byte[] onboard = legacyInputs(8, (byte)InputStatus.Closed);
            onboard[2] = (byte)InputStatus.Open;
            Assert.Equal(onboard, expect(0x01));
            // The card's points follow as pairs of point number and state, for points 8 to 15, all
            // closed.
            Assert.Equal(Enumerable.Range(8, 8).SelectMany(p => new[] { (byte)p, (byte)InputStatus.Closed }), expect(0x08));

            // Per owner: the main card's analog readings, then its states from point 0.
            ConfigurationManager.Instance.ControllerMessaging = MessagingFlags.AllInputPoints;
            send(0x01);
            byte[] analog = expect(0x62);
            // 600 is sent high byte first: 600 >> 8 = 2 and 600 & 0xFF = 88, at data bytes 5 and 6
            // after owner byte 0.
            Assert.Equal(new byte[] { 0, 600 >> 8, 600 & 0xFF }, analog.Take(1).Concat(analog.Skip(5).Take(2)));
            // 0x60 data is the owner, the starting point 0, then the eight onboard states.
            Assert.Equal(new byte[] { 0, 0 }.Concat(onboard), expect(0x60));
            Assert.Equal((byte)OwnerType.Solrovia8204InputCard1, expect(0x62)[0]);
            Assert.Equal(new byte[] { 1, 0 }.Concat(legacyInputs(8, (byte)InputStatus.Closed)), expect(0x60));

            // The power extender's 124 points, in parts of at most 50.
            foreach (int part in new[] { 0, 50, 100 })
            {
                // 124 points split into 50, 50 and 24. The second byte is each part's starting
                // point: 0, 50, 100.
                Assert.Equal(new byte[] { (byte)OwnerType.ENCPowerExtender1, (byte)part }.Concat(legacyInputs(Math.Min(50, 124 - part), (byte)InputStatus.Closed)), expect(0x60));
            }
        }

        [Fact]
        public void OutputCommandsDriveTheBoardAndConfiguredOutputsTheSettings()
        {
            start();
            // Five data bytes of 1 turn on five outputs, the low five bits (0x1F) of expander 39.
            send(0x02, 5, 1, 1, 1, 1, 1);
            sync();
            Assert.Equal(0x1F, Board.GetExpanderOutputs(IOExpanderDevice.IOExpander39) & 0x1F);

            // Per owner: outputs 0 and 1 of the board off (pins P3 and P4).
            send(0x48, (byte)OwnerType.Onboard, 0, 0, 0);
            send(0x16, 1, 0, 1);
            send(0x44, (byte)OwnerType.Card2, 1, 1);
            sync();
            // Turning outputs 0 and 1 off clears bits 3 and 4 (0x18) from 0x1F, leaving 0x07.
            Assert.Equal(0x07, Board.GetExpanderOutputs(IOExpanderDevice.IOExpander39) & 0x1F);
            OutputsConfiguration outputs = ConfigurationManager.Instance.Outputs;
            // 0x16 with 1, 0, 1 sets the configured flag of outputs 1 to 3 in turn.
            Assert.Equal(new[] { true, false, true }, new[] { outputs[1].IsConfigured, outputs[2].IsConfigured, outputs[3].IsConfigured });
            // Card-owned outputs are looked up through LogicalOutputId.
            Assert.True(outputs[outputs.LogicalOutputId(OwnerType.Card2, 1)].IsConfigured);
        }

        [Fact]
        public void InputConfigurationCommandsLandInTheSettings()
        {
            start();
            // Each resistance is two bytes, high first: 0x4E20, 0x2710, 0x3A98, 0x1388.
            send(0x06, 0x4E, 0x20, 0x27, 0x10, 0x3A, 0x98, 0x13, 0x88);      // inputs 1-2: 20000/10000, 15000/5000
            send(0x14, 1, 0x03, 0xE8, 0x01, 0xF4);                           // input 10: 1000/500
            send(0x07, 5, 4, 6);                                             // tamper 5; inputs 1-2
            send(0x0F, (byte)ResistorTolerance.Percent1, 2);
            send(0x10, 0, 12);                                               // input 1 left as it is
            send(0x15, 1, 0, 1);
            send(0x45, (byte)OwnerType.Card1, (byte)ResistanceValueType.Masking, 2, 0x07, 0xD0);
            send(0x43, (byte)OwnerType.Card2, 0, 9);
            // The Tamper owner's hit count goes to TamperHitCount and replaces the 5 sent with
            // 0x07.
            send(0x43, (byte)OwnerType.Tamper, 0, 7);
            send(0x46, (byte)OwnerType.Card1, 3, 3);
            send(0x47, (byte)OwnerType.Card1, 0, 0, 10);
            send(0x42, (byte)OwnerType.Card1, 7, 1);
            sync();

            InputsConfiguration inputs = ConfigurationManager.Instance.Inputs;
            Assert.Equal(new[] { 20000, 10000, 15000, 5000, 1000, 500 }, new[] { inputs[1].AlarmResistance, inputs[1].SecureResistance, inputs[2].AlarmResistance, inputs[2].SecureResistance, inputs[10].AlarmResistance, inputs[10].SecureResistance });
            // Card2 point 0 lands on logical input 17.
            Assert.Equal(new[] { 4, 6, 9, 7 }, new[] { inputs[1].HitCount, inputs[2].HitCount, inputs[17].HitCount, ConfigurationManager.Instance.TamperHitCount });
            // Card1 points start at logical input 9: point 1 is input 10, 2 is 11, 3 is 12 and 7
            // is 16, as these asserts show.
            Assert.Equal(new[] { ResistorTolerance.Percent1, (ResistorTolerance)2, (ResistorTolerance)3 }, new[] { inputs[1].Tolerance, inputs[2].Tolerance, inputs[12].Tolerance });
            Assert.Equal(new[] { 12, 0, 10 }, new[] { inputs[2].AnalogInputResolution, inputs[9].AnalogInputResolution, inputs[10].AnalogInputResolution });
            Assert.Equal(new[] { true, false, true, true }, new[] { inputs[1].ReportPoint, inputs[2].ReportPoint, inputs[3].ReportPoint, inputs[16].ReportPoint });
            // 0x07, 0xD0 is 2000, sent for Card1 point 2, which is input 11.
            Assert.Equal(2000, inputs[11].MaskingResistance);
            // No command here sends messaging flags, yet afterwards ControllerMessaging must
            // include InputResistanceValues.
            Assert.True(ConfigurationManager.Instance.ControllerMessaging.Has(MessagingFlags.InputResistanceValues));
        }

        [Fact]
        public void ControllerAndDeviceSettingsLandInTheSettings()
        {
            start();
            send(0x15, 1, 1);
            send(0x16, 1);
            // The four flag bytes are high first, so a flag value below 256 sits in the last byte.
            send(0x49, 0, 0, 0, (byte)MessagingFlags.LocalCommunications);
            send(0x4D, 0, 0, 0, (byte)DeviceFlags.BeepReaderWhenCardPresent);
            // 0x96, 0x00 reads as 0x9600 = 38400 for the OSDP baud rate.
            send(0x4B, 0, 0, 0x96, 0x00);
            // The key bytes are kept as uppercase hex text: 01 02 AB gives "0102AB".
            send(0x4C, 0x01, 0x02, 0xAB);
            send(0x41, 2, 1, 0, 4, 7, 0);                                    // port 2: inputs; port 4: 16 Wiegand doors
            sync();

            ConfigurationManager settings = ConfigurationManager.Instance;
            Assert.Equal(MessagingFlags.LocalCommunications, settings.ControllerMessaging);
            Assert.False(settings.Inputs[1].ReportPoint);
            Assert.False(settings.Outputs[1].IsConfigured);
            // No command here changes input 2, so this is the value it starts with.
            Assert.Equal(20000, settings.Inputs[2].AlarmResistance);
            Assert.True(settings.BeepReaderWhenCardPresent);
            Assert.Equal(38400, settings.OsdpBaudRate);
            Assert.Equal("0102AB", settings.OsdpSecureChannelBaseKey);
            Assert.Equal(new[] { ExpansionCardType.NoExpansion, ExpansionCardType.CardOfInputs, ExpansionCardType.NoExpansion, ExpansionCardType.Wiegand16InputsAndRelay16OutputDoorCardReader },
                Enumerable.Range(1, 4).Select(i => settings.Expansions[i].Type));
        }

        [Fact]
        public void SystemTimeIsSetByTheUnicastAndTheBroadcastCommand()
        {
            start();
            // 0x07, 0xEA is the year, high byte first; month, day, hour, minute and second follow.
            send(0xFC, 0x07, 0xEA, 12, 14, 6, 30, 0);
            sync();
            Assert.Equal(new DateTime(2026, 12, 14, 6, 30, 0, DateTimeKind.Utc), Board.SystemTime);
            Assert.True(StatusManager.Instance.Device.SystemTimeReceivedFromController);
            Assert.NotEqual(default(DateTime), StatusManager.Instance.Device.SystemTimeAfterControllerUpdate);

            // The flag is cleared first so that the broadcast's own effect on it shows.
            StatusManager.Instance.Device.SystemTimeReceivedFromController = false;
            sendTo(DeviceLoopFrame.BroadcastAddress, 0x01, 0x07, 0xEA, 12, 14, 6, 31, 0);
            // A broadcast gets no reply, so nothing arrives before the status reply.
            Assert.Empty(sync());
            Assert.Equal(new DateTime(2026, 12, 14, 6, 31, 0, DateTimeKind.Utc), Board.SystemTime);
            Assert.True(StatusManager.Instance.Device.SystemTimeReceivedFromController);
        }

        [Fact]
        public void FirmwareIsDownloadedBankByBankAndHandedToTheUpdater()
        {
            // Two banks; the image's last 8 bytes are its trailer (version 2.7, build 5, CRC).
            byte[] image = Enumerable.Range(0, 512).Select(i => (byte)(i * 7)).ToArray();
            image[504] = 2;
            image[505] = 7;
            image[506] = 5;
            image[507] = 0;
            // The CRC32 of the first 504 bytes goes in the last four bytes of the trailer.
            BitConverter.GetBytes(FirmwareUpdater.Crc32(image, 504)).CopyTo(image, 508);
            start();

            send(0x2A);
            // The reply 2, 0, 0 asks for bank 0; after bank 0 is complete, 2, 0, 1 asks for bank
            // 1.
            Assert.Equal(new byte[] { 2, 0, 0 }, expect(0x2C));
            // One checksum covers the whole 256-byte bank and is sent in each of its frames.
            byte checksum0 = DeviceLoopFrame.Checksum(image, 0, 256);
            // Data header: 0, bank, offset in the bank, flags, bank checksum. Bank 0 goes in two
            // 128-byte halves, the second flagged EndOfBlock.
            send(0x2C, new byte[] { 0, 0, 0, 0, checksum0 }.Concat(image.Take(128)).ToArray());
            send(0x2C, new byte[] { 0, 0, 128, (byte)DownloadFlags.EndOfBlock, checksum0 }.Concat(image.Skip(128).Take(128)).ToArray());
            Assert.Equal(new byte[] { 2, 0, 1 }, expect(0x2C));

            // A bank whose checksum does not add up is asked for again.
            byte checksum1 = DeviceLoopFrame.Checksum(image, 256, 256);
            byte[] bank1 = image.Skip(256).ToArray();
            byte last = (byte)(DownloadFlags.EndOfBlock | DownloadFlags.EndOfDownload);
            send(0x2C, new byte[] { 0, 1, 0, 0, 0 }.Concat(bank1.Take(200)).ToArray());
            // The last frame of bank 1 carries both end flags but a checksum off by one, so the
            // device asks for bank 1 again instead of finishing.
            send(0x2C, new byte[] { 0, 1, 200, last, (byte)(checksum1 + 1) }.Concat(bank1.Skip(200)).ToArray());
            Assert.Equal(new byte[] { 2, 0, 1 }, expect(0x2C));
            send(0x2C, new byte[] { 0, 1, 0, 0, checksum1 }.Concat(bank1.Take(200)).ToArray());
            send(0x2C, new byte[] { 0, 1, 200, last, checksum1 }.Concat(bank1.Skip(200)).ToArray());
            sync();

            Assert.Equal(image, File.ReadAllBytes(FirmwareUpdater.DownloadFileName));
            // After the handover the data flash config selects Image2 as the boot image.
            Assert.Equal(BootImage8603.Image2, new DataFlashConfig(DataFlash.Instance).BootImage);
        }

        [Fact]
        public void SerialNumberIsSetOnlyAfterTheFactoryTestOrOverAValidOneAndGivesTheMac()
        {
            // A serial number in the settings file counts for nothing: refused, none answered.
            File.WriteAllText(ConfigurationManager.ConfigFileName, "SerialNumber=86-03-100\n");
            // The settings are created again after the file is written, so the file's line is
            // read.
            ConfigurationManager.CreateInstance(DataFlash.Instance);
            start();
            send(0xFE, Encoding.ASCII.GetBytes("86-03-258"));
            send(0xFD);
            Assert.DoesNotContain(sync(), f => DeviceLoopFrame.FunctionCode(f) == 0xFD);
            Assert.Equal(string.Empty, ConfigurationManager.Instance.SerialNumber);

            // The factory test's flag: data flash page 1057, byte 66, 'Y'.
            Assert.True(DataFlash.Instance.WriteAndVerifyData(1057, 66, new byte[] { (byte)'Y' }));
            send(0xFE, Encoding.ASCII.GetBytes("86-03-258"));
            send(0xFD);
            Assert.Equal("86-03-258", Encoding.ASCII.GetString(expect(0xFD)));
            // The last two MAC bytes follow the serial number's final number: 258 = 0x0102.
            Assert.Equal(new byte[] { 0x00, 0xE0, 0x42, 0x8E, 0x01, 0x02 }, new DataFlashConfig(DataFlash.Instance).MacAddress);

            // Over a valid serial number, without the flag.
            Assert.True(DataFlash.Instance.WriteAndVerifyData(1057, 66, new byte[] { (byte)'N' }));
            // With the flag cleared a new number is still taken, because a valid one is already
            // set.
            send(0xFE, Encoding.ASCII.GetBytes("86-03-259"));
            sync();
            Assert.Equal("86-03-259", ConfigurationManager.Instance.SerialNumber);
            // 259 = 0x0103, so the last MAC byte becomes 0x03.
            Assert.Equal(0x03, new DataFlashConfig(DataFlash.Instance).MacAddress[5]);

            // One that does not read back as sent (the stored field drops a trailing zero) is
            // not set and gives no MAC.
            send(0xFE, Encoding.ASCII.GetBytes("86-03-260\0"));
            sync();
            Assert.Equal("86-03-259", ConfigurationManager.Instance.SerialNumber);
            Assert.Equal(0x03, new DataFlashConfig(DataFlash.Instance).MacAddress[5]);
        }

        [Fact]
        public void TheSerialNumberInTheDataFlashIsAnswered()
        {
            // Writes the serial number straight to data flash; the ConfigurationManager created
            // next reads it from there.
            Assert.True(SerialNumberAgent.Instance.Update(Encoding.ASCII.GetBytes("86-03-77")));
            ConfigurationManager.CreateInstance(DataFlash.Instance);
            start();
            send(0xFD);
            Assert.Equal("86-03-77", Encoding.ASCII.GetString(expect(0xFD)));
        }

        [Fact]
        public void InputTamperAndPowerChangesOnTheBoardReachTheControllerAsAlarms()
        {
            start();
            send(0x15, 1);
            sync();

            Board.SetAdc(AdcDevice.ControllerPrimary, 0, 600);
            OnboardInputs.Instance.Scan();
            // With legacy messaging the change arrives unasked as a 0x08 frame: point 0, Open.
            Assert.Equal(new byte[] { 0, (byte)InputStatus.Open }, expect(0x08));

            ConfigurationManager.Instance.ControllerMessaging = MessagingFlags.AllInputPoints;
            Board.SetAdc(AdcDevice.ControllerPrimary, 0, 200);
            OnboardInputs.Instance.Scan();
            // With AllInputPoints the change comes as a 0x61 frame; the reading 200 appears as
            // bytes 0 and 200, high first.
            Assert.Equal(new byte[] { 0, 0, (byte)InputStatus.Closed, 0, 200, 0 }, expect(0x61));

            using (ConfigurationManager.Instance.CreateConfigurationChanger())
            {
                // A hit count of 1 lets a single scan report the tamper input.
                ConfigurationManager.Instance.TamperHitCount = 1;
                ConfigurationManager.Instance.PowerSupplyType = PowerSupplyType.Battery;
            }
            Board.SetInput(GpioPort.LocalIo, 30, true);
            OnboardInputs.Instance.Scan();
            // Earlier 0x03 frames are skipped until one has byte 0 equal to 1; expect throws if
            // none comes within five seconds.
            while (expect(0x03)[0] != 1)
            {
            }
            Board.SetAdc(AdcDevice.ControllerSecondary, 1, 750);
            for (int i = 0; i < 3; i++)
            {
                OnboardInputs.Instance.Scan();
            }
            // Waits for a power frame whose byte 2 reports Invalid after the secondary reading of
            // 750 and three scans.
            while (expect(0x03)[2] != (int)PowerSupplyStatus.Invalid)
            {
            }

            // A star coupler in slot 0 reports its tamper: the cards' types, then their statuses.
            byte[] identity = { 8, (byte)ExpansionCardType.Solrovia8207StarCoupler, 1, 0, 0, 0, 0, 0 };
            byte[] status = new byte[36];
            // The status block is 36 bytes, and its first byte is that length, as with identity.
            status[0] = 36;
            status[1] = (byte)ExpansionCardStatusByte.TamperActive;
            ExpansionCardBase.SetChecksum(identity);
            ExpansionCardBase.SetChecksum(status);
            Board.SetExpansionCard(0, identity, status);
            ExpansionCardManager.Instance.DetectExpansionCards();
            // Polling reads the status block, which is what brings the tamper into the report.
            ExpansionCardManager.Instance.PollExpansionCards();
            Assert.Equal(new byte[] { (byte)ExpansionCardType.Solrovia8207StarCoupler, 0, 0, 0 }, expect(0x65));
            // Slot 0's pair becomes 0, 0x10 instead of 1, 0; the other three slots stay as empty
            // slots.
            Assert.Equal(new byte[] { 0, 0x10, 1, 0, 1, 0, 1, 0 }, expect(0x64));
        }

        [Fact]
        public void BroadcastsAreNotAnsweredOtherDevicesFramesAreIgnoredAndBadChecksumsCounted()
        {
            start();
            // Compared by difference, so counts from frames before this test do not matter.
            int checksumErrors = CounterManager.GetCounter("ChecksumErrors");

            sendTo(DeviceLoopFrame.BroadcastAddress, 0x01, 0x07, 0xEA, 1, 1, 0, 0, 0);
            // A frame for address 2 must be ignored.
            sendTo(2, 0x05);
            byte[] bad = DeviceLoopFrame.Build(device, 0x05, new byte[0], 0, 0);
            // Changing byte 3 after Build makes the frame's checksum fail.
            bad[3]++;
            sendFrame(bad);
            // Lets the three frames be handled before sync's request follows them.
            Thread.Sleep(200);
            Assert.Empty(sync());
            Assert.Equal(checksumErrors + 1, CounterManager.GetCounter("ChecksumErrors"));
            Assert.True(StatusManager.Instance.Device.SystemTimeReceivedFromController);

            send(0x04);
            byte[] counts = expect(0x04);
            // Bytes 2 and 3 of the status reply hold the checksum error count, high first.
            Assert.Equal(checksumErrors + 1, (counts[2] << 8) | counts[3]);
        }

        [Fact]
        public void TheTcpIpLinkReportsTheControllerGoneAndConnectsAgain()
        {
            start();
            int offline = 0;
            communications.Offline += (s, e) => offline++;
            // Closing from the controller's side ends the device's connection.
            link.Close();
            // The link's state is in the status before Offline is raised.
            Assert.True(SpinWait.SpinUntil(() => offline == 1, 5000));
            Assert.False(StatusManager.Instance.Device.TcpIPConnectionValid);
            Assert.Null(StatusManager.Instance.Device.CurrentConnectionTcp);

            // The device connects again by itself to the same listener.
            Assert.True(SpinWait.SpinUntil(controller.Pending, 5000));
            link = controller.AcceptTcpClient();
            // The old reader thread ends once Read on its closed link fails or returns 0; a new
            // thread reads the new link.
            new Thread(readFrames) { IsBackground = true }.Start(link);
            send(0x05);
            expect(0x05);
            Assert.True(StatusManager.Instance.Device.TcpIPConnectionValid);
        }

        [Fact]
        public void OnTheRs485LineAFrameArrivesOnceAndTheDevicesOwnEchoIsNotTakenAsReceived()
        {
            start(serial: true);
            Assert.True(StatusManager.Instance.Device.SerialConnectionValid);

            send(0x05);
            expect(0x05);
            send(0x03);
            expect(0x03);
            Thread.Sleep(300);
            // After 300 ms nothing more has arrived, so each reply came once.
            Assert.Empty(received);

            // An echo later than the send waits for is still the device's own: it is not taken
            // as a command (the device's reply would otherwise come back as a request to itself).
            SerialPortStandIn.EchoDelay = 150;
            send(0x05);
            expect(0x05);
            // Gives any answer to the late echo time to arrive before the queue is drained.
            Thread.Sleep(1000);
            SerialPortStandIn.EchoDelay = 0;
            while (received.TryTake(out byte[] frame))
            {
            }
            // A device that kept answering its own echo would keep sending frames, and one would
            // appear within these 500 ms.
            Assert.False(received.TryTake(out byte[] more, 500), "the device keeps answering its own echo");

            // Closing the line ends its threads within their joins, none aborted.
            Stopwatch closing = Stopwatch.StartNew();
            communications.Dispose();
            communications = null;
            // Disposing stops the line's threads; the whole close must take no more than 1.5 s.
            Assert.InRange(closing.ElapsedMilliseconds, 0, 1500);
            Assert.DoesNotContain(Logger.ErrorLog, l => l.Contains("Thread Aborted"));
        }

        [Fact]
        public void TwoSendsAtOnceOnTheRs485LineEachWaitForTheirOwnEcho()
        {
            SerialPortStandIn.SetLine(Program.DeviceLoopPort, "127.0.0.1:" + ((IPEndPoint)controller.LocalEndpoint).Port);
            // Opens the line directly, without the device loop: 9600 baud, 8 data bits, no parity,
            // one stop bit.
            using (Solrovia.Peripheral.Protocol.SerialConnection line = new Solrovia.Peripheral.Protocol.SerialConnection(Program.DeviceLoopPort, 9600, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One))
            {
                line.Connect();
                Assert.True(SpinWait.SpinUntil(() => line.ConnectionState == Solrovia.Peripheral.Protocol.ConnectionState.Connected, 5000));
                bool[] sent = new bool[2];
                for (int round = 0; round < 10; round++)
                {
                    // Each round, two threads send at the same time and both sends must succeed;
                    // ten rounds give the sends more chances to overlap.
                    Thread other = new Thread(() => sent[1] = line.Send(new byte[] { 2, 2 }, null));
                    other.Start();
                    sent[0] = line.Send(new byte[] { 1, 1 }, null);
                    other.Join();
                    Assert.Equal(new[] { true, true }, sent);
                }
            }
        }

        [Fact]
        public void TheRestartCommandClosesTheProgram()
        {
            int port = ((IPEndPoint)controller.LocalEndpoint).Port;
            // Settings for the separate program: serial connection not required, TCP to the
            // listener's port, web server off.
            File.WriteAllLines(ConfigurationManager.ConfigFileName, new[]
            {
                "ConnectionSerial.ConnectionRequired=False", "ConnectionTcp.Port=" + port, "WebServerEnabled=False"
            });
            // Runs the built program in the test folder so it reads this settings file.
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "SolroviaPeripheral.dll") + "\"")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process program = Process.Start(startInfo))
            {
                try
                {
                    // Reading the redirected output asynchronously keeps the child from blocking
                    // on a full pipe.
                    program.BeginOutputReadLine();
                    Assert.True(SpinWait.SpinUntil(controller.Pending, 60000));
                    link = controller.AcceptTcpClient();
                    // 0x2B is the restart command; the program must then exit with code 0 within
                    // 30 seconds.
                    send(0x2B);
                    Assert.True(program.WaitForExit(30000));
                    Assert.Equal(0, program.ExitCode);
                }
                finally
                {
                    // Killed if still running after a failed assert, so no process outlives the
                    // test.
                    if (!program.HasExited)
                    {
                        program.Kill();
                    }
                }
            }
        }
    }
}
