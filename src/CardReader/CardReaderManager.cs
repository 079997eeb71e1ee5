using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.Messaging;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages;
using Solrovia.Peripheral.Communications;
using System.Threading;
using Solrovia.Peripheral.AccessControl;
using StatusManager = Solrovia.Peripheral.Common.Status.StatusManager;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// Access point manger - houses all access point queues, settings and states with persisted storage.
    ///
    /// </summary>
    public class CardReaderManager: ICardReaderManager, IDisposable
    {
        /// <summary>
        /// Window in ms given to RegisterCard for each card sent online. A controller reply that
        /// stores the card in degraded memory reads that record.
        /// </summary>
        private const int controllerCommandMaxResponseTime = 10000; // in msec
        private const int maxDegradedEvents = 5000; // maximum number of degraded events that we can send
        private static CardReaderManager instance = null;
		
		// Input and Output states to identify if they are connected or not.
		private const int doorContactStateIndex = 0;
		private const int egressStateIndex = 1;
		private const int strikeStateIndex = 2;
		private const int spareStateIndex = 3;

		public static event System.EventHandler<System.EventArgs> ConfigurationChanged;
        /// <summary>
        /// Creates the shared instance on first use.
        /// </summary>
        public static CardReaderManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CardReaderManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// The int values of these port types index accessPointConfiguration. The input handler and
        /// the output handlers use reader 1 only.
        /// </summary>
        public const CardReaderPortType EntryReader = CardReaderPortType.Reader1;
        public const CardReaderPortType ExitReader = CardReaderPortType.Reader2;
        
        private DegradedMemoryAgent degradedMemory = null;
        private Queue<AccessPointEventRecordBase> degradedEvents = new Queue<AccessPointEventRecordBase>();
        private object degradedEventsLock = new object();
        private Thread degradedEventsSenderThread = null;
        /// <summary>
        /// Starts true, so an Offline event before the first controller initialization is ignored.
        /// </summary>
        private bool isCommunicationsManagerOffline = true;
        private object configurationsLock = new object();
        //These objects hold the current valid configurations
        // for each of the access points.
        private AccessPointConfiguration[] accessPointConfiguration =
            new AccessPointConfiguration[2];
        private AccessPointPeripheralAgent accessPointPeripherals =
            new AccessPointPeripheralAgent();
        // Degraded drop card
        private Queue<AccessPointLegacyCardRecord> degradedDropCards =
            new Queue<AccessPointLegacyCardRecord>();
        private object degradedDropCardsLock = new object();
        private Thread degradedDropCardThread = null;
        // number of the digital input and output that we use
        // to sense door contacts, etc.
        private int strikeOutputNumber = 0;
        /// <summary>
        /// These are default input and output numbers. The public properties can move them at run
        /// time, and the handlers read the current values on each event.
        /// </summary>
        private int spareInput = 11;
        private int strikeSensorInput = 10;// white
        private int egressSensorInput = 9; // blue
        private int doorContactInput = 8; // green
        /// <summary>
        /// Indexed by the StateIndex constants; all entries start Off.
        /// </summary>
        private InputStatus[] peripheralInputStates = new InputStatus[4];
        private int spareOutputNumber = 1;
        private int greenLedOutputNumber = 2;
        private int redLedOutputNumber = 3;
        private int buzzerOutputNumber = 4;


        /// <summary>
        /// Constructor. This reads the initial peripheral statuses, and
        /// also initializes the default condition for the peripheral devices.
        /// </summary>
        public CardReaderManager()
        {
            try
            {
                // The configurations are created before any handler is subscribed and before
                // AgentCreated is sent, because every handler indexes accessPointConfiguration.
                for (int i = 0; i < 2; i++)
                {
                    accessPointConfiguration[i] = new AccessPointConfiguration();
                }
                accessPointPeripherals.OnStrikeStateChange +=
                    new EventHandler<OutputStateChangeArgs>(accessPointPeripherals_OnStrikeStateChange);
                accessPointPeripherals.OnBuzzerStateChange +=
                    new EventHandler<BuzzerStateChangeArgs>(accessPointPeripherals_OnBuzzerStateChange);
                accessPointPeripherals.OnRedLedStateChange +=
                    new EventHandler<LedStateChangeArgs>(accessPointPeripherals_OnRedLedStateChange);
                accessPointPeripherals.OnGreenLedStateChange +=
                    new EventHandler<LedStateChangeArgs>(accessPointPeripherals_OnGreenLedStateChange);
                accessPointPeripherals.OnSpareOutputStateChange +=
                    new EventHandler<OutputStateChangeArgs>(accessPointPeripherals_OnSpareOutputStateChange);
                peripheralInputStates[doorContactStateIndex] = InputStatus.Off;
                peripheralInputStates[egressStateIndex] = InputStatus.Off; 
                peripheralInputStates[strikeStateIndex] = InputStatus.Off;
                peripheralInputStates[spareStateIndex] = InputStatus.Off; 
                // initialize the degraded memory agent
                degradedMemory = new DegradedMemoryAgent();
                degradedMemory.CardLoadingFinished +=
                    new EventHandler<System.EventArgs>(
                    degradedMemory_CardLoadingFinished);
                degradedMemory.RequestReadersConfiguration +=
                    new EventHandler<System.EventArgs>(
                    degradedMemory_RequestReadersConfiguration);
                // now that we have initialized our reader configurations
                // as well as the configuration loader, we can read in
                // the card data
                degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.AgentCreated);
            }
            catch
            {
                // Failures are only logged; the instance is still created.
                Logger.LogMessage(LoggingLevel.Exceptions,
                    "CRI: Fatal error while creating door environment.");
            }
        }

        /// <summary>
        /// This method is called by the main application once main initialization
        /// is complete. 
        /// </summary>
        public void Initialize()
        {
            // Make sure we do not have a strike energized when we restart the module.
            accessPointPeripherals.ClearStrike();
            // The buzzer and LEDs return to their normal off patterns before inputs and offline
            // events are subscribed, so no input event is handled before the outputs are reset.
            accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.Off, 0, 0);
            accessPointPeripherals.SetNormalRedLed(CardReaderLedType.Off, 0, 0);
            accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.Off, 0, 0);
            //Subscribe to input event change
            OnboardInputs.InputChangedStatus +=
                new EventHandler<InputChangedStatusEventArgs>(inputs_InputChangedStatus);
            //Subscribe to communications manager event change
            CommunicationsManager.Instance.Offline += new EventHandler<EventArgs>(CommunicationsManager_Offline);
        }

        /// <summary>
        /// This function is called by event Offline from CommunicationsManager.
        /// </summary>
        void CommunicationsManager_Offline(object sender, EventArgs e)
        {
            // Acts only on the first Offline after a controller initialization. Later Offline
            // events change nothing. So do any that arrive before the first initialization,
            // because the flag starts true.
            if (!isCommunicationsManagerOffline)
            {
                degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.ConnectionLost);
                enterDegradedMode();
            }
            
            isCommunicationsManagerOffline = true;
        }

        /// <summary>
        /// This function is used by the device loop implementation.  The device loop needs this information
        /// in order to process alarm requests when the controller is offline.
        /// </summary>
        public int StrikeSensorInput
        {
            get
            {
                return strikeSensorInput;
            }
            set
            {
                strikeSensorInput = value;
            }
        }

        /// <summary>
        /// This function is used by the device loop implementation.  The device loop needs this information
        /// in order to process alarm requests when the controller is offline.
        /// </summary>
        public int EgressSensorInput
        {
            get
            {
                return egressSensorInput;
            }
            set
            {
                egressSensorInput = value;
            }
        }

        /// <summary>
        /// This function is used by the device loop implementation.  The device loop needs this information
        /// in order to process alarm requests when the controller is offline.
        /// </summary>
        public int DoorContactInput
        {
            get
            {
                return doorContactInput;
            }
            set
            {
                doorContactInput = value;
            }
        }

        /// <summary>
        /// This function is used by the device loop implementation.  The device loop needs this information
        /// in order to process alarm requests when the controller is offline.
        /// Default input for spare is at eleven. For when device is not a GM1460, the number of input
        /// needs to changed using the peripheral device interface diagnostics. 
        /// </summary>
        public int SpareInput
        {
            get
            {
                return spareInput;
            }
            set
            {
                spareInput = value;
            }
        }

        /// <summary>
        /// This event is raised when an input status changes.  This may
        /// relate to the door contact, the strike or the egress input
        /// on the door environment strip.
        /// 
        /// Since the inputs may have different polarities on different
        /// types of doors, we invert the signals here.
        /// </summary>
        private void inputs_InputChangedStatus(
            Object sender, 
            InputChangedStatusEventArgs e
            )
        {
            try
            {
                // All door inputs belong to reader 1. Its polarity flags decide inversion, and the
                // alarm is always reported for EntryReader, whatever reader 2 is configured as.
                // Until reader 1 has a reader type, changes are neither tracked nor reported, and
                // the stored states keep their last values, which start as Off.
                AccessPointConfiguration config = accessPointConfiguration[0];
                // Check if the reader type is set
                if (config != null && config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
                {
                    bool statusChange = false;
                    // Input numbers are compared with the current field values on every event, so
                    // a change made through the input number properties applies to the next event.
                    // Only the first role in this chain that matches the input number is updated.
                    // Statuses outside the five accepted by peripheralsValidInputState leave the
                    // states untouched and send no alarm.
                    if (e.InputNumber == strikeSensorInput &&
                       peripheralsValidInputState(e.Status))
                    {
                        if (config.DeviceLoopConfig.ReaderInitializationRecord.StrikeNegative)
                        {
                            peripheralInputStates[strikeStateIndex] = invertInputPolarity(e.Status);
                        }
                        else
                        {
                            peripheralInputStates[strikeStateIndex] = e.Status;
                        }
                        statusChange = true;
                    }
                    else if (e.InputNumber == egressSensorInput &&
                       peripheralsValidInputState(e.Status))
                    {
                        if (config.DeviceLoopConfig.ReaderInitializationRecord.EgressNegative)
                        {
                            peripheralInputStates[egressStateIndex] = invertInputPolarity(e.Status);
                        }
                        else
                        {
                            peripheralInputStates[egressStateIndex] = e.Status;
                        }
                        statusChange = true;
                    }
                    else if (e.InputNumber == doorContactInput &&
                       peripheralsValidInputState(e.Status))
                    {
                        if (config.DeviceLoopConfig.ReaderInitializationRecord.ContactNegative)
                        {
                            peripheralInputStates[doorContactStateIndex] = invertInputPolarity(e.Status);
                        }
                        else
                        {
                            peripheralInputStates[doorContactStateIndex] = e.Status;
                        }
                        statusChange = true;
                    }
                    else if (e.InputNumber == spareInput &&
                       peripheralsValidInputState(e.Status))
                    {
                        //There is no negative configuration for spare, we just send a message that the status changed.
                        peripheralInputStates[spareStateIndex] = e.Status;
                        statusChange = true;
                    }
                    // send message to controller
                    if (statusChange)
                    {
                        // Every alarm carries all four input states, so the controller receives a
                        // full snapshot even though only one input changed. The alarm goes out
                        // before any strike action below.
                        ReaderInputStatusChangeConfig inputStatusChange = new ReaderInputStatusChangeConfig();
                        inputStatusChange.ReaderType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;
                        inputStatusChange.ContactState = peripheralInputStates[doorContactStateIndex];
                        inputStatusChange.EgressState = peripheralInputStates[egressStateIndex];
                        inputStatusChange.StrikeState = peripheralInputStates[strikeStateIndex];
                        inputStatusChange.SpareState = peripheralInputStates[spareStateIndex];
                        CommunicationsManager.Instance.SendMessage(
                            new CardReaderInputChangeAlarm(CardReaderManager.EntryReader, inputStatusChange));

                        // process egress (i.e. trigger strike if the controller
                        // has said to, or the sensor itself has been configured to)
                        if (config.DeviceLoopConfig.ReaderInitializationRecord.ProcessEgressLocally &&
                             peripheralInputStates[egressStateIndex] == InputStatus.On)
                        {
                            // Online, egress fires a timed strike of StrikeDuration seconds, or
                            // nothing when that is 0. Offline, KeepStrikeDuringEgress holds the
                            // strike with no timer instead; otherwise the same timed strike is
                            // used. A StrikeDuration of 2.5 gives 2500 ms.
                            if (controllerOnline())
                            {
                                if (config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration > 0)
                                {
                                    accessPointPeripherals.SetStrike(
                                        (int)(config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration * 1000)
                                        );
                                }
                            }
                            // offline
                            else if (config.DeviceLoopConfig.ReaderInitializationRecord.KeepStrikeDuringEgress)
                            {
                                // The strike is held with no timer here. The branch below puts a
                                // timer back on at a later input change while offline.
                                accessPointPeripherals.SetStrike();
                            }
                            else if (config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration > 0)
                            {
                                accessPointPeripherals.SetStrike(
                                    (int)(config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration * 1000)
                                    );
                            }
                        }
                        // process strike state change (if strike is left on without a
                        // timer, we can put the timer back on because we are offline and
                        // we have a timer configured to process)
                        else if (!controllerOnline() &&
                                    accessPointPeripherals.StrikeWithoutTimer &&
                                    config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration > 0
                                    )
                        {
                            // This runs on a change of any door input while egress is not active,
                            // not only on egress release. A strike latched without a timer then
                            // drops after StrikeDuration.
                            accessPointPeripherals.SetStrike((int)(
                                config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration * 1000)
                                );
                        }
                    }
                }
            }
            catch
            {
                // Exceptions are logged and dropped, so the handler never throws back into
                // OnboardInputs.
                Logger.LogMessage(LoggingLevel.Exceptions,
                    "CRI: Fatal error while processing door environment input.");
            }
        }

        /// <summary>
        /// Only On and Off swap. Tamper, ShortCircuit, OpenCircuit and any other value are returned
        /// unchanged.
        /// </summary>
        private static InputStatus invertInputPolarity(InputStatus status)
        {
            if (status == InputStatus.On)
            {
                return InputStatus.Off;
            }
            else if (status == InputStatus.Off)
            {
                return InputStatus.On;
            }
            else
            {
                return status;
            }
        }

        /// <summary>
        /// The input handler ignores statuses outside these five.
        /// </summary>
        private static bool peripheralsValidInputState(InputStatus state)
        {
            switch (state)
            {
                case InputStatus.Off:
                case InputStatus.On:
                case InputStatus.Tamper:
                case InputStatus.ShortCircuit:
                case InputStatus.OpenCircuit:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Property used to get and set the strike output number.  
        /// This property is used to set the correct strike output from the device configuration for
        /// both the diagnostics and HMI applications. The main work is performed by loading 
        /// the configuration file for the strike output number.
        /// This is a SOLROVIA GM1460 specific configuration. 
        /// </summary>
        public int StrikeOutputNumber
        {
            get
            {
                return strikeOutputNumber;
            }
            set
            {
                strikeOutputNumber = value;            
            }
        }



        /// <summary>
        /// Property used to get and set the spare output number.  
        /// This property is used to set the correct spare output from the device configuration for
        /// both the diagnostics and HMI applications. The main work is performed by loading 
        /// the configuration file for the spare output number.
        /// This is a SOLROVIA GM1460 specific configuration. 
        /// </summary>
        public int SpareOutputNumber
        {
            get
            {
                return spareOutputNumber;
            }
            set
            {
                spareOutputNumber = value;
            }
        }

        /// <summary>
        /// Property used to get and set the green led output number.  
        /// This property is used to set the correct green led output from the device configuration for
        /// both the diagnostics and HMI applications. The main work is performed by loading 
        /// the configuration file for the green led output number.
        /// This is a SOLROVIA GM1460 specific configuration. 
        /// </summary>
        public int GreenLedOutputNumber
        {
            get
            {
                return greenLedOutputNumber;
            }
            set
            {
                greenLedOutputNumber = value;
            }
        }

        /// <summary>
        /// Property used to get and set the red led output number.  
        /// This property is used to set the correct red led output from the device configuration for
        /// both the diagnostics and HMI applications. The main work is performed by loading 
        /// the configuration file for the red led output number.
        /// This is a SOLROVIA GM1460 specific configuration. 
        /// </summary>
        public int RedLedOutputNumber
        {
            get
            {
                return redLedOutputNumber;
            }
            set
            {
                redLedOutputNumber = value;
            }
        }

        /// <summary>
        /// Property used to get and set the buzzer output number.  
        /// This property is used to set the correct buzzer output from the device configuration for
        /// both the diagnostics and HMI applications. The main work is performed by loading 
        /// the configuration file for the buzzer output number.
        /// This is a SOLROVIA GM1460 specific configuration. 
        /// </summary>
        public int BuzzerOutputNumber
        {
            get
            {
                return buzzerOutputNumber;
            }
            set
            {
                buzzerOutputNumber = value;
            }
        }

        /// <summary>
        /// This event handler method is called when a timer event result in
        /// the change of the strike.  
        /// This event could also be raised when the controller asks us to
        /// configure the state of the board.
        /// </summary>
        void accessPointPeripherals_OnStrikeStateChange(
            Object sender,
            OutputStateChangeArgs e
            )
        {
            changeStrikeOutputState(e.OutputState);
        }

        /// <summary>
        /// Sets the strike output state on or off, depending
        /// on the 'expected' state, and the settings contained
        /// within the current configuration file.  This allows us
        /// to handle output polarity correctly.
        /// 
        /// This function does not perform any timer logic.
        /// </summary>
        private void changeStrikeOutputState(
            bool expectedState
            )
        {
            // Translates the logical strike state to the pin. With StrikeRelayNormallyClosed,
            // energizing clears the output and releasing sets it. Reader 1's record decides
            // polarity for the single strike output. Nothing is written while reader 1 has no
            // type, so the pin changes only after configuration arrives.
            AccessPointConfiguration config = accessPointConfiguration[0];
            // Check if the reader type is set
            if (config != null && config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
            {
                // set the state
                bool newState = expectedState;
                if (config.DeviceLoopConfig.ReaderInitializationRecord.StrikeRelayNormallyClosed)
                {
                    newState = !newState;
                }
                if (newState)
                {
                    OnboardOutputs.Instance.SetOutput(strikeOutputNumber);
                }
                else
                {
                    OnboardOutputs.Instance.ClearOutput(strikeOutputNumber);
                }   
            }
        }

        /// <summary>
        /// This event handler method is called when a timer event result
        /// in the change of the strike or spare state.  
        /// This event could also be raised when the controller asks us to
        /// configure the state of the board.
        /// </summary>
        void accessPointPeripherals_OnSpareOutputStateChange(
            Object sender,
            OutputStateChangeArgs e
            )
        {
            // Unlike the strike, the spare output has no polarity setting: true always sets the
            // pin. It follows reader 1's configuration only and is left alone while reader 1 has
            // no type.
            AccessPointConfiguration config = accessPointConfiguration[0];
            // Check if the reader type is set
            if (config != null && config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
            {
                // set the state
                if (e.OutputState)
                {
                    OnboardOutputs.Instance.SetOutput(spareOutputNumber);
                }
                else
                {
                     OnboardOutputs.Instance.ClearOutput(spareOutputNumber);
                }   
            }
        }

        /// <summary>
        /// This event handler method is called when a timer event result in
        /// the change of the buzzer. 
        /// This event could also be raised when the controller asks us to
        /// configure the state of the board.
        /// </summary>
        void accessPointPeripherals_OnBuzzerStateChange(
            Object sender,
            BuzzerStateChangeArgs e
            )
        {
            // Like the spare output, the buzzer has no polarity setting and is driven only once
            // reader 1 has a reader type.
            AccessPointConfiguration config = accessPointConfiguration[0];
            // Only update outputs if the reader type is set
            if (config != null && config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
            {
                if (e.BuzzerState)
                {
                    OnboardOutputs.Instance.SetOutput(buzzerOutputNumber);
                }
                else
                {
                    OnboardOutputs.Instance.ClearOutput(buzzerOutputNumber);
                }   
            }
        }

        /// <summary>
        /// This event handler method is called when a timer event result in
        /// the change of the Red led ouput.
        /// This event could also be raised when the controller asks us to
        /// configure the state of the board.
        /// </summary>
        void accessPointPeripherals_OnRedLedStateChange(
            Object sender,
            LedStateChangeArgs e
            )
        {
            // The red LED has no polarity setting and is driven only once reader 1 has a reader
            // type.
            AccessPointConfiguration config = accessPointConfiguration[0];
            // Only update outputs if the reader type is set
            if (config != null && config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
            {
                if (e.LedState)
                {
                    OnboardOutputs.Instance.SetOutput(redLedOutputNumber);
                }
                else
                {
                    OnboardOutputs.Instance.ClearOutput(redLedOutputNumber);
                }   
            }
        }

        /// <summary>
        /// This event handler method is called when a timer event result in
        /// the change of the Green led ouput.
        /// This event could also be raised when the controller asks us to
        /// configure the state of the board.
        /// </summary>
        void accessPointPeripherals_OnGreenLedStateChange(
            Object sender,
            LedStateChangeArgs e
            )
        {
            // The green LED has no polarity setting and is driven only once reader 1 has a reader
            // type.
            AccessPointConfiguration config = accessPointConfiguration[0];
            // Only update outputs if the reader type is set
            if (config != null && config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
            {
                // set the state
                if (e.LedState)
                {
                    OnboardOutputs.Instance.SetOutput(greenLedOutputNumber);
                }
                else
                {
                    OnboardOutputs.Instance.ClearOutput(greenLedOutputNumber);
                }   
            }
        }

        /// <summary>
        /// This method is called by the device loop processing
        /// module.  The module is responsible for opening
        /// and reading card readers.
        ///
        /// Cards are processed depending on the connection state.  
        ///
        /// Control the sourcing of card data by:
        ///
        /// A) Are we connected?
        ///    If not, we will run the card readers in a mode where a card is only
        ///    accepted if it is already on the file (using active time codes).
        ///
        /// B) If so, are we in degraded mode?
        ///    If so, we will run the card readers in a mode where a card is only
        ///    accepted if it is already on the file (using active time codes).
        ///
        /// C) If we are online, then run in mode to submit the card to the server.
        ///
        /// </summary>
        public void ProcessScan(
            CardReaderPortType readerNumber,
            int cardLength,
            byte[] cardData,
            bool valid
            )
        {
            // An invalid format still gives invalid-scan feedback. Scans outside 4 to 256 bits,
            // and scans on a reader with no configuration or no type, are dropped with no LED,
            // buzzer or message.
            // So are scans on a reader other than Reader1 and Reader2.
            if (readerNumber != CardReaderPortType.Reader1 && readerNumber != CardReaderPortType.Reader2)
            {
                return;
            }
            if (!valid)
            {
                // invalid card format
                processInvalidScan(readerNumber);
                return;
            }

            // first, validate that the card data
            // is within our expected ranges.
            if (cardLength < 4 || cardLength > 256)
            {
                // do not process
                return;
            }
            // readerNumber is used directly as the index. This code treats (int)Reader1 as 0 and
            // (int)Reader2 as 1.
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                // do not process - this reader number is invalid
                return;
            }
            // Check if the reader type is set
            if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
            {
                return;
            }

            // Online here means that any connection is valid. This can differ from
            // isCommunicationsManagerOffline, which is cleared only when the controller sends a
            // reader initialization.
            CardReaderType readerType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;

            // Process the scan based upon connection status
            // and degraded mode support (if we are right now
            // degraded or not)
            if (controllerOnline())
            {

                if (readerType != CardReaderType.ReaderIsNotSet)
                {
                    bool success = false;
                    // We are online.
                    // We want to submit the card to the
                    // controller for validation and processing.
                    // parse the command depending upon what type
                    // of card reader we have
                    if (readerType == CardReaderType.SigmaReaderFormat105)
                    {
                        if (processRawCardRequest(readerNumber, cardLength, cardData))
                        {
                            success = true;
                        }
                    }
                    else if (processLegacyControllerRequest(readerNumber, cardLength, cardData))
                    {
                        success = true;
                    }
                    // if we were successful in processing the command for either format,
                    // then we want to record the card so that we can immediately update
                    // our records if the controller tells us to store the card locally.
                    if (success)
                    {
                        // The card is registered only after a successful send, so a later
                        // controller reply with StoreCardInDegradedMemory stores exactly this
                        // scan.
                        // Keypad keys (the 4- and 8-bit scans of a legacy reader) are no card and
                        // leave the card registered before them.
                        if (readerType == CardReaderType.SigmaReaderFormat105 || (cardLength != 4 && cardLength != 8))
                        {
                            saveLastCardForControllerResponse(readerNumber, cardLength, cardData);
                        }
                        return;
                    }
                    // if either routine returns failure, its because we don't have
                    // any card format which is capable of representing this card.
                    // process as invalid scan
                    processInvalidScan(readerNumber);


                }
            }
            else
            {
                int cardIndex;

                // Format 105 cards are matched only by their raw bits against degraded memory.
                // There is no master card check for them.
                if (readerType == CardReaderType.SigmaReaderFormat105)
                {
                    // We are offline.  Compare against the contents
                    // of the included degraded memory agent.
                    if (degradedMemory.CardExists(cardData, cardLength, out cardIndex) == DegradedMemoryAgentResultCode.CardFound)
                    {
                        offlineAccessGranted(readerNumber, cardLength, cardData);
                    }
                    else
                    {
                        offlineAccessDenied(readerNumber);
                    }
                }
                else
                {
                    // We are offline.  Compare against the contents
                    // of the included degraded memory agent.  Its easier
                    // to perform this comparision if we convert the card format
                    // to an issue, facility, code type.
                    LegacyCardProcessingResult searchResult = LegacyCardProcessingResult.NotFound;
                    CardReaderDataSendDataConfig result;
                    searchResult = searchForLegacyCardFormat(out result, readerNumber, cardLength, cardData);

                    // Offline, only a card decoded into code, issue and facility gets a grant or a
                    // deny. Keypad input and raw-designator results fall through with no grant,
                    // deny or event.
                    if (searchResult == LegacyCardProcessingResult.CardIssueFacilityFound && result != null)
                    {
                        // check the master card first
                        if (System.Linq.Enumerable.SequenceEqual(result.Code, config.DeviceLoopConfig.MasterCard.Code) &&
                            System.Linq.Enumerable.SequenceEqual(result.Issue, config.DeviceLoopConfig.MasterCard.Issue) &&
                            System.Linq.Enumerable.SequenceEqual(result.Facility, config.DeviceLoopConfig.MasterCard.Facility))
                        {
                            offlineAccessGranted(readerNumber, result.Code, result.Issue, result.Facility);
                            return;
                        }

                        // then check the card against the degraded memory agent's
                        // contents.
                        if (degradedMemory.CardExists(cardData, cardLength, out cardIndex) == DegradedMemoryAgentResultCode.CardFound)
                        {
                            // Degraded memory was searched with the raw scan, not the decoded
                            // fields. This matches how ProcessControllerCommand stores cards.
                            offlineAccessGranted(readerNumber, result.Code, result.Issue, result.Facility);
                            return;
                        }
                        offlineAccessDenied(readerNumber);
                    }

                }

            }


        }

        /// <summary>
        /// This method takes as input a 'command' from the
        /// controller.  This command should have been CRC and
        /// length validated - this means that it is at least
        /// going to be formatted appropriately.
        /// 
        /// This command can:
        /// 1) Result in a change to the state of the
        ///    peripherals.
        /// 2) Indicates that a card scan should be stored
        ///    within the internal degraded memory agent.
        /// 
        /// The result object must be filled with the appropriate
        /// data in order for this method to determine weather it should
        /// take action.
        /// </summary>
        /// <param name="readerNumber"></param>
        /// <param name="command"></param>
        public void ProcessControllerCommand(
            CardReaderPortType readerNumber,
            CardReaderCommandDataConfig command
            )
        {
            // The reader must have a type, because the pending card and its timer belong to that
            // reader's record. Commands for Unknown are ignored rather than applied to both
            // readers.
            if (command == null || readerNumber == CardReaderPortType.Unknown)
            {
                // do not process
                return;
            }
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null || config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
            {
                // do not process - this reader number is not ready for this request
                return;
            }


            try
            {
                // cancel the timer associated with waiting for
                // a controller response
                config.LastRequestToController.StopTimer();

                // update the strike and general device states
                // based upon the received information...
                if (command.StrikeIncluded)
                {
                    // Unrecognised strike states fall through to Alwaysoff and release the strike.
                    switch (command.StrikeState)
                    {
                        case CardReaderStrikeType.Alwayson:
                            {
                                accessPointPeripherals.SetStrike();
                            }
                            break;
                        case CardReaderStrikeType.SetTime:
                            {
                                if (command.StrikeTimeInMinutes)
                                {
                                    // StrikeTime is in minutes or seconds, as StrikeTimeInMinutes
                                    // says. 3 minutes gives 180000 ms and 3 seconds gives 3000 ms.
                                    accessPointPeripherals.SetStrike(command.StrikeTime * 1000 * 60);
                                }
                                else
                                {
                                    accessPointPeripherals.SetStrike(command.StrikeTime * 1000);
                                }
                            }
                            break;
                        case CardReaderStrikeType.Alwaysoff:
                        default:
                            {
                                accessPointPeripherals.ClearStrike();
                            }
                            break;
                    }
                }
                if (command.BuzzerIncluded)
                {
                    if (command.BuzzerModifyNormal)
                    {
                        switch (command.BuzzerModifyNormalType)
                        {
                            case CardReaderBuzzerType.On:
                                {
                                    accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.On, 0, 0);
                                }
                                break;
                            case CardReaderBuzzerType.Flash:
                                {
                                    accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.Flash, 0, 200);
                                }
                                break;
                            case CardReaderBuzzerType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                    // A nonzero BuzzerCurrentTime plays a temporary pattern for that many seconds;
                    // 2 gives 2000 ms. With a zero time, the normal pattern is set from
                    // BuzzerModifyNormalType only when BuzzerModifyNormal is set. Unknown types
                    // switch the buzzer off.
                    if (command.BuzzerCurrentTime != 0)
                    {
                        switch (command.BuzzerCurrentType)
                        {
                            case CardReaderBuzzerType.On:
                                {
                                    accessPointPeripherals.SetCurrentBuzzer(CardReaderBuzzerType.On, command.BuzzerCurrentTime * 1000, 0);
                                }
                                break;
                            case CardReaderBuzzerType.Flash:
                                {
                                    accessPointPeripherals.SetCurrentBuzzer(CardReaderBuzzerType.Flash, command.BuzzerCurrentTime * 1000, 200);
                                }
                                break;
                            case CardReaderBuzzerType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetCurrentBuzzer(CardReaderBuzzerType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                    else if (command.BuzzerModifyNormal)
                    {
                        switch (command.BuzzerModifyNormalType)
                        {
                            case CardReaderBuzzerType.On:
                                {
                                    accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.On, 0, 0);
                                }
                                break;
                            case CardReaderBuzzerType.Flash:
                                {
                                    accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.Flash, 0, 200);
                                }
                                break;
                            case CardReaderBuzzerType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetNormalBuzzer(CardReaderBuzzerType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                }
                if (command.AcceptLedIncluded)
                {
                    if (command.AcceptLedModifyNormal)
                    {
                        switch (command.AcceptLedModifyNormalType)
                        {
                            case CardReaderLedType.On:
                                {
                                    accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.On, 0, 0);
                                }
                                break;
                            case CardReaderLedType.Flash:
                                {
                                    accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.Flash, 0, 500);
                                }
                                break;
                            case CardReaderLedType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                    // The accept LED follows the same rules as the buzzer. A nonzero time gives a
                    // temporary pattern in seconds. A zero time sets the normal pattern from
                    // AcceptLedModifyNormalType only when AcceptLedModifyNormal is set.
                    if (command.AcceptLedCurrentTime != 0)
                    {
                        switch (command.AcceptLedCurrentType)
                        {
                            case CardReaderLedType.On:
                                {
                                    accessPointPeripherals.SetCurrentGreenLed(CardReaderLedType.On, command.AcceptLedCurrentTime * 1000, 0);
                                }
                                break;
                            case CardReaderLedType.Flash:
                                {
                                    accessPointPeripherals.SetCurrentGreenLed(CardReaderLedType.Flash, command.AcceptLedCurrentTime * 1000, 500);
                                }
                                break;
                            case CardReaderLedType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetCurrentGreenLed(CardReaderLedType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                    else if (command.AcceptLedModifyNormal)
                    {
                        switch (command.AcceptLedModifyNormalType)
                        {
                            case CardReaderLedType.On:
                                {
                                    accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.On, 0, 0);
                                }
                                break;
                            case CardReaderLedType.Flash:
                                {
                                    accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.Flash, 0, 500);
                                }
                                break;
                            case CardReaderLedType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetNormalGreenLed(CardReaderLedType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                }
                if (command.DeniedLedIncluded)
                {
                    if (command.DeniedLedModifyNormal)
                    {
                        switch (command.DeniedLedModifyNormalType)
                        {
                            case CardReaderLedType.On:
                                {
                                    accessPointPeripherals.SetNormalRedLed(CardReaderLedType.On, 0, 0);
                                }
                                break;
                            case CardReaderLedType.Flash:
                                {
                                    accessPointPeripherals.SetNormalRedLed(CardReaderLedType.Flash, 0, 500);
                                }
                                break;
                            case CardReaderLedType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetNormalRedLed(CardReaderLedType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                    // The denied LED follows the same rules. A nonzero time gives a temporary
                    // pattern in seconds. A zero time sets the normal pattern from
                    // DeniedLedModifyNormalType only when DeniedLedModifyNormal is set.
                    if (command.DeniedLedCurrentTime != 0)
                    {
                        switch (command.DeniedLedCurrentType)
                        {
                            case CardReaderLedType.On:
                                {
                                    accessPointPeripherals.SetCurrentRedLed(CardReaderLedType.On, command.DeniedLedCurrentTime * 1000, 0);
                                }
                                break;
                            case CardReaderLedType.Flash:
                                {
                                    accessPointPeripherals.SetCurrentRedLed(CardReaderLedType.Flash, command.DeniedLedCurrentTime * 1000, 500);
                                }
                                break;
                            case CardReaderLedType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetCurrentRedLed(CardReaderLedType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                    else if (command.DeniedLedModifyNormal)
                    {
                        switch (command.DeniedLedModifyNormalType)
                        {
                            case CardReaderLedType.On:
                                {
                                    accessPointPeripherals.SetNormalRedLed(CardReaderLedType.On, 0, 0);
                                }
                                break;
                            case CardReaderLedType.Flash:
                                {
                                    accessPointPeripherals.SetNormalRedLed(CardReaderLedType.Flash, 0, 500);
                                }
                                break;
                            case CardReaderLedType.Off:
                            default:
                                {
                                    accessPointPeripherals.SetNormalRedLed(CardReaderLedType.Off, 0, 0);
                                }
                                break;
                        }
                    }
                }
                if (command.OutputIncluded)
                {
                    // The spare output follows the strike's rules. OutputTimeInMinutes selects
                    // minutes or seconds, and unknown states clear it.
                    switch (command.OutputState)
                    {
                        case CardReaderOutputType.Alwayson:
                            {
                                accessPointPeripherals.SetSpareOutput();
                            }
                            break;
                        case CardReaderOutputType.SetTime:
                            {
                                if (command.OutputTimeInMinutes)
                                {
                                    accessPointPeripherals.SetSpareOutput(command.OutputTime * 1000 * 60);
                                }
                                else
                                {
                                    accessPointPeripherals.SetSpareOutput(command.OutputTime * 1000);
                                }
                            }
                            break;
                        case CardReaderOutputType.Alwaysoff:
                        default:
                            {
                                accessPointPeripherals.ClearSpareOutput();
                            }
                            break;
                    }
                }
                // store the card in local memory if it was
                // indicated in the command req
                if (command.StoreCardInDegradedMemory && config.LastRequestToController.CardDataExists)
                {
                    // Stores the raw bits and length registered by the last online scan on this
                    // reader. This is the same form CardExists is given for offline scans, so a
                    // card stored here is matched later without decoding. Nothing is stored unless
                    // the record still holds a card.
                    degradedMemory.AddCard(
                        config.LastRequestToController.CardData,
                        config.LastRequestToController.CardLength
                        );
                    degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.ModifyMemory);
                }
            }
            finally
            {
                // erase this record - once we have processed it, it cannot be
                // used again
                config.LastRequestToController.Clear();
            }
        }

        /// <summary>
        /// This method takes in an 'object' and modifies the internal
        /// card review algorithym to make use of the included object.
        /// This event is generated by the config server library when a
        /// 'format mask' object is received.
        /// 
        /// Remember that 5071 and 5072 cards send a separate message
        /// for 'format masks' for each relevant reader number.
        /// </summary>
        public void ProcessFormatMask(CardReaderPortType readerNumber, CardFormatMasksConfig mask)
        {
            if (mask == null || readerNumber == CardReaderPortType.Unknown)
            {
                // do not process
                return;
            }
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                // do not process - this reader number is invalid
                return;
            }
            // Masks are accepted even before the reader has a type, which lets the start-up
            // restore from degraded memory load them. A null entry keeps the mask already held for
            // that slot. Masks is indexed 0 to 3, matching AccessPointCardFormats.
            if (mask.Masks[0] != null)
            {
                config.DeviceLoopConfig.AccessPointCardFormats[0].Mask = mask.Masks[0];
            }
            if (mask.Masks[1] != null)
            {
                config.DeviceLoopConfig.AccessPointCardFormats[1].Mask = mask.Masks[1];
            }
            if (mask.Masks[2] != null)
            {
                config.DeviceLoopConfig.AccessPointCardFormats[2].Mask = mask.Masks[2];
            }
            if (mask.Masks[3] != null)
            {
                config.DeviceLoopConfig.AccessPointCardFormats[3].Mask = mask.Masks[3];
            }
        }

        /// <summary>
        /// This method takes in an 'object' and modifies the internal
        /// card review algorithym to make use of the included object.
        /// This event is generated by the config server library when a
        /// 'format parity' object is received.
        /// 
        /// Remember that 5071 and 5072 cards send a separate message
        /// for 'format parity' for each relevant reader number.
        /// </summary>
        public void ProcessFormatParity(CardReaderPortType readerNumber, CardFormatParityConfig parity, int formatNumber)
        {
            if (parity == null || readerNumber == CardReaderPortType.Unknown)
            {
                // do not process
                return;
            }
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                // do not process - this reader number is invalid
                return;
            }
            // Format numbers outside 0 to 3 are ignored without notice.
            if (formatNumber >= 0 && formatNumber <= 3)
            {
                config.DeviceLoopConfig.AccessPointCardFormats[formatNumber].Parity = parity;
            }
        }

        /// <summary>
        /// Called when the controller sends us a legacy card data format
        /// and indicates that we need to send the result to the server.
        ///
        /// The relevant card format, issue and facility codes will need 
        /// to be) extracted from the legacy card - hopefully, the card
        /// can be matched to a card format this module is holding.  
        ///
        /// If we identify a match, send a response to the server, and we
        /// complete processing.
        ///
        /// Remember, when not connected to server, we can store valid card
        /// formats in our database in order to record events.
        /// 
        /// Return true if we sent something back to the server because we
        /// recognize the card.
        /// </summary>
        private bool processLegacyControllerRequest(CardReaderPortType readerNumber, int cardLength, byte[] cardData)
        {
            CardReaderDataSendDataConfig command;

            LegacyCardProcessingResult result = searchForLegacyCardFormat(out command, readerNumber, cardLength, cardData);
            // Any decoded result that has a command is sent, raw-designator results included.
            // Keypad input returns true without a message here, because processReaderKey sends its
            // own when an entry completes.
            if (result != LegacyCardProcessingResult.NotFound && command != null)
            {
                CommunicationsManager.Instance.SendMessage(
                    new CardReaderCardDataSendAlarm(readerNumber, command));
                return true;
            }
            else if (result == LegacyCardProcessingResult.KeypadFound && command == null)
            {
                return true;
            }
            // This is reached for NotFound, and ProcessScan then gives invalid-scan feedback.
            Logger.LogMessage(LoggingLevel.Exceptions,
                "CRI: Could not find valid card format.");
            return false;

        }

        /// <summary>
        /// There is no cardformat defintion that requires us
        /// to parse the raw data received from a sigmaformat reader.
        /// 
        /// This function is responsible for facilitating the reading
        /// of this card format, and then sending it to the controller.
        /// 
        /// Module returns trus if we are able to process the card OK.
        /// </summary>
        private bool processRawCardRequest(CardReaderPortType readerNumber, int cardLength, byte[] cardData)
        {
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                return false;
            }
            if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.SigmaReaderFormat105)
            {
                return false;
            }
            // The message gets its own copy of the bytes, so later writes to the caller's buffer
            // cannot change what is sent.
            byte[] dataCopy = new byte[cardData.Length];
            for (int index = 0; index < cardData.Length; index++)
            {
                dataCopy[index] = cardData[index];
            }

            CardReaderDataSendDataRawConfig card = new CardReaderDataSendDataRawConfig();
            // NumberOfBits is the scan length in bits, while Data holds the whole caller buffer.
            card.NumberOfBits = cardLength;
            card.ReaderType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;
            card.Data = dataCopy;
            CommunicationsManager.Instance.SendMessage(
                new CardReaderCardDataRawSendAlarm(readerNumber, card));

            return true;
        }


        private enum LegacyCardProcessingResult
        {
            NotFound,
            CardIssueFacilityFound,
            KeypadFound,
            RawFormat
        }

        /// <summary>
        /// Decodes a legacy scan, for the reader's configured type, into a code/issue/facility
        /// command or into keypad input. The drop-card thread also runs it on stored card keys, so
        /// its side effects apply to those calls too: invalid-scan feedback for unmatched lengths,
        /// and keypad state changes for short lengths. Reader types not listed use only the
        /// built-in Wiegand 26 format.
        /// </summary>
        private LegacyCardProcessingResult searchForLegacyCardFormat(
            out CardReaderDataSendDataConfig command,
            CardReaderPortType readerNumber,
            int cardLength, 
            byte[] cardData
            )
        {
            command = null;
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                return LegacyCardProcessingResult.NotFound;
            }

            switch (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType)
            {
                case CardReaderType.ProximityReaderFormat052:
                    #region 052 Prox
                    // Format 052 readers send each key as a 4-bit scan, with the key in the high
                    // nibble. Any other length except 26 gives invalid-scan feedback here before
                    // NotFound is returned.
                    switch (cardLength)
                    {
                        case 4:
                            // process keypad
                            return processReaderKey(readerNumber, (byte)(cardData[0] >> 4));
                        case 26:
                            return processWiegand26(out command, readerNumber, cardLength, cardData);
                        default:
                            // no match
                            processInvalidScan(readerNumber);
                            return LegacyCardProcessingResult.NotFound;

                    }
                #endregion
                case CardReaderType.ProximityReaderFormat064:
                case CardReaderType.ProximityReaderFormat066:
                    #region 064
                    // Formats 064 and 066 send each key as an 8-bit scan, with the key in the high
                    // nibble. Any other length except 26 gives invalid-scan feedback here.
                    switch (cardLength)
                    {
                        case 8:
                            // process keypad
                            return processReaderKey(readerNumber, (byte)(cardData[0] >> 4));
                        case 26:
                            return processWiegand26(out command, readerNumber, cardLength, cardData);
                        default:
                            // no match
                            processInvalidScan(readerNumber);
                            return LegacyCardProcessingResult.NotFound;

                    }
                #endregion
                case CardReaderType.ReaderNotConfigured:
                    #region Configurable formats
                    // For this type, 4-bit scans carry the key in the high nibble and 8-bit scans
                    // in the low nibble. Any other length tries the built-in Wiegand 26 format
                    // first, then AccessPointCardFormats[0] to [3] in order. The first match wins.
                    // The reported format is 0 for Wiegand 26 and 1 to 4 for the configured slots.
                    switch (cardLength)
                    {
                        case 4:
                            // process keypad
                            return processReaderKey(readerNumber, (byte)(cardData[0] >> 4));
                        case 8:
                            // process keypad
                            return processReaderKey(readerNumber, (byte)(cardData[0] & 0x0F));
                        default:
                            // 26 bit card
                            // Create the card reader command message to be sent.
                            LegacyCardProcessingResult result = LegacyCardProcessingResult.NotFound;
                            result = processWiegand26(out command, readerNumber, cardLength, cardData);
                            AccessPointFormatConfig foundConfig;
                            CardFormatMaskConfig mask;
                            CardFormatParityConfig parity;
                            foundConfig = config.DeviceLoopConfig.AccessPointCardFormats[0];
                            if (result == LegacyCardProcessingResult.NotFound &&
                                foundConfig != null && foundConfig.Mask != null)
                            {
                                // A slot applies only to scans of exactly its configured bit
                                // count. A slot left at 0 bits is never tried for a scan from
                                // ProcessScan, which drops anything under 4 bits.
                                if (foundConfig.Mask.NumberOfWiegandBits == cardLength)
                                {
                                    mask = foundConfig.Mask;
                                    parity = foundConfig.Parity;
                                    result = processLegacyCardRequest(out command, readerNumber, cardLength, 
                                        cardData, mask, parity, 1);
                                }
                            }
                            foundConfig = config.DeviceLoopConfig.AccessPointCardFormats[1];
                            if (result == LegacyCardProcessingResult.NotFound &&
                                foundConfig != null && foundConfig.Mask != null)
                            {
                                if (foundConfig.Mask.NumberOfWiegandBits == cardLength)
                                {
                                    mask = foundConfig.Mask;
                                    parity = foundConfig.Parity;
                                    result = processLegacyCardRequest(out command, readerNumber, cardLength, 
                                        cardData, mask, parity, 2);
                                }
                            }
                            foundConfig = config.DeviceLoopConfig.AccessPointCardFormats[2];
                            if (result == LegacyCardProcessingResult.NotFound &&
                                foundConfig != null && foundConfig.Mask != null)
                            {
                                if (foundConfig.Mask.NumberOfWiegandBits == cardLength)
                                {
                                    mask = foundConfig.Mask;
                                    parity = foundConfig.Parity;
                                    result = processLegacyCardRequest(out command, readerNumber, cardLength, 
                                        cardData, mask, parity, 3);
                                }
                            }
                            foundConfig = config.DeviceLoopConfig.AccessPointCardFormats[3];
                            if (result == LegacyCardProcessingResult.NotFound &&
                                foundConfig != null && foundConfig.Mask != null)
                            {
                                if (foundConfig.Mask.NumberOfWiegandBits == cardLength)
                                {
                                    mask = foundConfig.Mask;
                                    parity = foundConfig.Parity;
                                    result = processLegacyCardRequest(out command, readerNumber, cardLength,
                                        cardData, mask, parity, 4);
                                }
                            }
                            return result;
                    }
                #endregion
                case CardReaderType.CoreSystemsReader:
                case CardReaderType.IProxReaderSamsungManFamily:
                case CardReaderType.MagStripeReader:
                case CardReaderType.OmniProxReaderSamsungFamily:
                case CardReaderType.ProximityReaderFormat035:
                case CardReaderType.ProximityReaderFormat048:
                case CardReaderType.ProximityReaderFormat056:
                    // 8500 specific - card reader code shall never
                    // receive an alarm from this device type.
                    #region Reader not supported
                    command = null;
                    return LegacyCardProcessingResult.NotFound;
                #endregion
                default:
                    return processWiegand26(out command, readerNumber, cardLength, cardData);
            }
        }

        /// <summary>
        /// This method uses the wiegand card data in tandem with the
        /// card format configuration information contained
        /// within the configuration file in order to build a card
        /// reader command which can be sent to the controller.
        /// </summary>
        private LegacyCardProcessingResult processLegacyCardRequest(
            out CardReaderDataSendDataConfig command,
            CardReaderPortType readerNumber, 
            int cardLength, 
            byte[] cardData,
            CardFormatMaskConfig mask,
            CardFormatParityConfig parity,
            int detectedFormat
            )
        {
            command = null;
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                return LegacyCardProcessingResult.NotFound;
            }
            
            // verify card format mask length, otherwise cannot
            // proceed with the card format mask
            if (mask.Designators.Code == 64 && cardLength > 63)
            {
                // A raw-designator mask (Designators.Code of 64) accepts at most 63 bits, and
                // every other mask at most 64. Longer scans are reported as NotFound without
                // touching the data.
                command = null;
                return LegacyCardProcessingResult.NotFound;
            }
            else if (cardLength > 64)
            {
                command = null;
                return LegacyCardProcessingResult.NotFound;
            }

            // make a copy of the card data - we will manipulate this data
            // for parity cal.
            byte[] dataCopy = new byte[cardData.Length];
            for (int index = 0; index < cardData.Length; index++)
            {
                dataCopy[index] = cardData[index];
            }

            // process parity masks
            if (parity.Invert)
            {
                // Inversion is applied before reversal. Both change the copy that the parity check
                // and field extraction read, so mask offsets and parity masks refer to bit
                // positions after these transforms, not to the bits as scanned.
                CardReaderUtilityFunctions.InvertData(cardLength, dataCopy);
            }
            if (parity.Reverse)
            {
                CardReaderUtilityFunctions.ReverseData(cardLength, dataCopy);
            }
            // Only the first three parity masks are checked. A mask marked even passes only when
            // CalcParity returns true, and a mask marked odd only when it returns false. Either
            // mismatch rejects the card before any field is extracted.
            for (int index = 0; index < CardFormatParityConfig.NumberOfMasks; index++)
            {
                if (parity.Mask[index].Enabled)
                {
                    bool currentparity =
                        CardReaderUtilityFunctions.CalcParity(cardLength, dataCopy, parity.Mask[index].Mask);
                    // we do not want to succeed so far
                    // in the process because we have an invalid
                    // parity bit.
                    if (parity.Mask[index].OddParity == false && currentparity == false)
                    {
                        command = null;
                        return LegacyCardProcessingResult.NotFound;
                    }
                    else if (parity.Mask[index].OddParity == true && currentparity == true)
                    {
                        command = null;
                        return LegacyCardProcessingResult.NotFound;
                    }
                }
            }

            // if we made it this far, it means we have a valid
            // code to extract from the wiegand card
            CardReaderDataSendDataConfig result = new CardReaderDataSendDataConfig();

            result.ReaderType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;
            result.Format = detectedFormat;
            result.Designators = mask.Designators;

            // if the designator indicates that this reader is a raw
            // format type reader, then include all raw data in the
            // result
            if (result.Designators.Code == 64)
            {
                // With a raw designator, all card data travels in Code, and Facility and Issue are
                // sent as empty arrays.
                result.Facility = new byte[0];
                result.Issue = new byte[0];
                if (mask.Code.Length > 0 && mask.Code.Length + mask.Code.Offset <= cardLength)
                {
                    byte[] newResult;
                    byte[] tempResultFacility = new byte[0];
                    byte[] tempResultIssue = new byte[0];
                    byte[] tempResultCode = new byte[0];
                    if (mask.Facility.Length > 0)
                    {
                        if (mask.Facility.Length + mask.Facility.Offset <= cardLength)
                        {
                            tempResultFacility = CardReaderUtilityFunctions.ExtractData(
                                dataCopy, mask.Facility.Length, mask.Facility.Offset);
                        }
                        else
                        {
                            return LegacyCardProcessingResult.NotFound;
                        }
                    }
                    if (mask.Issue.Length > 0)
                    {
                        if (mask.Issue.Length + mask.Issue.Offset <= cardLength)
                        {
                            tempResultIssue = CardReaderUtilityFunctions.ExtractData(
                                dataCopy, mask.Issue.Length, mask.Issue.Offset);
                        }
                        else
                        {
                            return LegacyCardProcessingResult.NotFound;
                        }
                    }
                    if (mask.Code.Length > 0 && mask.Code.Length + mask.Code.Offset <= cardLength)
                    {
                        tempResultCode = CardReaderUtilityFunctions.ExtractData(
                            dataCopy, mask.Code.Length, mask.Code.Offset);
                    }
                    else
                    {
                        return LegacyCardProcessingResult.NotFound;
                    }
                    newResult = new byte[tempResultFacility.Length + tempResultIssue.Length + tempResultCode.Length];

                    int newResultIndex = newResult.Length - 1;

                    // start with code data
                    for (int index = tempResultCode.Length - 1; index >= 0; index--)
                    {
                        newResult[newResultIndex--] = tempResultCode[index];
                    }
                    // then issue data
                    for (int index = tempResultIssue.Length - 1; index >= 0; index--)
                    {
                        newResult[newResultIndex--] = tempResultIssue[index];
                    }
                    // then facility data
                    for (int index = tempResultFacility.Length - 1; index >= 0; index--)
                    {
                        newResult[newResultIndex--] = tempResultFacility[index];
                    }

                    result.Code = newResult;

                    // RawFormat is sent online like a decoded card. The offline path in
                    // ProcessScan and the drop-card thread act only on CardIssueFacilityFound, so
                    // a raw-designator card gets no offline grant or deny and is never matched by
                    // a drop request.
                    command = result;
                    return LegacyCardProcessingResult.RawFormat;
                }
                else
                {
                    return LegacyCardProcessingResult.NotFound;
                }
            }

            // facility
            if (mask.Facility.Length > 0)
            {
                if (mask.Facility.Length + mask.Facility.Offset <= cardLength)
                {
                    result.Facility = CardReaderUtilityFunctions.ExtractData(
                        dataCopy, mask.Facility.Length, mask.Facility.Offset);
                }
                else
                {
                    return LegacyCardProcessingResult.NotFound;
                }
            }
            // issue
            if (mask.Issue.Length > 0)
            {
                if (mask.Issue.Length + mask.Issue.Offset <= cardLength)
                {
                    result.Issue = CardReaderUtilityFunctions.ExtractData(
                        dataCopy, mask.Issue.Length, mask.Issue.Offset);
                }
                else
                {
                    return LegacyCardProcessingResult.NotFound;
                }
            }
            // code
            if (mask.Code.Length > 0 && mask.Code.Length + mask.Code.Offset <= cardLength)
            {
                result.Code = CardReaderUtilityFunctions.ExtractData(
                    dataCopy, mask.Code.Length, mask.Code.Offset);
            }
            else
            {
                return LegacyCardProcessingResult.NotFound;
            }

            command = result;
            return LegacyCardProcessingResult.CardIssueFacilityFound;
        }

        /// <summary>
        /// This method computes the last card scan associated with the relevant
        /// readerNumber based upon the input of the max card length and card data,
        /// and then saves the result off in the correct reader/access point record
        /// in order to be able to store the card so as to build degraded mode if
        /// the controller instructs us to store the card locally.
        ///
        /// Remember that this depends upon the 'format 1' being set to wiegand 26
        /// for the legacy card format - otherwise this scan will not apply.
        /// </summary>
        private bool saveLastCardForControllerResponse(
            CardReaderPortType readerNumber,
            int cardLength,
            byte[] cardData
            )
        {
            // Callers have already checked this reader's configuration. The card is held with the
            // 10000 ms window from controllerCommandMaxResponseTime, for ProcessControllerCommand
            // to pick up.
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];

            config.LastRequestToController.RegisterCard(
                    cardData,
                    cardLength,
                    controllerCommandMaxResponseTime
                    );

            return true;
        }

        /// <summary>
        /// Method will ensure that a strike is energized, as well as
        /// buzzer and the correct LED patterns, for a legacy scan
        /// while we are offline.
        /// 
        /// This method will add the data to the local store for later processing
        /// and submission to the server.
        /// </summary>
        private void offlineAccessGranted(
            CardReaderPortType readerNumber,
            byte[] code,
            byte[] issue,
            byte[] facility
            )
        {
            // The door is opened whether or not an event is queued. The event is kept only when
            // all three fields are present.
            offlineAccessGrantedPeripherialChange(readerNumber);
            if (code != null && issue != null && facility != null)
            {
                // store the event for later...
                lock (degradedEventsLock)
                {
                    // first, remove a scan if we are too big
                    if (degradedEvents.Count > 0 &&
                            degradedEvents.Count > maxDegradedEvents)
                    {
                        // The oldest event is dropped once the queue holds more than
                        // maxDegradedEvents, so it levels off at 5001 entries.
                        degradedEvents.Dequeue();
                    }

                    // AccessDateTime is in UTC, and the sender thread forwards only its hour,
                    // minute, second and weekday.
                    degradedEvents.Enqueue(
                        new AccessPointEventRecordLegacy()
                        {
                            ReaderNumber = readerNumber,
                            AccessDateTime = DateTime.UtcNow,
                            Code = code,
                            Issue = issue,
                            Facility = facility
                        });
                }
            }
        }

        /// <summary>
        /// Method will ensure that a strike is energized, as well as
        /// buzzer and the correct LED patterns, for a raw scan
        /// while we are offline.
        /// 
        /// This method will add the data to the local store for later processing
        /// and submission to the server.
        /// </summary>
        private void offlineAccessGranted(
            CardReaderPortType readerNumber,
            int cardLength,
            byte[] cardData
            )
        {
            offlineAccessGrantedPeripherialChange(readerNumber);

            // Events are queued only for 1 to 32 data bytes and 1 to 255 bits. A 256-bit scan,
            // which ProcessScan accepts, still opens the door but is not recorded.
            if (cardData != null && cardData.Length > 0 && cardData.Length <= 32 &&
                        cardLength > 0 && cardLength <= 255)
            {
                // store the event for later...
                lock (degradedEventsLock)
                {
                    // first, remove a scan if we are too big
                    if (degradedEvents.Count > 0 &&
                            degradedEvents.Count > maxDegradedEvents)
                    {
                        degradedEvents.Dequeue();
                    }

                    degradedEvents.Enqueue(
                        new AccessPointEventRecordRaw()
                        {
                            ReaderNumber = readerNumber,
                            AccessDateTime = DateTime.UtcNow,
                            CardLength = cardLength,
                            CardData = cardData
                        });
                }
            }
        }

        private void offlineAccessGrantedPeripherialChange(CardReaderPortType readerNumber)
        {
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                return;
            }
            // Check if the reader type is set
            if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
            {
                return;
            }
            ReaderInitializationConfig readerConfig = config.DeviceLoopConfig.ReaderInitializationRecord;

            // StrikeDuration is in seconds; 4 gives 4000 ms.
            accessPointPeripherals.SetStrike((int)(readerConfig.StrikeDuration * 1000));
            if (readerConfig.AcceptLedFlashEnabled)
            {
                accessPointPeripherals.SetCurrentGreenLed(
                    CardReaderLedType.Flash, (int)(readerConfig.AcceptLedFlashTime * 1000), 500);
            }
            else
            {
                accessPointPeripherals.SetCurrentGreenLed(
                    CardReaderLedType.On, (int)(readerConfig.AcceptLedFlashTime * 1000), 0);
            }
            // The buzzer also runs for AcceptLedFlashTime, so sound and LED end together. Unknown
            // buzzer types are silenced.
            switch (readerConfig.AcceptBuzzer)
            {
                case CardReaderBuzzerType.On:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.On, (int)(readerConfig.AcceptLedFlashTime * 1000), 0);
                    }
                    break;
                case CardReaderBuzzerType.Flash:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.Flash, (int)(readerConfig.AcceptLedFlashTime * 1000), 500);
                    }
                    break;
                default:
                case CardReaderBuzzerType.Off:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.Off, 0, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// Method will ensure that there are denied LED patterns or buzzer behavior -
        /// when we scan a card which is not valid in degraded mode.
        /// </summary>
        private void offlineAccessDenied(CardReaderPortType readerNumber)
        {
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                return;
            }
            // Check if the reader type is set
            if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
            {
                return;
            }
            ReaderInitializationConfig readerConfig = config.DeviceLoopConfig.ReaderInitializationRecord;

            if (readerConfig.DeniedLedFlashEnabled)
            {
                accessPointPeripherals.SetCurrentRedLed(
                    CardReaderLedType.Flash, (int)(readerConfig.DeniedLedFlashTime * 1000), 500);
            }
            else
            {
                accessPointPeripherals.SetCurrentRedLed(
                    CardReaderLedType.On, (int)(readerConfig.DeniedLedFlashTime * 1000), 0);
            }
            // The buzzer runs for DeniedLedFlashTime, the same time as the red LED. Unknown types
            // are silenced.
            switch (readerConfig.DeniedBuzzer)
            {
                case CardReaderBuzzerType.On:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.On, (int)(readerConfig.DeniedLedFlashTime * 1000), 0);
                    }
                    break;
                case CardReaderBuzzerType.Flash:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.Flash, (int)(readerConfig.DeniedLedFlashTime * 1000), 500);
                    }
                    break;
                default:
                case CardReaderBuzzerType.Off:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.Off, 0, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// This method uses the input 'nibble' value to find the reader
        /// key value.  If the key is available, it is added to the correct
        /// keypad state object, and the relevant timer is initiated.
        /// </summary>
        private LegacyCardProcessingResult processReaderKey(
            CardReaderPortType readerNumber,
            byte key
            )
        {
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];

            // Keys 0x0F and 0x0E are ignored, 0x0B sends the buffered digits, 0x0A removes the
            // last digit, and every other value is taken as a digit. Every path reports
            // KeypadFound. processLegacyControllerRequest treats that as handled; ProcessScan does
            // not register a keypad scan as the pending card.
            switch (key)
            {
                case 0x0F:
                case 0x0E:
                    {
                        return LegacyCardProcessingResult.KeypadFound;
                    }
                case 0x0B:
                    {
                        config.KeypadState.StopTimer();
                        // Sending with an empty buffer sends no message but still stops the timer
                        // and clears the state.
                        if (config.KeypadState.KeyCount > 0)
                        {
                            CardReaderType readerType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;
                            if (config.DeviceLoopConfig.ReaderInitializationRecord.KeypadSendKeyWithPin)
                            {
                                config.KeypadState.PrefixWithKey();
                            }
                            CommunicationsManager.Instance.SendMessage(
                                new CardReaderNumberInputAlarm(
                                readerNumber,
                                readerType,
                                config.KeypadState.KeyData
                                ));
                        }
                        config.KeypadState.Clear();
                        return LegacyCardProcessingResult.KeypadFound;
                    }
                case 0x0A:
                    {
                        config.KeypadState.DeleteLastKeyPress();
                        break;
                    }
                default:
                    {
                        // Digits are buffered until one short of KeypadNoDigitsToEnter, and each
                        // one restarts the inactivity timer. The digit that completes the entry is
                        // appended and the whole entry is sent. So with KeypadNoDigitsToEnter of 4,
                        // the fourth key sends four digits.
                        if (config.KeypadState.KeyCount + 1 < config.DeviceLoopConfig.ReaderInitializationRecord.KeypadNoDigitsToEnter)
                        {
                            config.KeypadState.AddKeyPress(key);
                            // One second is added to the configured inactivity time. An inactivity
                            // setting of 5 gives 6000 ms.
                            config.KeypadState.StartTimer(
                                    (config.DeviceLoopConfig.ReaderInitializationRecord.KeypadInactivityTimer + 1) * 1000
                                    );
                        }
                        else
                        {
                            config.KeypadState.StopTimer();
                            config.KeypadState.AddKeyPress(key);
                            // send message
                            CardReaderType readerType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;
                            // The prefix is added after the digit count check, so it never counts
                            // toward KeypadNoDigitsToEnter.
                            if (config.DeviceLoopConfig.ReaderInitializationRecord.KeypadSendKeyWithPin)
                            {
                                config.KeypadState.PrefixWithKey();
                            }
                            CommunicationsManager.Instance.SendMessage(
                                new CardReaderNumberInputAlarm(
                                readerNumber,
                                readerType,
                                config.KeypadState.KeyData
                                ));
                            config.KeypadState.Clear();
                        }
                        break;
                    }
            }
            return LegacyCardProcessingResult.KeypadFound;
        }

        /// <summary>
        /// Method will ensure that LED patterns or / and buzzer behaviors
        /// are invoked when a card is scanned and it doesn't match any
        /// supported card formats.
        /// </summary>
        private bool processInvalidScan(CardReaderPortType readerNumber)
        {
            // This returns false only when the reader has no configuration or no type, and no
            // feedback is given then.
            AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
            if (config == null)
            {
                return false;
            }
            // Check if the reader type is set
            if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
            {
                return false;
            }
            ReaderInitializationConfig readerConfig = config.DeviceLoopConfig.ReaderInitializationRecord;

            if (readerConfig.InvalidLedFlashEnabled)
            {
                accessPointPeripherals.SetCurrentRedLed(
                    CardReaderLedType.Flash, (int)(readerConfig.InvalidLedFlashTime * 1000), 500);
            }
            else
            {
                accessPointPeripherals.SetCurrentRedLed(
                    CardReaderLedType.On, (int)(readerConfig.InvalidLedFlashTime * 1000), 0);
            }
            // The buzzer runs for InvalidLedFlashTime, the same time as the red LED. Unknown types
            // are silenced.
            switch (readerConfig.InvalidBuzzer)
            {
                case CardReaderBuzzerType.On:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.On, (int)(readerConfig.InvalidLedFlashTime * 1000), 0);
                    }
                    break;
                case CardReaderBuzzerType.Flash:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.Flash, (int)(readerConfig.InvalidLedFlashTime * 1000), 500);
                    }
                    break;
                default:
                case CardReaderBuzzerType.Off:
                    {
                        accessPointPeripherals.SetCurrentBuzzer(
                            CardReaderBuzzerType.Off, 0, 0);
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Method will take the 'raw full' card data contained with the request,
        /// and verify that the data is a wiegand 26 format card, and further, that
        /// the card parity is OK, and use the correct mask to extract the code/issue/facility
        /// codes for the card, and then compare against the database.
        /// 
        /// Return true if we process the card as an 8511
        /// </summary>
        private LegacyCardProcessingResult processWiegand26(
            out CardReaderDataSendDataConfig command, 
            CardReaderPortType readerNumber, 
            int cardLength, 
            byte[] cardData
            )
        {
            command = null;
            
            // first, is the card 26 bits long?
            if (cardLength == 26)
            {
                // now, we will try to interpret it with this format...
                // the wiegand 26 mask is the following:
                AccessPointConfiguration config = accessPointConfiguration[(int)readerNumber];
                // This is the built-in Wiegand 26 format. Facility is the 8 bits from offset 1 and
                // code the 16 bits from offset 9, ending before bit 25 (9 + 16 = 25). No issue
                // field is set.
                CardFormatMaskConfig mask = new CardFormatMaskConfig();
                mask.Facility.UnitType = CardConfigFieldType.Bits;
                mask.Facility.Offset = 1;
                mask.Facility.Length = 8;
                mask.Code.UnitType = CardConfigFieldType.Bits;
                mask.Code.Offset = 9;
                mask.Code.Length = 16;
                // Designators come from the reader's initialization record, not from a configured
                // format mask.
                mask.Designators.Facility =
                    config.DeviceLoopConfig.ReaderInitializationRecord.Designators.Facility;
                mask.Designators.Issue =
                    config.DeviceLoopConfig.ReaderInitializationRecord.Designators.Issue;
                // the wiegand 26 parity check information is the following:
                CardFormatParityConfig parity = new CardFormatParityConfig();
                // A match is reported as format 0, ahead of configured formats 1 to 4.
                parity.Invert = false;
                parity.Reverse = false;
                // Two parity masks are enabled: the first is checked as even and the second as
                // odd. Invert and Reverse are off, so bit positions are those of the scan.
                parity.Mask[0].Enabled = true;
                parity.Mask[0].Mask[0] = 0xFF;
                parity.Mask[0].Mask[1] = 0xF8;
                parity.Mask[0].OddParity = false;
                parity.Mask[1].Enabled = true;
                parity.Mask[1].Mask[0] = 0x00;
                parity.Mask[1].Mask[1] = 0x07;
                parity.Mask[1].Mask[2] = 0xFF;
                parity.Mask[1].Mask[3] = 0xC0;
                parity.Mask[1].OddParity = true;
                // we have our card format parameters...
                return processLegacyCardRequest(out command, readerNumber, cardLength, cardData, mask, parity, 0);
            }

            // not a match.
            return LegacyCardProcessingResult.NotFound;
        }

        /// <summary>
        /// Method called by the initialize method of any of the peripheral
        /// classes.  The configuration objects are parsed, and the updated
        /// versions stored in the internal records so the object configuration
        /// is current each time the peripheral modules are open.
        /// </summary>
        public void InitializeReader(CardReaderPortType readerNumber, ReaderInitializationConfig config, bool configFieldWasPresent)
        {
            internalInitializeReader(readerNumber, config, InitializationSource.Controller);
        }

        private enum InitializationSource
        {
            Controller,
            DegradedMemory
        }

        /// <summary>
        /// Applies a reader initialization from the controller or from degraded memory. Identical
        /// records are not reapplied, so repeated controller sends raise no ConfigurationChanged.
        /// The mode and status updates below run on every call, even with a null config or another
        /// reader number, so a controller call always takes the module out of degraded mode.
        /// </summary>
        private void internalInitializeReader(CardReaderPortType readerNumber, ReaderInitializationConfig config, InitializationSource source)
        {
            bool changed = false;
            if (config != null)
            {
                // Only the record swap is under configurationsLock. Reads of
                // accessPointConfiguration elsewhere take no lock.
                lock (configurationsLock)
                {
                    switch (readerNumber)
                    {
                        case CardReaderPortType.Reader1:
                            {
                                if (accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.ReaderInitializationRecord != null &&
                                    accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.ReaderInitializationRecord.Equals(config))
                                {
                                    changed = false;
                                }
                                else
                                {
                                    accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.ReaderInitializationRecord = config;
                                    changed = true;
                                }
                            }
                            break;
                        case CardReaderPortType.Reader2:
                            {
                                if (accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.ReaderInitializationRecord != null &&
                                    accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.ReaderInitializationRecord.Equals(config))
                                {
                                    changed = false;
                                }
                                else
                                {
                                    accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.ReaderInitializationRecord = config;
                                    changed = true;
                                }
                            }
                            break;

                    }
                }
            }

            if (changed == true)
            {
                // A new record drives the strike pin to its released state under the new
                // StrikeRelayNormallyClosed value.
                updateInternalConfigChange();
                // raise events
                if (ConfigurationChanged != null)
                {
                    // The event is raised with a null sender and null arguments, so subscribers
                    // cannot tell which reader changed.
                    ConfigurationChanged(null, null);
                }
            }
            // A controller initialization marks the module online for
            // CommunicationsManager_Offline. The next Offline event then sends ConnectionLost
            // once.
            if (source == InitializationSource.Controller)
            {
                isCommunicationsManagerOffline = false;
                if (IsCardAccessConfigured)
                {
                    degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.Configured);
                }
                else
                {
                    degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.NotConfigured);
                }
                exitDegradedMode();
            }
            else
            {
                // Restored settings always put the module in degraded mode and tell the agent
                // NotConfigured, even when card access is configured.
                degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.NotConfigured);
                enterDegradedMode();
            }
            if (IsCardAccessConfigured)
            {
                enterCardReaderMode();
            }
            else
            {
                exitCardReaderMode();
            }
            // start the degraded events sender thread
            // if we are configured.
            if (source == InitializationSource.Controller)
            {
                // The sender starts only after a controller initialization, when events are queued
                // and no sender is running. The check and the start share degradedEventsLock with
                // the enqueue paths.
                lock (degradedEventsLock)
                {
                    if (degradedEvents.Count > 0 && degradedEventsSenderThread == null)
                    {
                        degradedEventsSenderThread = new Thread(degradedEventsSenderThreadMethod);
                        degradedEventsSenderThread.Start();
                    }
                }
            }
        }

        public bool IsCardAccessConfigured
        {
            get
            {
                // True when either reader has a type. This drives the CardReaderConfigured status
                // and the Configured or NotConfigured command to the agent.
                if (accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.ReaderInitializationRecord != null &&
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
                {
                    return true;
                }
                if (accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.ReaderInitializationRecord != null &&
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.ReaderInitializationRecord.ReaderType != CardReaderType.ReaderIsNotSet)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Degraded memory agent signals us with this
        /// event when it has finished its boot loading
        /// of the card data.  For the degraded agent to
        /// perform comparisions, it needs to know the format
        /// definition.  The purpose of this event is to
        /// ensure we pass the format definition items to the
        /// degraded agent so it can make comparisions based upon
        /// the format definition in effect, etc.
        /// 
        /// We only pass these if the controller is not active.  Otherwise,
        /// wait for the controller to tell us for sure.
        /// </summary>
        void degradedMemory_CardLoadingFinished(object sender, System.EventArgs e)
        {
            // Runs only when no connection is valid (or the communications manager, made after
            // this manager, does not exist yet), so saved settings never override a controller
            // that is already connected. Reader records are applied first, which enters degraded
            // mode, then master cards, masks and parity.
            if (CommunicationsManager.Instance == null || CommunicationsManager.Instance.IsAnyConnectionValid() == false)
            {
                if (degradedMemory.Reader1InitializationConfig != null)
                {
                    internalInitializeReader(CardReaderPortType.Reader1,
                        degradedMemory.Reader1InitializationConfig, InitializationSource.DegradedMemory);
                }
                if (degradedMemory.Reader2InitializationConfig != null)
                {
                    internalInitializeReader(CardReaderPortType.Reader2,
                        degradedMemory.Reader2InitializationConfig, InitializationSource.DegradedMemory);
                }
                // load masks and parity configuration
                if (degradedMemory.Reader1MasterCard != null)
                {
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].
                        DeviceLoopConfig.MasterCard.Code = degradedMemory.Reader1MasterCard.Code;
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].
                        DeviceLoopConfig.MasterCard.Issue = degradedMemory.Reader1MasterCard.Issue;
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].
                        DeviceLoopConfig.MasterCard.Facility = degradedMemory.Reader1MasterCard.Facility;
                }
                if (degradedMemory.Reader2MasterCard != null)
                {
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].
                        DeviceLoopConfig.MasterCard.Code = degradedMemory.Reader2MasterCard.Code;
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].
                        DeviceLoopConfig.MasterCard.Issue = degradedMemory.Reader2MasterCard.Issue;
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].
                        DeviceLoopConfig.MasterCard.Facility = degradedMemory.Reader2MasterCard.Facility;
                }
                // now that we have readerconfiguration, we can use
                // this data to call our methods, which will raise events,
                // and we can call the mask and parity formats, which will load
                // the appropriate mask and parity data...
                CardFormatMasksConfig reader1Masks = new CardFormatMasksConfig();
                if (degradedMemory.Reader1AccessPointFormatConfig != null)
                {
                    // Four slots are copied per reader, matching AccessPointCardFormats.
                    for (int index = 0; index < AccessPointDeviceLoopConfig.NumberOfFormats; index++)
                    {
                        reader1Masks.Masks[index] = degradedMemory.Reader1AccessPointFormatConfig[index].Mask;
                    }
                }
                ProcessFormatMask(CardReaderPortType.Reader1, reader1Masks);
                CardFormatMasksConfig reader2Masks = new CardFormatMasksConfig();
                if (degradedMemory.Reader2AccessPointFormatConfig != null)
                {
                    for (int index = 0; index < AccessPointDeviceLoopConfig.NumberOfFormats; index++)
                    {
                        reader2Masks.Masks[index] = degradedMemory.Reader2AccessPointFormatConfig[index].Mask;
                    }
                }
                ProcessFormatMask(CardReaderPortType.Reader2, reader2Masks);
                if (degradedMemory.Reader1AccessPointFormatConfig != null)
                {
                    for (int index = 0; index < AccessPointDeviceLoopConfig.NumberOfFormats; index++)
                    {
                        ProcessFormatParity(CardReaderPortType.Reader1, degradedMemory.Reader1AccessPointFormatConfig[index].Parity, index);
                    }
                }
                if (degradedMemory.Reader2AccessPointFormatConfig != null)
                {
                    for (int index = 0; index < AccessPointDeviceLoopConfig.NumberOfFormats; index++)
                    {
                        ProcessFormatParity(CardReaderPortType.Reader2, degradedMemory.Reader2AccessPointFormatConfig[index].Parity, index);
                    }
                }

            }
        }

        /// <summary>
        /// This method is called when the degraded mode agent requests
        /// the readers configuration values.
        /// </summary>
        void degradedMemory_RequestReadersConfiguration(object sender, System.EventArgs e)
        {
            // Hands the agent the current reader records, master cards and card formats (masks
            // and parity), but only while a connection is valid.
            if (CommunicationsManager.Instance.IsAnyConnectionValid() == true)
            {
                degradedMemory.Reader1InitializationConfig =
                    accessPointConfiguration[0].DeviceLoopConfig.ReaderInitializationRecord;
                degradedMemory.Reader1AccessPointFormatConfig = accessPointConfiguration[0].DeviceLoopConfig.AccessPointCardFormats;
                degradedMemory.SetReader1MasterCard(
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.MasterCard.Code, 
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.MasterCard.Issue, 
                    accessPointConfiguration[(int)CardReaderPortType.Reader1].DeviceLoopConfig.MasterCard.Facility);
                degradedMemory.Reader2InitializationConfig =
                    accessPointConfiguration[1].DeviceLoopConfig.ReaderInitializationRecord;
                degradedMemory.Reader2AccessPointFormatConfig = accessPointConfiguration[1].DeviceLoopConfig.AccessPointCardFormats;
                degradedMemory.SetReader2MasterCard(
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.MasterCard.Code,
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.MasterCard.Issue,
                    accessPointConfiguration[(int)CardReaderPortType.Reader2].DeviceLoopConfig.MasterCard.Facility);
            }
        }

        /// <summary>
        /// Called when the configuration(cache) has been updated ... the effect of the configuration
        /// change must be reflected onto the current state of the board.
        /// </summary>
        private void updateInternalConfigChange()
        {
            try
            {
                // the strike may need to go to the new state (if we
                // are about to change the strike state, for instance)
                changeStrikeOutputState(false);
            }
            catch
            {
                Logger.LogMessage(LoggingLevel.Exceptions,
                        "CRI: Internal configuration update error.");
            }
        }

        /// <summary>
        /// This method should only be called from ProcessScan!
        /// Processing of the ProcessScan method depends upon the
        /// connection state.
        /// </summary>
        private static bool controllerOnline()
        {
            return CommunicationsManager.Instance.IsAnyConnectionValid();
        }

        private static void enterDegradedMode()
        {
            
            StatusManager.Instance.SetStatus("CardReaderInDegradedMode", true);
        }
        private static void exitDegradedMode()
        {
            StatusManager.Instance.SetStatus("CardReaderInDegradedMode", false);
        }

        private static void enterCardReaderMode()
        {
            StatusManager.Instance.SetStatus("CardReaderConfigured", true);
        }

        private static void exitCardReaderMode()
        {
            StatusManager.Instance.SetStatus("CardReaderConfigured", false);
        }

        /// <summary>
        /// Called to produce display text to users.
        /// </summary>
        public void CardReaderInfo(System.IO.TextWriter textWriter)
        {
            if (textWriter == null)
            {
                return;
            }

            textWriter.WriteLine("Card Reader Information");
            textWriter.WriteLine();
            textWriter.WriteLine("Details for interface 1:");
            cardReaderIndividualInfo(accessPointConfiguration[(int)CardReaderPortType.Reader1], textWriter);
            textWriter.WriteLine("Details for interface 2:");
            cardReaderIndividualInfo(accessPointConfiguration[(int)CardReaderPortType.Reader2], textWriter);
            textWriter.WriteLine("Degraded memory:");
            textWriter.WriteLine("   Maximum number of cards: " + DegradedMemoryAgent.CardsCapacityThreshold);
            textWriter.WriteLine("   Number of cards in degraded memory buffer: " + degradedMemory.ActiveCards);
            textWriter.WriteLine("   Number of corrupted pages (6 cards/page): " + degradedMemory.CorruptedPages);
            textWriter.WriteLine();
        }

        /// <summary>
        /// Called to get a specific access point information
        /// </summary>
        private void cardReaderIndividualInfo(AccessPointConfiguration config, System.IO.TextWriter textWriter)
        {
            try
            {
                if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
                {
                    textWriter.WriteLine("   Interface does not have configuration.");
                }
                else
                {
                    textWriter.WriteLine("   Reader type: " + config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType.ToString());
                    if (config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderNotConfigured)
                    {
                        textWriter.WriteLine("   Format 1:");
                        textWriter.WriteLine("      Wiegand 26 bits");
                        textWriter.WriteLine("   Format 2: ");
                        // Format 1 is the built-in Wiegand 26. Formats 2 to 5 show
                        // AccessPointCardFormats[0] to [3], which searchForLegacyCardFormat
                        // reports as formats 1 to 4.
                        cardReaderIndividualFormatInfo(config.DeviceLoopConfig.AccessPointCardFormats[0], textWriter);
                        textWriter.WriteLine("   Format 3: ");
                        cardReaderIndividualFormatInfo(config.DeviceLoopConfig.AccessPointCardFormats[1], textWriter);
                        textWriter.WriteLine("   Format 4: ");
                        cardReaderIndividualFormatInfo(config.DeviceLoopConfig.AccessPointCardFormats[2], textWriter);
                        textWriter.WriteLine("   Format 5: ");
                        cardReaderIndividualFormatInfo(config.DeviceLoopConfig.AccessPointCardFormats[3], textWriter);
                    }
                    textWriter.WriteLine("   Strike time: " + config.DeviceLoopConfig.ReaderInitializationRecord.StrikeDuration);
                    textWriter.WriteLine("   Store cards in degraded memory: " + (config.DeviceLoopConfig.ReaderInitializationRecord.StoreCodeLocally ? "Yes" : "No"));
                }
                textWriter.WriteLine();
            }
            catch
            {
                // Any failure in the report shows as a line of three dots instead of throwing.
                textWriter.WriteLine("...");
            }
        }

        private void cardReaderIndividualFormatInfo(AccessPointFormatConfig config, System.IO.TextWriter textWriter)
        {
            // A mask of 0 bits marks an unused slot.
            if (config.Mask.NumberOfWiegandBits == 0)
            {
                textWriter.WriteLine("      Not configured");
            }
            else
            {
                textWriter.Write("      Wiegand " + config.Mask.NumberOfWiegandBits + " bits");
                if (config.Parity.Invert)
                {
                    textWriter.Write(", Inverted");
                }
                if (config.Parity.Reverse)
                {
                    textWriter.Write(", Reversed");
                }
                textWriter.WriteLine();
            }
        }

        /// <summary>
        /// Degraded code action for this specific device.
        /// </summary>
        public void ProcessDegradedModeLegacyCodeActionForThisDevice(
            CardReaderPortType readerNumber, 
            ReaderDegradedMemoryConfig degConfig,
            byte[] firstCardRaw
            )
        {
            ProcessDegradedModeLegacyCodeAction(readerNumber, degConfig);
        }

        /// <summary>
        /// Degraded code action for all devices.
        /// </summary>
        public void ProcessDegradedModeLegacyCodeActionBroadcast(ReaderDegradedMemoryConfig degConfig, byte[] firstCardRaw)
        {
            ProcessDegradedModeLegacyCodeAction(CardReaderPortType.Unknown, degConfig);
        }

        /// <summary>
        /// Deletes a card from degraded memory for all devices. A card named by code, issue and
        /// facility (degConfig) is dropped as the broadcast single drop does; otherwise the raw
        /// card (32 bytes and its length in bits) is deleted and the change saved.
        /// </summary>
        public void ProcessDeleteCardBroadcast(ReaderDegradedMemoryConfig degConfig, byte[] cardNumber, int cardBitLength)
        {
            if (degConfig != null)
            {
                ProcessDegradedModeLegacyCodeAction(CardReaderPortType.Unknown, degConfig);
            }
            else if (degradedMemory.DeleteCard(cardNumber, cardBitLength) == DegradedMemoryAgentResultCode.Successful)
            {
                degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.ModifyMemory);
            }
        }

        /// <summary>
        /// The controller names a format's parity by the format's number of data bits: the parity
        /// goes to each configurable format whose mask has that many bits.
        /// </summary>
        void ICardReaderManager.ProcessFormatParity(CardReaderPortType readerNumber, CardFormatParityConfig parity, int numberOfDataBits)
        {
            if (readerNumber != CardReaderPortType.Reader1 && readerNumber != CardReaderPortType.Reader2)
            {
                return;
            }
            for (int index = 0; index < AccessPointDeviceLoopConfig.NumberOfFormats; index++)
            {
                if (accessPointConfiguration[(int)readerNumber].DeviceLoopConfig.AccessPointCardFormats[index].Mask.NumberOfWiegandBits == numberOfDataBits)
                {
                    ProcessFormatParity(readerNumber, parity, index);
                }
            }
        }

        /// <summary>
        /// Shows the controller's security level at a reader (0 = reader 1, 1 = reader 2) as the
        /// normal pattern of its LEDs: level 0 both off, 1 green on, 2 green flashing, 3 red
        /// flashing, 4 and above red on. Readers without a type are left alone.
        /// </summary>
        public void ProcessDisplaySecurityLevelCommand(byte readerNumber, CardReaderDisplaySecurityLevelConfig config)
        {
            if (config == null || readerNumber > (int)CardReaderPortType.Reader2 ||
                accessPointConfiguration[readerNumber].DeviceLoopConfig.ReaderInitializationRecord.ReaderType == CardReaderType.ReaderIsNotSet)
            {
                return;
            }
            int level = config.SecurityLevel;
            accessPointPeripherals.SetNormalGreenLed(level == 1 ? CardReaderLedType.On : level == 2 ? CardReaderLedType.Flash : CardReaderLedType.Off, 0, level == 2 ? 500 : 0);
            accessPointPeripherals.SetNormalRedLed(level >= 4 ? CardReaderLedType.On : level == 3 ? CardReaderLedType.Flash : CardReaderLedType.Off, 0, level == 3 ? 500 : 0);
        }

        /// <summary>
        /// The number of cards held in degraded memory.
        /// </summary>
        public int CountCardholder()
        {
            return degradedMemory.ActiveCards;
        }

        /// <summary>
        /// The controller can tell us to do various things with our internal
        /// degraded memory cache for each access point.  The attributes of the memory
        /// command allow the operator to specify exactly what they want us to do.
        /// 
        /// We store the 'exists' flag internally in order to know that we are not
        /// going through the process of adding codes back and forth like everytime we restart
        /// the I/O App.
        /// </summary>
        private void ProcessDegradedModeLegacyCodeAction(CardReaderPortType readerNumber, ReaderDegradedMemoryConfig degConfig)
        {
            AccessPointConfiguration config;
            // Handles four command shapes and ignores the rest. A range whose first card has every
            // field 0 and whose second has every field 0xFF, with 5, 2 and 1 byte lengths, empties
            // degraded memory for every reader. It is checked first, so it is never taken as a
            // drop.
            if (
                degConfig.MasterCardStore == false &&
                degConfig.AddCode == false &&
                degConfig.CardRange == true &&
                System.Linq.Enumerable.SequenceEqual(degConfig.FirstCard.Code, new byte[] { 0, 0, 0, 0, 0 }) &&
                System.Linq.Enumerable.SequenceEqual(degConfig.FirstCard.Facility, new byte[] { 0, 0 }) &&
                System.Linq.Enumerable.SequenceEqual(degConfig.FirstCard.Issue, new byte[] { 0 }) &&
                System.Linq.Enumerable.SequenceEqual(degConfig.SecondCard.Code, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }) &&
                System.Linq.Enumerable.SequenceEqual(degConfig.SecondCard.Facility, new byte[] { 0xFF, 0xFF }) &&
                System.Linq.Enumerable.SequenceEqual(degConfig.SecondCard.Issue, new byte[] { 0xFF })
                )
            {
                // clear memory - we are clearing the memory!
                // we don't want to store this away in the master/facility code fields
                processDegradedModeLegacyCodeActionClearCards();
            }
            else if (readerNumber != CardReaderPortType.Unknown &&
                        degConfig.MasterCardStore == true &&
                        degConfig.AddCode == true &&
                        degConfig.ModifyFacility == false
                        )
            {
                // Master card arrays are kept by reference and held only in memory here. The
                // degraded agent receives them when it raises RequestReadersConfiguration.
                config = accessPointConfiguration[(int)readerNumber];
                // update master card ...
                config.DeviceLoopConfig.MasterCard.Code = degConfig.FirstCard.Code;
                config.DeviceLoopConfig.MasterCard.Issue = degConfig.FirstCard.Issue;
                config.DeviceLoopConfig.MasterCard.Facility = degConfig.FirstCard.Facility;
            }
            else if (readerNumber == CardReaderPortType.Unknown &&
                        degConfig.MasterCardStore == false &&
                        degConfig.AddCode == false &&
                        degConfig.ModifyFacility == false &&
                        degConfig.CardRange == false &&
                        degConfig.FirstCard != null)
            {
                // Single and range drops are accepted only as broadcasts.
                processDegradedModeLegacyCodeActionDropCard(degConfig);
            }
            else if (readerNumber == CardReaderPortType.Unknown &&
                        degConfig.MasterCardStore == false &&
                        degConfig.AddCode == false &&
                        degConfig.ModifyFacility == false &&
                        degConfig.CardRange == true &&
                        degConfig.FirstCard != null && degConfig.SecondCard != null
                        )
            {
                processDegradedModeLegacyCodeActionDropCard(degConfig);
            }
        }

        private void processDegradedModeLegacyCodeActionClearCards()
        {
            // ModifyMemory follows the deletion so the agent sees the emptied memory.
            degradedMemory.DeleteAll();
            degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.ModifyMemory);
        }

        /// <summary>
        /// Queues the card to drop from degraded memory and starts
        /// the drop thread if it is not already running.
        /// </summary>
        private void processDegradedModeLegacyCodeActionDropCard(ReaderDegradedMemoryConfig degConfig)
        {
            // Only a range whose two ends are equal is queued, as a single card. A range with
            // different ends queues nothing, though the drop thread is still started.
            if (degConfig.CardRange == true &&
                    degConfig.FirstCard != null && degConfig.SecondCard != null)
            {
                // range
                if (System.Linq.Enumerable.SequenceEqual(degConfig.FirstCard.Code, degConfig.SecondCard.Code) &&
                        System.Linq.Enumerable.SequenceEqual(degConfig.FirstCard.Issue, degConfig.SecondCard.Issue) &&
                        System.Linq.Enumerable.SequenceEqual(degConfig.FirstCard.Facility, degConfig.SecondCard.Facility)
                        )
                {
                    AccessPointLegacyCardRecord cardRecord = new AccessPointLegacyCardRecord();
                    // The arrays are copied, so the queued record shares no storage with
                    // degConfig.
                    byte[] targetCode = new byte[degConfig.FirstCard.Code.Length];
                    Array.Copy(degConfig.FirstCard.Code, targetCode, degConfig.FirstCard.Code.Length);
                    cardRecord.Code = targetCode;
                    byte[] targetFacility = new byte[degConfig.FirstCard.Facility.Length];
                    Array.Copy(degConfig.FirstCard.Facility, targetFacility, degConfig.FirstCard.Facility.Length);
                    cardRecord.Facility = targetFacility;
                    byte[] targetIssue = new byte[degConfig.FirstCard.Issue.Length];
                    Array.Copy(degConfig.FirstCard.Issue, targetIssue, degConfig.FirstCard.Issue.Length);
                    cardRecord.Issue = targetIssue;
                    lock (degradedDropCardsLock)
                    {
                        degradedDropCards.Enqueue(cardRecord);
                    }
                }
            }
            else
            {
                // single
                AccessPointLegacyCardRecord cardRecord = new AccessPointLegacyCardRecord();
                byte[] targetCode = new byte[degConfig.FirstCard.Code.Length];
                Array.Copy(degConfig.FirstCard.Code, targetCode, degConfig.FirstCard.Code.Length);
                cardRecord.Code = targetCode;
                byte[] targetFacility = new byte[degConfig.FirstCard.Facility.Length];
                Array.Copy(degConfig.FirstCard.Facility, targetFacility, degConfig.FirstCard.Facility.Length);
                cardRecord.Facility = targetFacility;
                byte[] targetIssue = new byte[degConfig.FirstCard.Issue.Length];
                Array.Copy(degConfig.FirstCard.Issue, targetIssue, degConfig.FirstCard.Issue.Length);
                cardRecord.Issue = targetIssue;
                lock (degradedDropCardsLock)
                {
                    degradedDropCards.Enqueue(cardRecord);
                }
            }
            // The thread is started under the same lock it takes to clear its reference when it
            // ends.
            lock (degradedDropCardsLock)
            {
                if (degradedDropCardThread == null)
                {
                    degradedDropCardThread = new Thread(degradedDropCardThreadMethod);
                    degradedDropCardThread.Name = "Drop degarded memory cards";
                    degradedDropCardThread.IsBackground = true;
                    degradedDropCardThread.Priority = ThreadPriority.Lowest;
                    degradedDropCardThread.Start();
                }
            }
        }

        /// <summary>
        /// Drop card !!
        /// </summary>
        private void degradedDropCardThreadMethod()
        {
            // Works through queued drops on a low-priority background thread. For each drop, it
            // decodes the stored keys with each legacy reader's formats and deletes the first
            // stored card whose code, issue and facility all match. One request therefore removes
            // at most one card per reader.
            try
            {
                bool cardsWereDropped = false;

                while (degradedDropCards.Count > 0)
                {
                    // get the current card to drop
                    AccessPointLegacyCardRecord currentCard = null;
                    lock (degradedDropCardsLock)
                    {
                        currentCard = degradedDropCards.Dequeue();
                    }
                    // iterate all configurations...
                    for (int configIndex = 0; configIndex < 2; configIndex++)
                    {
                        AccessPointConfiguration config = accessPointConfiguration[configIndex];
                        if (config == null)
                        {
                            continue;
                        }
                        CardReaderType readerType = config.DeviceLoopConfig.ReaderInitializationRecord.ReaderType;
                        switch (readerType)
                        {
                        // Unset and Format 105 readers are skipped, because drop requests are
                        // matched on decoded code, issue and facility.
                        case CardReaderType.ReaderIsNotSet:
                        case CardReaderType.SigmaReaderFormat105:
                            {
                                // do nothing
                            }
                            continue;
                        }
                        
                        for (int cardCount = degradedMemory.Cards.Count, cardIndex = 0; cardIndex < cardCount; cardIndex++)
                        {
                            if (cardCount != degradedMemory.Cards.Count)
                            {
                                // cardCount changed! The walk starts again over the new count.
                                cardCount = degradedMemory.Cards.Count;
                                cardIndex = -1;
                            }
                            else
                            {
                                // get the key from degraded memory object
                                byte[] currentKey = null;
                                int currentKeyLength = 0;
                                try
                                {
                                    // Only reading the entry is under CardsLock; decoding and
                                    // deletion happen outside it.
                                    lock (degradedMemory.CardsLock)
                                    {
                                        KeyValuePair<byte[], CardMetadataRecord> 
                                            tempPair = degradedMemory.Cards.ElementAt(cardIndex);
                                        CardReaderUtilityFunctions.ParseCardkey(tempPair.Key, ref currentKey, ref currentKeyLength);
                                    }
                                    CardReaderDataSendDataConfig tempResult;
                                    LegacyCardProcessingResult result =
                                        searchForLegacyCardFormat(out tempResult, (CardReaderPortType)configIndex,
                                                    currentKeyLength, currentKey);
                                    if (result == LegacyCardProcessingResult.CardIssueFacilityFound &&
                                        System.Linq.Enumerable.SequenceEqual(tempResult.Code, currentCard.Code) &&
                                        System.Linq.Enumerable.SequenceEqual(tempResult.Issue, currentCard.Issue) &&
                                        System.Linq.Enumerable.SequenceEqual(tempResult.Facility, currentCard.Facility))
                                    {
                                        if (degradedMemory.DeleteCard(currentKey, currentKeyLength) == DegradedMemoryAgentResultCode.Successful)
                                        {
                                            cardsWereDropped = true;
                                        }
                                        // card has been dropped from this config object...
                                        break;
                                    }
                                }
                                catch
                                {
                                    // A failure on one stored card is logged, and the walk carries
                                    // on.
                                    Logger.LogMessage(LoggingLevel.Exceptions,
                                            "CRI DEG: Error while deleting card from degraded memory after controller request.");
                                }
                            }
                        }
                    }
                }
                // ModifyMemory is sent once, after all queued drops, and only if a deletion
                // succeeded.
                if (cardsWereDropped)
                {
                    degradedMemory.ProcessCommand(DegradedMemoryAgentCommand.ModifyMemory);
                }
            }
            finally
            {
                lock (degradedDropCardsLock)
                {
                    degradedDropCardThread = null;
                }
            }
        }

        /// <summary>
        /// Sends all queued degraded events to the controller. 
        /// </summary>
        private void degradedEventsSenderThreadMethod()
        {
            // Sleep for couple of seconds to let other system modules initialize
            // before we start using comm manger.
            Thread.Sleep(3000);
            try
            {
                // The loop stops when the connection drops and keeps the remaining events queued.
                // The next controller initialization starts a new sender.
                while (degradedEvents.Count() > 0)
                {
                    //Are we still connected to the controller?
                    if (CommunicationsManager.Instance.IsAnyConnectionValid() == false)
                    {
                        // The connection has been lost, stop sending and
                        // keep the remaining events queued.
                        break;
                    }

                    // We don't want to flood the comm manager with more that we
                    // can handle, so if we have more than 5 messges in the send
                    // queue, we do we wait till its below 5.
                    if (CommunicationsManager.Instance.SendMessageQueueCount < 5)
                    {
                        // With the 5-message limit and the 50 ms pause on each pass, at most 20
                        // events go out per second, so 5001 events take over four minutes.
                        AccessPointEventRecordBase eventRec = null;

                        lock (degradedEventsLock)
                        {
                            eventRec = degradedEvents.Dequeue();

                        }

                        if (eventRec != null && eventRec is AccessPointEventRecordLegacy)
                        {
                            AccessPointEventRecordLegacy tempEvent = eventRec as AccessPointEventRecordLegacy;

                            // Only the time of day and weekday are sent, in UTC. DayOfWeek runs
                            // from 0 for Sunday to 6 for Saturday.
                            CommunicationsManager.Instance.SendMessage(
                                new CardReaderEventMessageAlarm(new CardReaderEventDataConfig()
                                {
                                    ReaderNumber = tempEvent.ReaderNumber,
                                    Code = tempEvent.Code,
                                    Issue = tempEvent.Issue,
                                    Facility = tempEvent.Facility,
                                    Hour = (byte)tempEvent.AccessDateTime.Hour,
                                    Minute = (byte)tempEvent.AccessDateTime.Minute,
                                    Second = (byte)tempEvent.AccessDateTime.Second,
                                    DayOfWeek = (byte)tempEvent.AccessDateTime.DayOfWeek
                                }));

                        }
                        else if (eventRec != null && eventRec is AccessPointEventRecordRaw)
                        {
                            AccessPointEventRecordRaw tempEvent = eventRec as AccessPointEventRecordRaw;

                            // Only granted scans are queued, so AccessDenied is always false.
                            CommunicationsManager.Instance.SendMessage(
                                new CardReaderEventMessageRawAlarm(new CardReaderEventRawDataConfig()
                                {
                                    ReaderNumber = tempEvent.ReaderNumber,
                                    CardData = tempEvent.CardData,
                                    CardLength = tempEvent.CardLength,
                                    Hour = (byte)tempEvent.AccessDateTime.Hour,
                                    Minute = (byte)tempEvent.AccessDateTime.Minute,
                                    Second = (byte)tempEvent.AccessDateTime.Second,
                                    DayOfWeek = (byte)tempEvent.AccessDateTime.DayOfWeek,
                                    AccessDenied = false
                                }));
                        }
                    }

                    Thread.Sleep(50);
                }
            }
            catch
            {
                Logger.LogMessage(LoggingLevel.Exceptions,
                    "CRI: Error while sending degraded events to the controller.");
            }
            finally
            {
                // The reference is cleared on every exit, so the next controller initialization
                // can start a new sender.
                degradedEventsSenderThread = null;
            }
        }

        #region IDisposable Members

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(
            bool disposing
            )
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Both readers are marked unset first, so the output handlers stop writing
                    // pins while the peripheral agent is torn down. Queued offline events are
                    // discarded, not sent.
                    accessPointConfiguration[0].DeviceLoopConfig.ReaderInitializationRecord.ReaderType = CardReaderType.ReaderIsNotSet;
                    accessPointConfiguration[1].DeviceLoopConfig.ReaderInitializationRecord.ReaderType = CardReaderType.ReaderIsNotSet;
                    // The input and offline handlers that Initialize subscribed stop with it.
                    OnboardInputs.InputChangedStatus -=
                        new EventHandler<InputChangedStatusEventArgs>(inputs_InputChangedStatus);
                    if (CommunicationsManager.Instance != null)
                    {
                        CommunicationsManager.Instance.Offline -= new EventHandler<EventArgs>(CommunicationsManager_Offline);
                    }
                    // clear on close
                    degradedEvents.Clear();
                    degradedMemory.Dispose();
                    degradedDropCards.Clear();
                    if (degradedDropCardThread != null)
                    {
                        // Abort ends the drop thread, and its finally block still clears its
                        // reference.
                        degradedDropCardThread.Abort();
                    }
                    accessPointPeripherals.Dispose();
                }
            }
            disposed = true;
        }

        ~CardReaderManager()
        {
            // Dispose(false) releases nothing; it only sets the disposed flag.
            Dispose(false);
        }

        #endregion
    }

}
