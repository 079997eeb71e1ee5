/*
 * Tests the settings store and the live status in-process. Each test gets a fresh temporary folder
 * as the process working directory, so ConfigurationManager.CreateInstance(null) reads and writes
 * its settings file there; Dispose moves back and deletes it. Settings tests create a manager,
 * change values inside a changer or directly, write with UpdateConfigFile and read back through a
 * second instance. Status tests go through startBoard, which joins the simulated Board, the
 * settings, the status and the card manager. They then read the resulting output pins and card
 * commands back from Board.
 */
namespace SolroviaPeripheral.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using Solrovia.Configuration.ConfigurationCommon;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Common.Status;
    using Solrovia.Peripheral.Hal;
    using Xunit;

    /// <summary>
    /// The settings (ConfigurationManager) and the live status (StatusManager). Each test runs in
    /// its own working folder, where the settings file is written.
    /// </summary>
    public class SettingsAndStatusTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes directory, so Dispose can return there.
        /// </summary>
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "solrovia-settings-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder. The
        /// working directory is process-wide, and the relative settings file name depends on it.
        /// </summary>
        public SettingsAndStatusTests()
        {
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        /// <summary>
        /// Moves out first so the process is not left inside the folder being deleted.
        /// </summary>
        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Records the reports the status sends to the controller.
        /// </summary>
        public class RecordingResponseProcessor : DispatchProxy
        {
            /// <summary>
            /// Each call's method name and argument array, in call order. It has its own lock
            /// because the status may report from other threads, and readers take the same lock.
            /// </summary>
            public readonly List<KeyValuePair<string, object[]>> Calls = new List<KeyValuePair<string, object[]>>();

            /// <summary>
            /// Records the call and returns null, so every interface method does nothing but get
            /// logged.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                lock (Calls)
                {
                    Calls.Add(new KeyValuePair<string, object[]>(targetMethod.Name, args));
                }
                return null;
            }
        }

        /// <summary>
        /// The settings, the status and the hardware side as the start joins them, on a board
        /// with an 8203 output card in slot 0.
        /// </summary>
        private static StatusManager startBoard()
        {
            // Clears the simulated board so cards and inputs set by an earlier test don't carry
            // over.
            Board.Reset();
            byte[] identity = { 8, (byte)ExpansionCardType.CardOfInputsAndRelayOutputs, 1, 0, 0, 0, 0, 0 };
            // The checksum is filled into the identity bytes before the board is given them.
            ExpansionCardBase.SetChecksum(identity);
            Board.SetExpansionCard(0, identity, null);
            ConfigurationManager.CreateInstance(DataFlash.Instance);
            StatusManager status = StatusManager.CreateInstance();
            status.OnboardOutputs = OnboardOutputs.CreateInstance();
            Pcb.SubscribeToConfigurationChanged();
            // Detection runs after the card is placed on the board, and the manager is handed to
            // the status only once detection has run.
            ExpansionCardManager.Instance.DetectExpansionCards();
            status.ExpansionCardManager = ExpansionCardManager.Instance;
            return status;
        }

        private static int onboardOutputs()
        {
            // The low five bits of expander 39's output register. The onboard pins the tests check
            // all lie there: 0x13 and 0x08 both fit in 0x1F.
            return Board.GetExpanderOutputs(IOExpanderDevice.IOExpander39) & 0x1F;
        }

        private static int cardOutputs(int slot)
        {
            byte[][] commands = Board.GetCardCommands(slot);
            // Byte 2 of the last command written to the card in that slot, which the tests compare
            // with the card's output bits, e.g. 0x0F at rest.
            return commands[commands.Length - 1][2];
        }

        [Fact]
        public void ChangesWrittenByUpdateConfigFileAreReadAtTheNextStart()
        {
            // The folder is empty, so no settings file exists yet and every value is its default.
            ConfigurationManager settings = ConfigurationManager.CreateInstance(null);
            Assert.False(settings.ConfigFileExists());
            Assert.Equal(1, settings.DeviceAddress);
            Assert.Equal("127.0.0.1", settings.ConnectionTcp.ControllerAddress.Address.ToString());

            using (ConfigurationManager.ConfigurationChanger changer = settings.CreateConfigurationChanger())
            {
                settings.DeviceAddress = 5;
                settings.TamperHitCount = 7;
                settings.PowerSupplyType = PowerSupplyType.BatteryMains;
                settings.ControllerMessaging = MessagingFlags.AllInputPoints | MessagingFlags.InputResistanceValues;
                settings.ConnectionTcp = new IPConnectionConfiguration(true, false, new NetworkAddress("127.0.0.1"), 4001, 3, 5);
                settings.SamBlackList = new List<SamBlackListItem> { new SamBlackListItem(1234u, 5u) };
                // Input 2 of Solrovia8204InputCard1 maps to logical input 11, as the read-back of
                // Inputs[11] shows, while Inputs[12] keeps 3.
                settings.Inputs[settings.Inputs.LogicalInputId(OwnerType.Solrovia8204InputCard1, 2)].HitCount = 9;
                settings.Doors[2].DegradedMemoryEnabled = true;
            }
            // Changes made through the changer stay in memory until this call writes the file.
            settings.UpdateConfigFile(ConfigurationUpdateReason.Upload);

            // A second instance reads the file back, as a restart would.
            ConfigurationManager again = ConfigurationManager.CreateInstance(null);
            Assert.True(again.ConfigFileExists());
            Assert.Equal(5, again.DeviceAddress);
            Assert.Equal(7, again.TamperHitCount);
            Assert.Equal(PowerSupplyType.BatteryMains, again.PowerSupplyType);
            Assert.Equal(MessagingFlags.AllInputPoints | MessagingFlags.InputResistanceValues, again.ControllerMessaging);
            Assert.Equal(IPAddress.Loopback, again.ConnectionTcp.ControllerAddress.Address);
            Assert.Equal(3, again.ConnectionTcp.ControllerNumber);
            Assert.Equal(4001, again.ConnectionTcp.Port);
            Assert.Equal(1234u, again.SamBlackList[0].SerialNumber);
            Assert.Equal(9, again.Inputs[11].HitCount);
            Assert.Equal(3, again.Inputs[12].HitCount);
            Assert.True(again.Doors[2].DegradedMemoryEnabled);
            Assert.False(again.Doors[1].DegradedMemoryEnabled);
        }

        [Fact]
        public void AChangerAnnouncesItsChangesOnceWhenDisposed()
        {
            ConfigurationManager settings = ConfigurationManager.CreateInstance(null);
            int announced = 0;
            settings.ConfigurationChanged += (s, e) => announced++;

            using (settings.CreateConfigurationChanger())
            {
                settings.TamperHitCount = 4;
                settings.PowerSupplyType = PowerSupplyType.Mains;
                // Inside a changer the changes are held back, so nothing is announced yet.
                Assert.Equal(0, announced);
            }
            Assert.Equal(1, announced);

            using (settings.CreateConfigurationChanger())
            {
                settings.TamperHitCount = 4;
            }
            // Setting TamperHitCount to the value it already has leaves nothing to announce, so
            // the count stays 1.
            Assert.Equal(1, announced);

            // Without a changer, each change is announced at once.
            settings.TamperHitCount = 5;
            Assert.Equal(2, announced);
        }

        [Fact]
        public void AnUnreadableSettingKeepsItsDefault()
        {
            // There are four lines: a non-numeric address, a good port, an unknown power-supply
            // name, and a line with no '='. Only the port is taken. The others keep their
            // defaults, and none of them stops the read.
            File.WriteAllText(ConfigurationManager.ConfigFileName, "DeviceAddress=abc\nWebServerPort=81\nPowerSupplyType=Solar\nno separator\n");

            ConfigurationManager settings = ConfigurationManager.CreateInstance(null);

            Assert.Equal(1, settings.DeviceAddress);
            Assert.Equal(81, settings.WebServerPort);
            Assert.Equal(PowerSupplyType.None, settings.PowerSupplyType);
        }

        [Fact]
        public void ALineIsRecordedOnlyWhenItsLevelIsWithinTheSettingsLevel()
        {
            ConfigurationManager settings = ConfigurationManager.CreateInstance(null);
            settings.LoggingLevel = LoggingLevel.Error;
            // The level is read at each call, so changing it between calls takes effect at once.
            Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "debug at Error");
            Logger.LogErrorMessage(LoggerClassPrefixes.General, () => "error at Error");
            settings.LoggingLevel = LoggingLevel.Debug;
            Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "debug at Debug");
            Logger.LogErrorMessage(LoggerClassPrefixes.General, () => "error at Debug");

            // EndsWith is used because each recorded line carries a prefix before the message.
            Assert.DoesNotContain(Logger.DebugLog, line => line.EndsWith("debug at Error"));
            Assert.Contains(Logger.ErrorLog, line => line.EndsWith("error at Error"));
            Assert.Contains(Logger.DebugLog, line => line.EndsWith("debug at Debug"));
            Assert.Contains(Logger.ErrorLog, line => line.EndsWith("error at Debug"));
        }

        [Fact]
        public void OutputStatesSetThroughTheStatusReachTheOutputContainers()
        {
            StatusManager status = startBoard();

            // Four states starting at onboard output 1: outputs 1, 3 and 4 on, output 2 off.
            Assert.True(status.Outputs.Update(OwnerType.Onboard, 1, new bool[] { true, false, true, true }));
            // Three states starting at output 2 of Card1; the expected 0x0C on slot 0 has only
            // bits 2 and 3 set.
            Assert.True(status.Outputs.Update(OwnerType.Card1, 2, new bool[] { true, true, true }));

            // Outputs 1, 3 and 4 are pins P4, P1 and P0 of expander 39.
            Assert.Equal(0x13, onboardOutputs());
            Assert.Equal(0x0C, cardOutputs(0));
            // Only slot 0 has a card, so an update for Card2 is refused.
            Assert.False(status.Outputs.Update(OwnerType.Card2, 0, new bool[] { true }));
        }

        [Fact]
        public void TamperReadByTheHardwareLayerIsWhatTheStatusReportsAndSends()
        {
            StatusManager status = startBoard();
            // DispatchProxy.Create builds an object that implements the interface and routes each
            // call to Invoke. The cast through object reaches the recorder behind it.
            IDeviceResponseProcessor responseProcessor = DispatchProxy.Create<IDeviceResponseProcessor, RecordingResponseProcessor>();
            RecordingResponseProcessor recorder = (RecordingResponseProcessor)(object)responseProcessor;
            status.DeviceResponseProcessor = responseProcessor;

            // Input 30 of the local port carries the tamper level here. After each change the test
            // scans five times before checking.
            Board.SetInput(GpioPort.LocalIo, 30, false);
            for (int i = 0; i < 5; i++)
            {
                status.Device.PerformPowerStatusScan();
            }
            Assert.False(status.Device.TamperActive);

            Board.SetInput(GpioPort.LocalIo, 30, true);
            for (int i = 0; i < 5; i++)
            {
                status.Device.PerformPowerStatusScan();
            }

            Assert.True(status.Device.TamperActive);
            lock (recorder.Calls)
            {
                // At least one recorded SendTamperAndPowerSupplyStatus call must have true as its
                // first argument.
                Assert.Contains(recorder.Calls, call => call.Key == "SendTamperAndPowerSupplyStatus" && true.Equals(call.Value[0]));
            }
        }

        [Fact]
        public void ElevatorOutputsAreHeldForTheGivenTimeAndTheExitOutputIsPulsed()
        {
            StatusManager status = startBoard();
            ElevatorOutputsStatus elevator = new ElevatorOutputsStatus();
            try
            {
                // Onboard output 0 on; slot 0 gets 0b1110, inverted: its output 0 on, 1-3 off;
                // held for 1 s, then every output returns to rest.
                elevator.UpdateOutputs(new byte[] { 0x01, 0xFE, 0xFF, 1 });
                // Onboard output 0 shows as bit 0x08, and the card shows 0x01 with its output 0
                // on.
                Assert.Equal(0x08, onboardOutputs());
                Assert.Equal(0x01, cardOutputs(0));
                // The onboard outputs return to rest first, then the card's.
                Assert.True(SpinWait.SpinUntil(() => onboardOutputs() == 0 && cardOutputs(0) == 0x0F, 3000));

                // Offline, an exit request at a floor whose input is neither secure nor open
                // pulses onboard output 0 for 500 ms.
                status.Inputs[1].UnmaskedStatus = Solrovia.Peripheral.Common.InputStatus.Tamper;
                // The pulse sets bit 0x08 until it ends.
                Assert.True(elevator.TriggerOutput(0));
                Assert.Equal(0x08, onboardOutputs());
                Assert.True(SpinWait.SpinUntil(() => onboardOutputs() == 0, 3000));
                // Output number 16 is refused.
                Assert.False(elevator.TriggerOutput(16));

                // Online, at a secured floor with no floor access time, the output is triggered as
                // a runtime exit request triggers it (its pin clears), not released.
                status.Inputs[1].UnmaskedStatus = Solrovia.Peripheral.Common.InputStatus.Closed;
                // Marks the device online so TriggerOutput takes its online branch.
                status.Device.TcpIPConnectionValid = true;
                Assert.True(elevator.TriggerOutput(0));
                // This is the card's rest value 0x0F with output 0's bit cleared.
                Assert.Equal(0x0E, cardOutputs(0));
            }
            finally
            {
                // The elevator's timers are never removed by the class itself.
                foreach (string name in new string[] { "timer", "globalInputTimer" })
                {
                    // Reads the private timer fields by reflection and removes any that were made,
                    // so they don't keep firing into later tests through the shared TimerManager.
                    ISolroviaTimer timer = (ISolroviaTimer)typeof(ElevatorOutputsStatus).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(elevator);
                    if (timer != null)
                    {
                        TimerManager.Instance.RemoveTimer(timer);
                    }
                }
            }
        }
    }
}
