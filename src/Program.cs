namespace Solrovia.Peripheral
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using Solrovia.Peripheral.CardReader;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Common.Configuration;
    using Solrovia.Peripheral.Common.Status;
    using Solrovia.Peripheral.Communications;
    using Solrovia.Peripheral.Hal;
    using Solrovia.Peripheral.Protocol;
    using Solrovia.Peripheral.WebServer;
    using Solrovia.Peripheral.Website;

    /// <summary>
    /// The start: creates the program's parts in order, sets them going, waits until it is told
    /// to close (Ctrl+C), then shuts them down.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                Application.Closing = true;
            };

            // Storage: the restricted, public and SD regions are checked, repaired and mounted,
            // and boot.log written. A failure has already set Application.Closing.
            if (!StoreManager.InitializeStorage())
            {
                return 1;
            }

            // Settings: read from the settings file (a missing file is written with the
            // defaults) and the board's boot block; then the live status.
            ConfigurationManager settings = ConfigurationManager.CreateInstance(DataFlash.Instance);
            if (!settings.ConfigFileExists())
            {
                settings.UpdateConfigFile(ConfigurationUpdateReason.Defaults);
            }
            StatusManager.CreateInstance();

            // The hardware layer: outputs, the tamper/power and push-button scans, the input
            // scanner, the card-reader interface, the USB monitor, the expansion cards, the NAND
            // firmware updater; then the status LED leaves its start-up pattern.
            StatusManager.Instance.OnboardOutputs = OnboardOutputs.CreateInstance();
            Pcb.SubscribeToConfigurationChanged();
            Pcb.StartPushButtonScan();
            OnboardInputs.Instance.StartInputScan();
            Cri.CardRead += (sender, e) => Logger.LogDebugMessage(LoggerClassPrefixes.Cri, () => string.Format("Card read at reader {0}: {1} bits.", e.ReaderNumber, e.Length));
            UsbDevice.Instance.DeviceConnected += (sender, e) => UsbDevice.Instance.AllowNewUsbConnection();
            UsbDevice.Instance.DeviceDisconnected += (sender, e) => UsbDevice.Instance.TerminateUsbDriverScan();
            ExpansionCardManager.Instance.Start();
            StatusManager.Instance.ExpansionCardManager = ExpansionCardManager.Instance;
            FirmwareUpdater firmwareUpdater = new FirmwareUpdater(new NandFlash());
            FirmwareUpdaterManager.FirmwareUpdater = firmwareUpdater;
            StatusLed.ClearStatus(SystemStatus.Incomplete);

            // The device loop: the response processor the status reports through, the command
            // processor, and the links to the controller.
            StatusManager.Instance.DeviceResponseProcessor = DeviceResponseProcessor.CreateInstance();
            OnboardInputs.InputChangedStatus += (sender, e) => ReportInputChange(e);
            // The card reader manager (its degraded memory starts loading) goes to the command
            // processor; it is set going once the links exist, as it follows them, and then takes
            // every card the card-reader interface reads.
            CardReaderManager cardReaderManager = CardReaderManager.Instance;
            CommunicationsManager communications = StartDeviceLoop(firmwareUpdater, cardReaderManager);
            cardReaderManager.Initialize();
            Cri.CardRead += (sender, e) => ScanCard(cardReaderManager, e);

            // The admin web site, when the settings enable it.
            HttpServer webServer = StartWebServer();

            Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "Solrovia peripheral running.");

            // Ctrl+C, or the restart command, sets Application.Closing.
            Application.WaitOnClose();

            communications.Dispose();
            if (webServer != null)
            {
                webServer.Stop();
            }

            Logger.LogDebugMessage(LoggerClassPrefixes.General, () => "Solrovia peripheral stopped.");
            return 0;
        }

        /// <summary>
        /// Creates the command processor and the communications manager over the links the
        /// settings use: the RS-485 loop on DeviceLoopPort at the settings' baud rate, and TCP/IP
        /// to the controller's address and port.
        /// </summary>
        public static CommunicationsManager StartDeviceLoop(IFirmwareUpdater firmwareUpdater, ICardReaderManager cardReaderManager)
        {
            CommandProcessor.CreateInstance(firmwareUpdater, cardReaderManager);
            SerialConnectionConfiguration serial = ConfigurationManager.Instance.ConnectionSerial;
            IPConnectionConfiguration tcp = ConfigurationManager.Instance.ConnectionTcp;
            return CommunicationsManager.CreateInstance(
                serial.ConnectionRequired ? new SerialConnection(DeviceLoopPort, serial.BaudRate, Parity.None, 8, StopBits.One) : null,
                tcp.ConnectionRequired ? new TcpIpConnection(tcp.ControllerAddress.ToString(), tcp.Port) : null);
        }

        /// <summary>
        /// Hands a card read at the card-reader interface to the card reader manager. The
        /// interface's Reader01 and Reader02 (the first reader of door 1 and of door 2) are the
        /// manager's Reader1 and Reader2, as their names say; Reader03 and Reader04 have no port
        /// there and go as Unknown. A collision is an invalid scan.
        /// </summary>
        public static void ScanCard(CardReaderManager cardReaderManager, CardReadEventArgs e)
        {
            CardReaderPortType port = CardReaderPortType.Unknown;
            if (e.ReaderNumber == (int)CardReadEventArgs.ReaderNumbers.Reader01)
            {
                port = CardReaderPortType.Reader1;
            }
            else if (e.ReaderNumber == (int)CardReadEventArgs.ReaderNumbers.Reader02)
            {
                port = CardReaderPortType.Reader2;
            }
            cardReaderManager.ProcessScan(port, e.Length, e.Data, !e.Collision);
        }

        /// <summary>
        /// The board's serial port on the RS-485 device loop.
        /// </summary>
        public const string DeviceLoopPort = "COM1";

        /// <summary>
        /// An onboard input's change: kept in the input's status and, for an input the controller
        /// has configured to be reported, sent as its alarm in the form the controller's
        /// messaging flags select (per owner, or at its legacy point).
        /// </summary>
        public static void ReportInputChange(InputChangedStatusEventArgs e)
        {
            int logicalId = ConfigurationManager.Instance.Inputs.LogicalInputId(OwnerType.EightConMainCard, e.InputNumber);
            InputConfiguration configuration = ConfigurationManager.Instance.Inputs[logicalId];
            if (configuration == null)
            {
                return;
            }

            Common.Status.InputStatus status = StatusManager.Instance.Inputs[logicalId];
            status.UnmaskedStatus = e.Status;
            status.AdcValue = OnboardInputs.Instance.CurrentAdcReadings[e.InputNumber];
            if (!configuration.ReportPoint || StatusManager.Instance.DeviceResponseProcessor == null)
            {
                return;
            }

            MessagingFlags messaging = ConfigurationManager.Instance.ControllerMessaging;
            if (messaging.Has(MessagingFlags.Backcompatibility) || messaging.Has(MessagingFlags.AllInputPoints))
            {
                StatusManager.Instance.DeviceResponseProcessor.SendInputChangedStateAlarm(status, OwnerType.EightConMainCard, e.InputNumber);
            }
            else
            {
                StatusManager.Instance.DeviceResponseProcessor.SendLegacyInputChangedStateAlarm(status, OwnerType.EightConMainCard, e.InputNumber, e.InputNumber);
            }
        }

        /// <summary>
        /// Starts the web server on the settings' port with the web site, asking for the
        /// settings' password; null when the settings disable it.
        /// </summary>
        public static HttpServer StartWebServer()
        {
            if (!ConfigurationManager.Instance.WebServerEnabled)
            {
                return null;
            }

            HttpServer webServer = new HttpServer(ConfigurationManager.Instance.WebServerPort, new WebsiteRequestHandler(), () => ConfigurationManager.Instance.WebServerPassword);
            try
            {
                webServer.Start();
            }
            catch (System.Net.HttpListenerException ex)
            {
                // A port in use leaves the device running without its web site.
                Logger.LogErrorMessage(LoggerClassPrefixes.Website, () => "WEB: Unable to start the web server. " + ex.Message);
                return null;
            }
            return webServer;
        }
    }
}
