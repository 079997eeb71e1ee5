namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Threading;
    using Solrovia.Peripheral;
    using Solrovia.Peripheral.CardReader;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Common.Status;
    using Solrovia.Peripheral.Communications;
    using Solrovia.Peripheral.Hal;
    using Solrovia.Peripheral.Messaging;
    using Xunit;
    using InputStatus = Solrovia.Peripheral.Common.InputStatus;

    /// <summary>
    /// The card readers as Program joins them: cards are presented on the board stand-in's
    /// card-reader interface, the controller (a loopback listener) sends its frames over the
    /// TCP/IP link and reads the alarms; the door shows on the board's output expander.
    /// </summary>
    public class CardReaderTests : IDisposable
    {
        const int device = 1;
        // Reader types and the output pins (expander 39) of the strike, green LED, red LED, buzzer.
        const byte configurable = (byte)CardReaderType.ReaderNotConfigured;
        const byte strike = 0x08, green = 0x04, red = 0x02, buzzer = 0x01;

        readonly string previousFolder = Directory.GetCurrentDirectory();
        readonly string folder = Path.Combine(Path.GetTempPath(), "solrovia-cards-" + Guid.NewGuid().ToString("N"));
        TcpListener controller = new TcpListener(IPAddress.Loopback, 0);
        readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
        readonly List<CardReaderManager> managers = new List<CardReaderManager>();
        EventHandler<CardReadEventArgs> cardRead;
        CardReaderManager manager;
        CommunicationsManager communications;
        TcpClient link;

        public CardReaderTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Board.Reset();
            controller.Start();
            ConfigurationManager.CreateInstance(DataFlash.Instance);
            StatusManager.CreateInstance().OnboardOutputs = OnboardOutputs.CreateInstance();
            StatusManager.Instance.DeviceResponseProcessor = DeviceResponseProcessor.CreateInstance();
            OnboardInputs.Instance.Scan();
        }

        public void Dispose()
        {
            Cri.CardRead -= cardRead;
            foreach (CardReaderManager each in managers)
            {
                each.Dispose();
            }
            if (communications != null)
            {
                communications.Dispose();
            }
            if (link != null)
            {
                link.Close();
            }
            controller.Stop();
            Board.Reset();
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts as Main does: the card reader manager (a new one, or the program's), the device
        /// loop over TCP/IP with it, then the manager set going and given the card reads.
        /// </summary>
        void start(CardReaderManager cardReaderManager = null)
        {
            manager = cardReaderManager ?? restart();
            waitForLoading(manager);
            int port = ((IPEndPoint)controller.LocalEndpoint).Port;
            ConfigurationManager.Instance.ConnectionTcp = new IPConnectionConfiguration(true, false, new NetworkAddress("127.0.0.1"), port, 0, device);
            typeof(CommandProcessor).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            communications = Program.StartDeviceLoop(null, manager);
            connect();
            manager.Initialize();
            CardReaderManager joined = manager;
            cardRead = (sender, e) => Program.ScanCard(joined, e);
            Cri.CardRead += cardRead;
        }

        /// <summary>
        /// A card reader manager as after a restart: it loads its degraded memory from the data
        /// flash (the wait is for that load).
        /// </summary>
        CardReaderManager restart()
        {
            CardReaderManager created = new CardReaderManager();
            managers.Add(created);
            waitForLoading(created);
            return created;
        }

        static void waitForLoading(CardReaderManager cardReaderManager)
        {
            object memory = typeof(CardReaderManager).GetField("degradedMemory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cardReaderManager);
            Assert.True(SpinWait.SpinUntil(() => ((DegradedMemoryAgent)memory).LoadingFinish, 30000));
        }

        void connect()
        {
            Assert.True(SpinWait.SpinUntil(controller.Pending, 5000));
            link = controller.AcceptTcpClient();
            Assert.True(SpinWait.SpinUntil(communications.IsAnyConnectionValid, 5000));
            new Thread(readFrames) { IsBackground = true }.Start(link);
        }

        /// <summary>
        /// The controller goes away (it stops listening, so the device cannot reconnect).
        /// </summary>
        void disconnect()
        {
            controller.Stop();
            link.Close();
            Assert.True(SpinWait.SpinUntil(() => !communications.IsAnyConnectionValid(), 5000));
        }

        /// <summary>
        /// The controller is back on its port; the device reconnects.
        /// </summary>
        void reconnect()
        {
            controller = new TcpListener(IPAddress.Loopback, ConfigurationManager.Instance.ConnectionTcp.Port);
            controller.Start();
            connect();
        }

        void readFrames(object client)
        {
            DeviceLoopFrame.Reader frames = new DeviceLoopFrame.Reader();
            byte[] buffer = new byte[1024];
            try
            {
                NetworkStream stream = ((TcpClient)client).GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    frames.Add(buffer, 0, read).ForEach(received.Add);
                }
            }
            catch (Exception)
            {
            }
        }

        void sendTo(int address, int functionCode, params byte[] data)
        {
            byte[] frame = DeviceLoopFrame.Build(address, functionCode, data, 0, data.Length);
            link.GetStream().Write(frame, 0, frame.Length);
        }

        void send(int functionCode, params byte[] data)
        {
            sendTo(device, functionCode, data);
        }

        /// <summary>
        /// The data of the next frame with the function code, skipping others.
        /// </summary>
        byte[] expect(int functionCode, int milliseconds = 5000)
        {
            byte[] frame;
            while (received.TryTake(out frame, milliseconds))
            {
                if (DeviceLoopFrame.FunctionCode(frame) == functionCode)
                {
                    return frame.Skip(3).Take(DeviceLoopFrame.DataLength(frame)).ToArray();
                }
            }
            throw new Xunit.Sdk.XunitException("No frame 0x" + functionCode.ToString("X2"));
        }

        /// <summary>
        /// Waits for the reply to a status request, so everything sent before has been acted on;
        /// returns the function codes of the frames that came before it.
        /// </summary>
        List<int> sync()
        {
            List<int> before = new List<int>();
            send(0x04);
            byte[] frame;
            while (received.TryTake(out frame, 5000) && DeviceLoopFrame.FunctionCode(frame) != 0x04)
            {
                before.Add(DeviceLoopFrame.FunctionCode(frame));
            }
            Assert.NotNull(frame);
            return before;
        }

        /// <summary>
        /// Reader initialization (0x22) of reader 1: strike 2 s, accept/denied/invalid feedback 1 s
        /// with the buzzer on, a 4-digit PIN, Wiegand 26 designators 3, 1, 2 (Wiegand 26 reports the
        /// facility and issue designators).
        /// </summary>
        void initialize(byte readerType, int reader = 0)
        {
            send(0x22, (byte)reader, readerType, 0, 0, 20, 0, 10, 0, 0, 10, 0, 0, 10, 0, 4, 5, 3, 1, 2);
            sync();
        }

        /// <summary>
        /// The controller's access response (0x1C) for reader 1: strike for strikeSeconds, buzzer
        /// and accept LED on for a second; the denied LED is included with no time and no normal
        /// change; store asks to keep the card in degraded memory.
        /// </summary>
        void grant(int strikeSeconds, bool store)
        {
            // The controller's answer comes after the device has taken note of the card it sent.
            Thread.Sleep(100);
            send(0x1C, 0, (byte)(0x0F | (store ? 0x20 : 0)), (byte)CardReaderStrikeType.SetTime, 0, (byte)strikeSeconds, 0,
                0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// A Wiegand 26 card: even parity, 8 facility bits, 16 code bits, odd parity.
        /// </summary>
        static byte[] wiegand26(int facility, int code)
        {
            return bits(parity(((long)facility << 16) | (uint)code, 24), 26);
        }

        /// <summary>
        /// The data bits with an even parity bit before them (over the first half) and an odd one
        /// after them (over the second half).
        /// </summary>
        static long parity(long data, int length)
        {
            int half = length / 2;
            long card = data << 1;
            if (popCount(data >> (length - half)) % 2 == 1)
            {
                card |= 1L << (length + 1);
            }
            if (popCount(data & ((1L << (length - half)) - 1)) % 2 == 0)
            {
                card |= 1;
            }
            return card;
        }

        static int popCount(long value)
        {
            int count = 0;
            for (; value != 0; value >>= 1)
            {
                count += (int)(value & 1);
            }
            return count;
        }

        /// <summary>
        /// The low `length` bits of value as card data, first bit in the top bit of byte 0.
        /// </summary>
        static byte[] bits(long value, int length)
        {
            byte[] data = new byte[32];
            for (int i = 0; i < length; i++)
            {
                if (((value >> (length - 1 - i)) & 1) != 0)
                {
                    data[i / 8] |= (byte)(0x80 >> (i % 8));
                }
            }
            return data;
        }

        /// <summary>
        /// A card presented at door 1's first reader (the manager's reader 1).
        /// </summary>
        static void present(byte[] card, int length, int door = 1)
        {
            Board.PresentCard(door, 0, card, length, false);
        }

        static byte outputs()
        {
            return Board.GetExpanderOutputs(IOExpanderDevice.IOExpander39);
        }

        static void waitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Assert.True(SpinWait.SpinUntil(condition, milliseconds));
        }

        /// <summary>
        /// The card's code (5 bytes), facility (2) and issue (1), as the controller names it.
        /// </summary>
        static byte[] named(int facility, int code)
        {
            return new byte[] { 0, 0, 0, (byte)(code >> 8), (byte)code, 0, (byte)facility, 0 };
        }

        [Fact]
        public void ACardIsSentAsTheAlarmItsReaderTypeSelectsAndAnUnknownFormatGivesInvalidScanFeedback()
        {
            start();
            initialize(configurable);
            initialize((byte)CardReaderType.SigmaReaderFormat105, 1);

            present(wiegand26(12, 3456), 26);
            Assert.Equal(new byte[] { 0, configurable, 0, 0, 1, 2, 5, 0, 0, 0, 0x0D, 0x80, 2, 0, 12, 1, 0 }, expect(0x18));

            // Door 2's first reader is reader 2, a format 105 reader: the raw card.
            present(new byte[] { 0xAB, 0xCD, 0xE0 }, 19, 2);
            byte[] raw = expect(0x19);
            Assert.Equal(new byte[] { 1, (byte)CardReaderType.SigmaReaderFormat105, 19, 32, 0xAB, 0xCD, 0xE0 }, raw.Take(7).ToArray());

            // A card at door 1's second reader (no port of the manager's) is left alone, and the
            // next card is still read.
            Board.PresentCard(1, 1, wiegand26(12, 3456), 26, false);
            Thread.Sleep(200);
            present(wiegand26(12, 3457), 26);
            Assert.Equal(new byte[] { 0x0D, 0x81 }, expect(0x18).Skip(10).Take(2).ToArray());

            // A 27-bit card matches no format: red LED and buzzer for the invalid-scan time.
            present(wiegand26(12, 3456), 27);
            waitFor(() => outputs() == (red | buzzer));
            waitFor(() => outputs() == 0, 2000);
        }

        [Fact]
        public void TheAccessResponseOpensTheStrikeAndDrivesLedAndBuzzerForItsTimesThenReturnsThem()
        {
            start();
            initialize(configurable);
            present(wiegand26(12, 3456), 26);
            expect(0x18);

            grant(2, false);
            waitFor(() => outputs() == (strike | green | buzzer));
            // LED and buzzer go back after their second, the strike after its two.
            waitFor(() => outputs() == strike, 2500);
            waitFor(() => outputs() == 0, 3000);
            Thread.Sleep(300);
            Assert.Equal(0, outputs());
        }

        [Fact]
        public void InitializationCodeMasksAndParityChangeHowTheNextCardIsDecoded()
        {
            start();
            initialize(configurable);
            // A 34-bit card: even parity, 16 facility bits, 16 code bits, odd parity.
            byte[] card = bits(parity((0x1234L << 16) | 0x5678, 32), 34);
            present(card, 34);
            waitFor(() => outputs() == (red | buzzer));

            // Format 1: 34 bits, designators 7, 8, 9, facility at bit 1 (16 bits), code at bit 17.
            send(0x24, 0, 1, 34, 7, 8, 9, 1, 16, 0, 0, 17, 16);
            sync();
            present(card, 34);
            Assert.Equal(new byte[] { 0, configurable, 1, 7, 8, 9, 5, 0, 0, 0, 0x56, 0x78, 2, 0x12, 0x34, 1, 0 }, expect(0x18));

            // Parity for the 34-bit format: the first half must now be odd, so the card is refused.
            byte[] first = { 0xFF, 0xFF, 0x80, 0, 0, 0, 0, 0 }, second = { 0, 0, 0x7F, 0xFF, 0xC0, 0, 0, 0 };
            send(0x26, new byte[] { 0, 34, 0, 3 }.Concat(first).Concat(new byte[] { 3 }).Concat(second).Concat(new byte[9]).ToArray());
            sync();
            present(card, 34);
            Assert.DoesNotContain(0x18, sync());

            // A new initialization changes the Wiegand 26 designators reported.
            send(0x22, 0, configurable, 0, 0, 20, 0, 10, 0, 0, 10, 0, 0, 10, 0, 4, 5, 4, 5, 6);
            sync();
            present(wiegand26(1, 2), 26);
            Assert.Equal(new byte[] { 5, 6 }, expect(0x18).Skip(4).Take(2).ToArray());
        }

        [Fact]
        public void APinOfTheConfiguredLengthIsSentAsOneNumberInputAlarm()
        {
            start();
            initialize((byte)CardReaderType.ProximityReaderFormat052);
            foreach (byte key in new byte[] { 1, 2, 3, 4 })
            {
                present(new byte[] { (byte)(key << 4) }, 4);
                Thread.Sleep(100);
            }
            Assert.Equal(new byte[] { 0, (byte)CardReaderType.ProximityReaderFormat052, 1, 2, 3, 4 }, expect(0x1B));
            present(new byte[] { 0x50 }, 4);
            Assert.DoesNotContain(0x1B, sync());
        }

        [Fact]
        public void APinEnteredAfterACardLeavesThatCardToBeStored()
        {
            start();
            initialize((byte)CardReaderType.ProximityReaderFormat052);
            present(wiegand26(12, 2000), 26);
            expect(0x18);
            foreach (byte key in new byte[] { 1, 2, 3, 4 })
            {
                present(new byte[] { (byte)(key << 4) }, 4);
                Thread.Sleep(100);
            }
            expect(0x1B);
            grant(0, true);
            sync();

            disconnect();
            present(wiegand26(12, 2000), 26);
            waitFor(() => (outputs() & strike) != 0);
        }

        [Fact]
        public void OfflineTheMasterAndStoredCardsAreGrantedOthersDeniedAndTheEventsSentWhenBack()
        {
            start();
            initialize(configurable);
            // The master card, then a card the controller asks to keep.
            send(0x1E, new byte[] { 0, 0x03 }.Concat(named(12, 1000)).ToArray());
            present(wiegand26(12, 2000), 26);
            expect(0x18);
            grant(1, true);
            waitFor(() => manager.CountCardholder() == 1);
            waitFor(() => outputs() == 0, 3000);

            disconnect();
            foreach (int code in new[] { 1000, 2000 })
            {
                present(wiegand26(12, code), 26);
                waitFor(() => outputs() == (strike | green | buzzer));
                waitFor(() => outputs() == 0, 4000);
            }
            present(wiegand26(12, 3000), 26);
            waitFor(() => outputs() == (red | buzzer));
            waitFor(() => outputs() == 0, 3000);

            // Back online: the two granted cards, in order, once the controller initializes again.
            reconnect();
            initialize(configurable);
            Assert.Equal(new byte[] { 0x03, 0xE8 }, expect(0x1F, 10000).Skip(9).Take(2).ToArray());
            Assert.Equal(new byte[] { 0x07, 0xD0 }, expect(0x1F).Skip(9).Take(2).ToArray());
        }

        [Fact]
        public void AddingDeletingAndClearingCardsChangesOfflineAccessAndSurvivesARestart()
        {
            start();
            initialize(configurable);
            foreach (int code in new[] { 1, 2, 3, 4, 5 })
            {
                present(wiegand26(12, code), 26);
                expect(0x18);
                grant(0, true);
                sync();
            }
            Assert.Equal(5, manager.CountCardholder());
            // Saved to the data flash soon after the change.
            Thread.Sleep(3000);

            // Card 1 dropped by a unicast, card 2 by a broadcast, card 3 by its raw bits.
            send(0xFB, new byte[] { 0 }.Concat(named(12, 1)).ToArray());
            sendTo(0xFF, 0x03, new byte[] { 0 }.Concat(named(12, 2)).ToArray());
            sendTo(0xFF, 0x04, new byte[] { 26 }.Concat(wiegand26(12, 3).Take(4)).ToArray());
            waitFor(() => manager.CountCardholder() == 2);
            // Card 4 deleted and stored again before the save.
            send(0xFB, new byte[] { 0 }.Concat(named(12, 4)).ToArray());
            waitFor(() => manager.CountCardholder() == 1);
            present(wiegand26(12, 4), 26);
            expect(0x18);
            grant(0, true);
            sync();
            Thread.Sleep(2500);
            // Cards 4 and 5 hold one slot each on the first card page of the data flash.
            DegradedMemoryCardsRecord page = new DegradedMemoryCardsRecord();
            byte[] pageData = new byte[264];
            DataFlash.Instance.ReadData(330264 + 20 * 264, pageData);
            Assert.True(page.Deserialize(pageData));
            Assert.Equal(2, page.Cards.Count(slot => slot.IsValidCard));

            // After a restart with no controller, cards 4 and 5 open the door, card 1 does not.
            disconnect();
            CardReaderManager restarted = restart();
            Assert.Equal(2, restarted.CountCardholder());
            restarted.ProcessScan(CardReaderPortType.Reader1, 26, wiegand26(12, 5), true);
            waitFor(() => (outputs() & strike) != 0);
            restarted.ProcessScan(CardReaderPortType.Reader1, 26, wiegand26(12, 4), true);
            Assert.NotEqual(0, outputs() & strike);
            waitFor(() => outputs() == 0, 4000);
            restarted.ProcessScan(CardReaderPortType.Reader1, 26, wiegand26(12, 1), true);
            waitFor(() => outputs() == (red | buzzer));

            // Clearing (the range 0...0 to FF...FF) empties it.
            restarted.ProcessDegradedModeLegacyCodeActionBroadcast(new ReaderDegradedMemoryConfig
            {
                CardRange = true,
                FirstCard = new ReaderDegradedCardRecord { Code = new byte[5], Facility = new byte[2], Issue = new byte[1] },
                SecondCard = new ReaderDegradedCardRecord { Code = Enumerable.Repeat((byte)0xFF, 5).ToArray(), Facility = new byte[] { 0xFF, 0xFF }, Issue = new byte[] { 0xFF } }
            }, null);
            Assert.Equal(0, restarted.CountCardholder());
        }

        [Fact]
        public void ADropEndsWhenACardIsStoredWhileItWalksTheStoredCards()
        {
            start();
            initialize(configurable);
            DegradedMemoryAgent memory = (DegradedMemoryAgent)typeof(CardReaderManager).GetField("degradedMemory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            FieldInfo dropThread = typeof(CardReaderManager).GetField("degradedDropCardThread", BindingFlags.NonPublic | BindingFlags.Instance);
            memory.AddCard(wiegand26(12, 1), 26);
            memory.AddCard(wiegand26(12, 2), 26);
            lock (memory.CardsLock)
            {
                // The drop of a card not held counts the two cards and waits here to read one.
                manager.ProcessDegradedModeLegacyCodeActionBroadcast(new ReaderDegradedMemoryConfig
                {
                    FirstCard = new ReaderDegradedCardRecord { Code = new byte[5], Facility = new byte[2], Issue = new byte[1] }
                }, null);
                Thread.Sleep(300);
                waitFor(() => (((Thread)dropThread.GetValue(manager)).ThreadState & ThreadState.WaitSleepJoin) != 0);
                memory.AddCard(wiegand26(12, 3), 26);
            }
            waitFor(() => dropThread.GetValue(manager) == null);
        }

        [Fact]
        public void TheCodeMasksAreKeptWithTheCardsForAnOfflineRestart()
        {
            start();
            initialize(configurable);
            send(0x24, 0, 1, 34, 7, 8, 9, 1, 16, 0, 0, 17, 16);
            sync();
            byte[] card = bits(parity((0x1234L << 16) | 0x5678, 32), 34);
            present(card, 34);
            expect(0x18);
            grant(0, true);
            sync();
            Thread.Sleep(3000);

            disconnect();
            CardReaderManager restarted = restart();
            restarted.ProcessScan(CardReaderPortType.Reader1, 34, card, true);
            waitFor(() => (outputs() & strike) != 0);
        }

        [Fact]
        public void DoorContactEgressAndStrikeSensorChangesAreSentAsReaderInputAlarms()
        {
            start();
            initialize(configurable);
            int[] open = { 600, 250, 250 };
            for (int input = 8; input <= 10; input++)
            {
                Board.SetAdc(AdcDevice.ControllerPrimary, input, 600);
                OnboardInputs.Instance.Scan();
                byte[] alarm = expect(0x1A);
                Assert.Equal(new byte[] { 0, configurable }, alarm.Take(2).ToArray());
                // Contact, egress, strike sensor, spare: each input changed so far is on.
                Assert.Equal(Enumerable.Range(8, 4).Select(i => (byte)(i <= input ? InputStatus.On : InputStatus.Off)).ToArray(), alarm.Skip(2).ToArray());
            }
        }

        [Fact]
        public void AnInitializedReaderIsAnsweredForOnceByOsdpReaderInfoAndHasItsByteInTheTamperAndPowerReply()
        {
            start();
            initialize(configurable, 1);
            initialize(configurable, 1);
            send(0x4A);
            Assert.Equal(new byte[] { 1 }, expect(0x4A));
            Assert.DoesNotContain(0x4A, sync());
            send(0x03);
            Assert.Equal(new byte[] { (byte)ReaderOnlineTamperStatus.Online }, expect(0x03).Skip(3));
        }

        [Fact]
        public void TheNotifyReaderCommandShowsTheSecurityLevelAtTheReadersItNames()
        {
            start();
            initialize(configurable);
            send(0x3A, 0x01, 1);
            waitFor(() => outputs() == green);
            send(0x3A, 0x03, 4);
            waitFor(() => outputs() == red);
            send(0x3A, 0x01, 0);
            waitFor(() => outputs() == 0);
        }

        [Fact]
        public void TheStatusPageCardCountIsTheNumberOfCardsHeld()
        {
            int port;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ConfigurationManager.Instance.WebServerPort = port;
            Solrovia.Peripheral.WebServer.HttpServer server = Program.StartWebServer();
            try
            {
                start(CardReaderManager.Instance);
                initialize(configurable);
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    Func<int> count = () => (int)Newtonsoft.Json.Linq.JToken.Parse(client.GetStringAsync("http://127.0.0.1:" + port + "/SystemStatusPage").Result)["CardsCount"];
                    int before = count();
                    Assert.Equal(CardReaderManager.Instance.CountCardholder(), before);
                    present(wiegand26(99, 777), 26);
                    expect(0x18);
                    grant(0, true);
                    sync();
                    Assert.Equal(before + 1, count());
                    sendTo(0xFF, 0x03, new byte[] { 0x08 }.Concat(new byte[8]).Concat(Enumerable.Repeat((byte)0xFF, 8)).ToArray());
                    sync();
                    Assert.Equal(0, count());
                }
            }
            finally
            {
                server.Stop();
                // The program's manager is left with no reader, as other tests find it.
                CardReaderManager.Instance.Dispose();
            }
        }
    }
}
