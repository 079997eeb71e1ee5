/*
 * Dispatches device-loop commands to handlers chosen by the broadcast flag and the function code,
 * and sends any reply back on the connection the command arrived on. The static constructor reads
 * the firmware versions, the running image and the two expansion-card slots once, and the handlers
 * use those cached values from then on. Set commands update input configuration objects and card
 * types through ConfigurationManager, drive outputs, set the system clock or store the serial
 * number. Firmware download is a sequence with state: an erase command opens the download file and
 * asks for bank 0, then download commands fill, check and append 256-byte banks until the last one
 * starts FirmwareUpdater.
 */
using Solrovia.Peripheral.CardReader;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages;
using Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8501;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Solrovia.Peripheral.Communications
{
	public static class CommandProcessor
	{
		/// <summary>
		/// Path of the file that downloaded banks are appended to. The erase command recreates it,
		/// and the final bank closes it before FirmwareUpdater.PerformUpdate runs.
		/// </summary>
		private const string firmwareDownloadFileName = "\\RestrictedRegion\\Download\\Firmware";

		/// <summary>
		/// The three versions and the running image below are defaults. The static constructor
		/// overwrites each one only when its configuration key is found.
		/// </summary>
		private static FirmwareVersion applicationVersion = new FirmwareVersion("01.00");
		private static FirmwareVersion bootloaderVersion = new FirmwareVersion("01.00");
		private static FirmwareVersion osVersion = new FirmwareVersion("01.00");
		private static BootImage runningImage = BootImage.Primary;

		/// <summary>
		/// Indexed by expansion slot, 0 or 1. At most one of the two arrays is non-null for a given
		/// slot, and both stay null when the slot is empty or holds another card type.
		/// </summary>
		private static Solrovia8203OutputCard[] outputExpansionCards = new Solrovia8203OutputCard[2];
		private static Solrovia8204InputCard[] inputExpansionCards = new Solrovia8204InputCard[2];

		/// <summary>
		/// Number of the bank currently requested from the controller. It is reset to 0 by the
		/// erase command and advanced only after a bank has passed its checksum and been written.
		/// </summary>
		private static int firmwareBankToDownload = 0;
		/// <summary>
		/// Last bank written to the file, or -1 when none has been written since the last erase. A
		/// download command that repeats this bank number is acknowledged and ignored.
		/// </summary>
		private static int lastFirmwareBankDownloaded = -1;
		/// <summary>
		/// Non-null only between an erase command and the final bank. Download commands that arrive
		/// while it is null are accepted but their data is dropped.
		/// </summary>
		private static FileStream firmwareDownloadFile = null;
		/// <summary>
		/// Holds one bank while its chunks arrive. The reference is readonly but the contents are
		/// reset to 0xFF before each bank, so unfilled bytes read as 0xFF in the checksum and in
		/// the file.
		/// </summary>
		private static readonly byte[] currentFirmwareBank = new byte[256];

		/// <summary>
		/// Runs once before first use. Later changes to configuration or to fitted cards are not
		/// seen until the process restarts.
		/// </summary>
		static CommandProcessor()
		{
			// Load current firmware versions
			string value;
			int intValue;

			if (ConfigurationManager.GetConfiguration("ApplicationVersion", out value))
			{
				applicationVersion = new FirmwareVersion(value);
			}

			if (ConfigurationManager.GetConfiguration("BootloaderVersion", out value))
			{
				bootloaderVersion = new FirmwareVersion(value);
			}

			if (ConfigurationManager.GetConfiguration("OSVersion", out value))
			{
				osVersion = new FirmwareVersion(value);
			}

			// The stored integer is cast straight to BootImage with no range check.
			if (ConfigurationManager.GetConfiguration("RunningImage", out intValue))
			{
				runningImage = (BootImage)intValue;
			}

			// Cache Expansion Card types
			for (int i = 0; i < 2; i++)
			{
				// The card is checked against its Type value and then cast with as, so a card
				// whose runtime class differs from its Type leaves a null entry in the slot.
				ExpansionCardBase expansionCard = ExpansionCardManager.GetExpansionCard(i);
				if (expansionCard != null)
				{
					if (expansionCard.Type == ExpansionCardType.OUTPUT_8203)
					{
						outputExpansionCards[i] = expansionCard as Solrovia8203OutputCard;
					}
					else if (expansionCard.Type == ExpansionCardType.INPUT_8204)
					{
						inputExpansionCards[i] = expansionCard as Solrovia8204InputCard;
					}
				}
			}
		}

		/// <summary>
		/// Each handler returns false when the message object is not the class it expects or its
		/// contents cannot be used. That sets fail and logs the raw bytes once after the switch.
		/// Every log entry here is written at INFORMATION level.
		/// </summary>
		public static void ProcessCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			bool fail = false;

			try
			{
				// ---------------------------------------------------------
				// Process Broadcast Commands
				// ---------------------------------------------------------
				if (message.Broadcast)
				{
					// Only function codes 0x01 and 0x03 are valid in broadcast form. They reuse
					// code values that mean other commands in unicast form, which is why
					// broadcasts need their own switch.
					switch (message.FunctionCode)
					{
						case 0x01: // Set System Time - Broadcast Variant
							if (!processSetSystemTimeBroadcastCommand(message))
							{
								fail = true;
							}
							break;
						case 0x03: // Card Reader Modify Degraded Mode Memory - Broadcast Variant
							if (!processCardReaderModifyDegradedMemoryBroadcastCommand(message, connection))
							{
								fail = true;
							}
							break;
						default:
							// An unknown code logs its own message and leaves fail false, so it is
							// not also reported as a parse failure. For example, received bytes
							// 0x01 0x2C are formatted as "01-2C".
							Logger.LogMessage(LoggingLevel.INFORMATION, String.Format("Could not process received broadcast command! ({0})!", BitConverter.ToString(message.Data, message.Offset, message.Length)));
							break;
					}
				}
				else
				{
					// ---------------------------------------------------------
					// Process Unicast Commands
					// ---------------------------------------------------------
					switch (message.FunctionCode)
					{
						case 0x01:  // Request Input State
							if (!processRequestInputStatesCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x02:  // Set Output State
							if (!processSetOutputsCommand(message))
							{
								fail = true;
							}
							break;
						case 0x03:  // Request Tamper And Power Supply State
							if (!processRequestTamperAndPowerSupplyStateCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x04:  // Request Error Counts
							if (!processRequestErrorCountsCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x05:  // Request Version Number
							if (!processRequestVersionNumberCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x06:  // Set Onboard Input Resistance Values
							if (!processSetOnboardInputResistanceValuesCommand(message))
							{
								fail = true;
							}
							break;
						case 0x07:  // Set Input Hit Counts
							if (!processSetInputHitCountsCommand(message))
							{
								fail = true;
							}
							break;
						case 0x0F:  // Set End Of Line Resistor Tolerances
							if (!processSetEndOfLineResistorTolerancesCommand(message))
							{
								fail = true;
							}
							break;
						case 0x10:  // Set Resolution For Analog Inputs
							if (!processSetResolutionForAnalogInputsCommand(message))
							{
								fail = true;
							}
							break;
						case 0x14:  // Set Expansion Input Resistance Values
							if (!processSetExpansionInputResistanceValuesCommand(message))
							{
								fail = true;
							}
							break;
						case 0x15:  // Set Configured Inputs
							if (!processSetConfiguredInputsCommand(message))
							{
								fail = true;
							}
							break;
						case 0x16:  // Set Configured Outputs
							if (!processSetConfiguredOutputsCommand(message))
							{
								fail = true;
							}
							break;
						// Each paired code shares one handler, and that handler casts to a single
						// message class. Whichever code of the pair arrives, it succeeds only if
						// the message was built as that class.
						case 0x1C:  // Card Reader Controller Access
						case 0x21:  // Card Reader Controller Access Response
							if (!processCardReaderAccessCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x1D:  // Card Reader Initialize Command
						case 0x22:  // Card Reader Initialize Command Response
							if (!processCardReaderInitializeCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x1E:  // Card Reader Modify Degraded Mode Memory
						case 0x23:  // Card Reader Modify Degraded Mode Memory - Response
							if (!processCardReaderModifyDegradedMemoryCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x24:  // Card Reader Set New Code Mask
						case 0x25:  // Card Reader Set New Code Mask Response
							if (!processCardReaderSetMultiFormatCodeMasksCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x26:  // Card Reader Set New Parity Mask
						case 0x27:  // Card Reader Set New Parity Mask Response
							if (!processCardReaderSetMultiFormatParityConfigCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x2A:  // Erase Program Memory
							if (!processEraseProgramMemoryCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0x2B:  // Restart Device
							if (!processRestartDeviceCommand(message))
							{
								fail = true;
							}
							break;
						case 0x2C:  // Software Download
							if (!processSoftwareDownloadCommand(message, connection))
							{
								fail = true;
							}
							break;
						// A unicast code that goes to the same handler as broadcast code 0x03.
						case 0xFB:  // Card Reader Modify Degraded Mode Memory - Broadcast Variant
							if (!processCardReaderModifyDegradedMemoryBroadcastCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0xFC:  // Set System Time
							if (!processSetSystemTimeCommand(message))
							{
								fail = true;
							}
							break;
						case 0xFD:  // Request Serial Number
							if (!processRequestSerialNumberCommand(message, connection))
							{
								fail = true;
							}
							break;
						case 0xFE:  // Set Serial Number
							if (!processSetSerialNumberCommand(message))
							{
								fail = true;
							}
							break;
						default:
							Logger.LogMessage(LoggingLevel.INFORMATION, String.Format("Could not process received command! ({0})!", BitConverter.ToString(message.Data, message.Offset, message.Length)));
							break;
					}
				}

				// Handlers that log their own exception still return false, so a failed
				// card-reader or time command produces two log lines.
				if (fail)
				{
					Logger.LogMessage(LoggingLevel.INFORMATION, String.Format("Could not parse received command ({0})!", BitConverter.ToString(message.Data, message.Offset, message.Length)));
				}
			}
			catch (Exception e)
			{
				// Catches exceptions the handlers do not catch themselves, for example a failed
				// BlockCopy or file write during a download, so they never reach the caller.
				// MethodBase supplies the name "ProcessCommand".
				Logger.LogMessage(LoggingLevel.INFORMATION, String.Format("{0} caught an exception : {1}", MethodBase.GetCurrentMethod().Name, e));
			}
		}

		/// <summary>
		/// Returns false when the cast fails, when GetConfiguration fails, or when the decoded time
		/// is DateTime.MinValue. In each of these cases the clock is left unchanged.
		/// </summary>
		private static bool processSetSystemTimeCommand(DeviceLoopMessageBase message)
		{
			try
			{
				SetSystemTimeCommand myMessage = message as SetSystemTimeCommand;
				if (myMessage != null)
				{
					DateTime newTime;

					if (myMessage.GetConfiguration(out newTime))
					{
						// DateTime.MinValue is treated as no time supplied.
						if (newTime != DateTime.MinValue)
						{
							// Fields are copied from the decoded DateTime, so every field is
							// already in range before setSystemTime rebuilds a DateTime from them.
							SystemTimeStructure systemTime = new SystemTimeStructure
							{
								second = (short)newTime.Second,
								minute = (short)newTime.Minute,
								hour = (short)newTime.Hour,
								day = (short)newTime.Day,
								month = (short)newTime.Month,
								year = (short)newTime.Year,
								dayOfWeek = (short)newTime.DayOfWeek
							};

							setSystemTime(systemTime);

							return true;
						}
					}
				}

				return false;
			}
			catch
			{
				Logger.LogMessage(LoggingLevel.INFORMATION, String.Format("Set System Time: Unable to set system time."));
				return false;
			}
		}

		/// <summary>
		/// Identical to processSetSystemTimeCommand apart from the message class and the log text.
		/// It is reached only from the broadcast switch.
		/// </summary>
		private static bool processSetSystemTimeBroadcastCommand(DeviceLoopMessageBase message)
		{
			try
			{
				SetSystemTimeBroadcastCommand myMessage = message as SetSystemTimeBroadcastCommand;
				if (myMessage != null)
				{
					DateTime newTime;

					if (myMessage.GetConfiguration(out newTime))
					{
						if (newTime != DateTime.MinValue)
						{
							SystemTimeStructure systemTime = new SystemTimeStructure
							{
								second = (short)newTime.Second,
								minute = (short)newTime.Minute,
								hour = (short)newTime.Hour,
								day = (short)newTime.Day,
								month = (short)newTime.Month,
								year = (short)newTime.Year,
								dayOfWeek = (short)newTime.DayOfWeek
							};

							setSystemTime(systemTime);

							return true;
						}
					}
				}

				return false;
			}
			catch
			{
				Logger.LogMessage(LoggingLevel.INFORMATION, String.Format("Set System Time Broadcast: Unable to set system time."));
				return false;
			}
		}

		/// <summary>
		/// Logs the old time, sets the clock, logs the new time, records all three status entries
		/// together, and finally tells ConfigurationManager. The old time is read before anything
		/// changes so the status record shows the size of the jump.
		/// </summary>
		private static void setSystemTime(SystemTimeStructure time)
		{
			string message;

			// Keep track of the system time before the update
			DateTime oldSystemTime = DateTime.UtcNow;

			// Log that we have received a new time
			var statuses = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object>>();
			statuses.Add(new System.Collections.Generic.KeyValuePair<string, object>("SystemTimeReceivedFromController", true));
			statuses.Add(new System.Collections.Generic.KeyValuePair<string, object>("SystemTimeBeforeControllerUpdate", oldSystemTime));

			// The same text is written at five logging levels so it appears in every log the
			// levels feed.
			message = "Received time update from controller on " + oldSystemTime.ToLongDateString() + " " + oldSystemTime.ToLongTimeString();
			Logger.LogMessage(LoggingLevel.ERROR_ALARM, message);
			Logger.LogMessage(LoggingLevel.CARD_READER, message);
			Logger.LogMessage(LoggingLevel.INFORMATION, message);
			Logger.LogMessage(LoggingLevel.DEBUG, message);
			Logger.LogMessage(LoggingLevel.RUNTIME_TRACE, message);

			// Rebuilding through DateTime throws if the fields form an invalid date, and the
			// caller's catch turns that into false. dayOfWeek is passed on as it is and not
			// recomputed.
			DateTime newTime = new DateTime(time.year, time.month, time.day, time.hour, time.minute, time.second, DateTimeKind.Utc);
			time.year = (short)newTime.Year;
			time.month = (short)newTime.Month;
			time.day = (short)newTime.Day;
			time.hour = (short)newTime.Hour;
			time.minute = (short)newTime.Minute;
			time.second = (short)newTime.Second;

			// Set the time
			NativeMethods.SetSystemTime(ref time);

			// Request the new time
			DateTime newSystemTime = DateTime.UtcNow;

			// Log that we have set the new time
			message = "System time set to: " + newSystemTime.ToLongDateString() + " " + newSystemTime.ToLongTimeString();
			Logger.LogMessage(LoggingLevel.ERROR_ALARM, message);
			Logger.LogMessage(LoggingLevel.CARD_READER, message);
			Logger.LogMessage(LoggingLevel.INFORMATION, message);
			Logger.LogMessage(LoggingLevel.DEBUG, message);
			Logger.LogMessage(LoggingLevel.RUNTIME_TRACE, message);

			// Add to the status file
			statuses.Add(new System.Collections.Generic.KeyValuePair<string, object>("SystemTimeAfterControllerUpdate", newSystemTime));
			// All three entries are sent in one call: the received flag, the time before and the
			// time after.
			StatusManager.SetStatus(statuses);

			// Inform the ConfigurationManager that the system time has been updated
			ConfigurationManager.UpdateSystemTime();
		}

		/// <summary>
		/// Sends up to three messages. The first covers the 16 onboard inputs, then one with 8
		/// points for each input card that is fitted. Card 0 points are numbered 16 to 23 and card
		/// 1 points 24 to 31, so card 1 input 2 is sent as point 26.
		/// </summary>
		private static bool processRequestInputStatesCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			RequestInputStatesCommand myMessage = message as RequestInputStatesCommand;
			if (myMessage != null)
			{
				// Create status block for onboard inputs
				InputStatus[] inputBlock = new InputStatus[16];
				InputPoint[] inputs = new InputPoint[8];
				for (int i = 0; i < 16; i++)
				{
					inputBlock[i] = OnboardInputs.GetInputPointStatus(i);
				}

				CommunicationsManager.SendMessage(new OnboardInputChangedStateAlarm(inputBlock), connection);

				// Create status block for input card 0
				if (inputExpansionCards[0] != null)
				{
					for (int i = 0; i < 8; i++)
					{
						inputs[i] = new InputPoint(i + 16, inputExpansionCards[0].GetInputPointStatus(i));
					}

					CommunicationsManager.SendMessage(new InputChangedStateAlarm(inputs), connection);
				}

				// Create status block for input card 1
				if (inputExpansionCards[1] != null)
				{
					for (int i = 0; i < 8; i++)
					{
						inputs[i] = new InputPoint(i + 24, inputExpansionCards[1].GetInputPointStatus(i));
					}

					CommunicationsManager.SendMessage(new InputChangedStateAlarm(inputs), connection);
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Five onboard outputs are driven from the first flags. Expansion flags 0 to 3 go to the
		/// card in slot 1 and flags 4 to 7 to the card in slot 0. A missing card's flags are
		/// skipped. Both arrays must hold at least these counts or indexing throws into
		/// ProcessCommand's catch.
		/// </summary>
		private static bool processSetOutputsCommand(DeviceLoopMessageBase message)
		{
			SetOutputsCommand myMessage = message as SetOutputsCommand;
			if (myMessage != null)
			{
				bool[] onboardOutputs;
				bool[] expansionOutputs;
				myMessage.GetOutputStates(out onboardOutputs, out expansionOutputs);

				//  Set Onboard Outputs
				for (int i = 0; i < 5; i++)
				{
					if (onboardOutputs[i])
					{
						OnboardOutputs.SetOutput(i);
					}
					else
					{
						OnboardOutputs.ClearOutput(i);
					}
				}

				// Set Output Card 2
				if (outputExpansionCards[1] != null)
				{
					for (int i = 0; i < 4; i++)
					{
						if (expansionOutputs[i])
						{
							outputExpansionCards[1].SetOutput(i);
						}
						else
						{
							outputExpansionCards[1].ClearOutput(i);
						}
					}
				}

				// Set Output Card 1
				if (outputExpansionCards[0] != null)
				{
					for (int i = 0; i < 4; i++)
					{
						if (expansionOutputs[i + 4])
						{
							outputExpansionCards[0].SetOutput(i);
						}
						else
						{
							outputExpansionCards[0].ClearOutput(i);
						}
					}
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		private static bool processRequestTamperAndPowerSupplyStateCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			RequestTamperAndPowerSupplyStateCommand myMessage = message as RequestTamperAndPowerSupplyStateCommand;
			if (myMessage != null)
			{
				CommunicationsManager.SendMessage(new TamperOrPowerChangedStateAlarm(Pcb.Tamper, Pcb.PowerSupplyStatus), connection);
			}
			else
			{
				return false;
			}
			return true;
		}

		private static bool processRequestErrorCountsCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			RequestErrorCountsCommand myMessage = message as RequestErrorCountsCommand;
			if (myMessage != null)
			{
				CommunicationsManager.SendMessage(new ErrorCountsResponse(
					CounterManager.GetCounter("ParityErrors"),
					CounterManager.GetCounter("ChecksumErrors"),
					CounterManager.GetCounter("DataErrors"),
					CounterManager.GetCounter("ContentionTimeouts")), connection);
			}
			else
			{
				return false;
			}
			return true;
		}

		private static bool processRequestVersionNumberCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			RequestVersionNumberCommand myMessage = message as RequestVersionNumberCommand;
			if (myMessage != null)
			{
				CommunicationsManager.SendMessage(new VersionResponse(applicationVersion, bootloaderVersion, osVersion, runningImage), connection);
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Index i in both arrays is onboard input i, and each input's configuration is updated
		/// only if it already exists. Both arrays are indexed by the alarm array's length, so the
		/// secure array must be at least that long.
		/// </summary>
		private static bool processSetOnboardInputResistanceValuesCommand(DeviceLoopMessageBase message)
		{
			SetOnboardInputResistanceValuesCommand myMessage = message as SetOnboardInputResistanceValuesCommand;
			if (myMessage != null)
			{
				int[] alarmResistances;
				int[] secureResistances;

				myMessage.GetResistanceValues(out alarmResistances, out secureResistances);

				for (int i = 0; i < alarmResistances.Length; i++)
				{
					InputPointConfiguration inputConfig;
					if (ConfigurationManager.GetConfiguration<InputPointConfiguration>(string.Concat("Input.", i, ".Configuration"), out inputConfig))
					{
						inputConfig.AlarmResistance = alarmResistances[i];
						inputConfig.SecureResistance = secureResistances[i];
					}
				}

				// Values are changed on the configuration objects that are returned, and the store
				// is marked dirty once afterwards whether or not any key was found.
				ConfigurationManager.MarkAsDirty();
			}
			else
			{
				return false;
			}

			return true;
		}

		private static bool processSetInputHitCountsCommand(DeviceLoopMessageBase message)
		{
			SetInputHitCountsCommand myMessage = message as SetInputHitCountsCommand;
			if (myMessage != null)
			{
				int[] inputHitCounts;
				myMessage.GetInputHitCounts(out inputHitCounts);

				// Point numbers map to configuration keys as in the other set handlers: 0 to 15
				// onboard, 16 to 23 on card 0 and 24 upwards on card 1. For example, point 19
				// gives "InputCard.0.Input.3.Configuration".
				for (int point = 0; point < inputHitCounts.Length; point++)
				{
					string configurationKey;

					if (point < 16)
					{
						configurationKey = "Input." + point + ".Configuration";
					}
					else if (point < 24)
					{
						configurationKey = "InputCard.0.Input." + (point - 16).ToString() + ".Configuration";
					}
					else
					{
						configurationKey = "InputCard.1.Input." + (point - 24).ToString() + ".Configuration";
					}

					InputPointConfiguration inputConfig;
					if (ConfigurationManager.GetConfiguration<InputPointConfiguration>(configurationKey, out inputConfig))
					{
						inputConfig.HitCount = inputHitCounts[point];
					}
				}

				// The tamper hit count is stored as its own configuration value, apart from the
				// per-input loop.
				ConfigurationManager.SetConfiguration("Tamper.HitCount", myMessage.TamperHitCount);
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The key mapping is the same as for hit counts. Inputs with no existing configuration
		/// keep their old tolerance.
		/// </summary>
		private static bool processSetEndOfLineResistorTolerancesCommand(DeviceLoopMessageBase message)
		{
			SetEndOfLineResistorTolerancesCommand myMessage = message as SetEndOfLineResistorTolerancesCommand;
			if (myMessage != null)
			{
				ResistorTolerance[] endOfLineResistorTolerances;
				myMessage.GetEndOfLineResistorTolerances(out endOfLineResistorTolerances);

				for (int point = 0; point < endOfLineResistorTolerances.Length; point++)
				{
					string configurationKey;

					if (point < 16)
					{
						configurationKey = "Input." + point + ".Configuration";
					}
					else if (point < 24)
					{
						configurationKey = "InputCard.0.Input." + (point - 16).ToString() + ".Configuration";
					}
					else
					{
						configurationKey = "InputCard.1.Input." + (point - 24).ToString() + ".Configuration";
					}

					InputPointConfiguration inputConfig;
					if (ConfigurationManager.GetConfiguration<InputPointConfiguration>(configurationKey, out inputConfig))
					{
						inputConfig.Tolerance = endOfLineResistorTolerances[point];
					}
				}

				ConfigurationManager.MarkAsDirty();
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// A resolution of 0 or less leaves that point unchanged, and cards 0 and 1 are tracked
		/// separately so their type can be written. The dirty flag is set only when some point was
		/// changed and no card type was written. If any card type is written, MarkAsDirty is not
		/// called.
		/// </summary>
		private static bool processSetResolutionForAnalogInputsCommand(DeviceLoopMessageBase message)
		{
			bool[] cardsNeedUpdate = { false, false };
			bool cardDidNotNeedUpdate = false;

			SetResolutionForAnalogInputsCommand myMessage = message as SetResolutionForAnalogInputsCommand;
			if (myMessage != null)
			{
				int[] resolutionForAnalogInputs;
				myMessage.GetResolutionForAnalogInputs(out resolutionForAnalogInputs);

				for (int point = 0; point < resolutionForAnalogInputs.Length; point++)
				{
					if (resolutionForAnalogInputs[point] > 0)
					{
						string configurationKey;

						if (point < 16)
						{
							configurationKey = "Input." + point + ".Configuration";
						}
						else if (point < 24)
						{
							configurationKey = "InputCard.0.Input." + (point - 16).ToString() + ".Configuration";
							cardsNeedUpdate[0] = true;
						}
						else
						{
							configurationKey = "InputCard.1.Input." + (point - 24).ToString() + ".Configuration";
							cardsNeedUpdate[1] = true;
						}

						InputPointConfiguration inputConfig;

						if (ConfigurationManager.GetConfiguration<InputPointConfiguration>(configurationKey, out inputConfig))
						{
							inputConfig.AnalogInputResolution = resolutionForAnalogInputs[point];
						}

						cardDidNotNeedUpdate = true;
					}
				}

				for (int card = 0; card < cardsNeedUpdate.Length; card++)
				{
					if (cardsNeedUpdate[card])
					{
						// A resolution set on any point of card 0 or card 1 records that slot as
						// an INPUT_8204 card in configuration. This does not change the cached
						// inputExpansionCards array.
						ConfigurationManager.SetConfiguration("ExpansionCard." + card + ".Type", (int)ExpansionCardType.INPUT_8204);
						cardDidNotNeedUpdate = false;
					}
				}

				if (cardDidNotNeedUpdate)
				{
					ConfigurationManager.MarkAsDirty();
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Unlike the onboard variant, index i maps to point StartingPointNumber + i. For example,
		/// a start of 20 puts array entry 0 on card 0 input 4.
		/// </summary>
		private static bool processSetExpansionInputResistanceValuesCommand(DeviceLoopMessageBase message)
		{
			SetExpansionInputResistanceValuesCommand myMessage = message as SetExpansionInputResistanceValuesCommand;
			if (myMessage != null)
			{
				int[] alarmResistances;
				int[] secureResistances;

				myMessage.GetResistanceValues(out alarmResistances, out secureResistances);

				for (int i = 0; i < alarmResistances.Length; i++)
				{
					int point = myMessage.StartingPointNumber + i;
					string configurationKey;

					if (point < 16)
					{
						configurationKey = "Input." + point + ".Configuration";
					}
					else if (point < 24)
					{
						configurationKey = "InputCard.0.Input." + (point - 16).ToString() + ".Configuration";
					}
					else
					{
						configurationKey = "InputCard.1.Input." + (point - 24).ToString() + ".Configuration";
					}

					InputPointConfiguration inputConfig;
					if (ConfigurationManager.GetConfiguration<InputPointConfiguration>(configurationKey, out inputConfig))
					{
						inputConfig.AlarmResistance = alarmResistances[i];
						inputConfig.SecureResistance = secureResistances[i];
					}
				}

				ConfigurationManager.MarkAsDirty();
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Does nothing unless exactly 32 flags arrive, which are 16 onboard inputs and 8 on each
		/// card, yet it still returns true so no parse error is logged. Every point's ReportPoint
		/// is set, including false values.
		/// </summary>
		private static bool processSetConfiguredInputsCommand(DeviceLoopMessageBase message)
		{
			bool[] cardsNeedUpdate = { false, false };
			bool cardDidNotNeedUpdate = false;

			SetConfiguredInputsCommand myMessage = message as SetConfiguredInputsCommand;
			if (myMessage != null)
			{
				bool[] configuredInputs;
				myMessage.GetConfiguredInputs(out configuredInputs);

				if (configuredInputs.Length == 32)
				{
					for (int point = 0; point < 32; point++)
					{
						string configurationKey;

						if (point < 16)
						{
							configurationKey = "Input." + point + ".Configuration";
						}
						else if (point < 24)
						{
							configurationKey = "InputCard.0.Input." + (point - 16).ToString() + ".Configuration";
							// The OR keeps a card marked once any one of its 8 points is
							// configured.
							cardsNeedUpdate[0] |= configuredInputs[point];
						}
						else
						{
							configurationKey = "InputCard.1.Input." + (point - 24).ToString() + ".Configuration";
							cardsNeedUpdate[1] |= configuredInputs[point];
						}

						InputPointConfiguration inputConfig;

						if (ConfigurationManager.GetConfiguration<InputPointConfiguration>(configurationKey, out inputConfig))
						{
							inputConfig.ReportPoint = configuredInputs[point];
						}

						// After 32 passes this is always true, so MarkAsDirty depends only on
						// whether a card type was written below.
						cardDidNotNeedUpdate = true;
					}

					for (int card = 0; card < cardsNeedUpdate.Length; card++)
					{
						if (cardsNeedUpdate[card])
						{
							ConfigurationManager.SetConfiguration("ExpansionCard." + card + ".Type", (int)ExpansionCardType.INPUT_8204);
							cardDidNotNeedUpdate = false;
						}
					}

					if (cardDidNotNeedUpdate)
					{
						ConfigurationManager.MarkAsDirty();
					}
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Needs exactly 16 flags and reads only entries 8 to 15. Entries 8 to 11 mark slot 1 and
		/// entries 12 to 15 mark slot 0, which matches the card order used in
		/// processSetOutputsCommand.
		/// </summary>
		private static bool processSetConfiguredOutputsCommand(DeviceLoopMessageBase message)
		{
			bool[] cardsNeedUpdate = { false, false };
			bool cardDidNotNeedUpdate = false;

			SetConfiguredOutputsCommand myMessage = message as SetConfiguredOutputsCommand;
			if (myMessage != null)
			{
				bool[] configuredOutputs;
				myMessage.GetConfiguredOutputs(out configuredOutputs);

				if (configuredOutputs.Length == 16)
				{
					for (int point = 8; point < 16; point++)
					{
						if (configuredOutputs[point])
						{
							if (point >= 8 && point <= 11)
							{
								cardsNeedUpdate[1] = true;
								cardDidNotNeedUpdate = true;
								// Jumping to the last index of the group makes the loop's
								// increment move straight to the next group once one set flag is
								// found. Setting it to 15 ends the loop.
								point = 11;
							}
							else if (point >= 12)
							{
								cardsNeedUpdate[0] = true;
								cardDidNotNeedUpdate = true;
								point = 15;
							}
						}
					}

					for (int card = 0; card < cardsNeedUpdate.Length; card++)
					{
						if (cardsNeedUpdate[card])
						{
							// Only the card type is written. Output flags that are false never
							// clear a card type set earlier.
							ConfigurationManager.SetConfiguration("ExpansionCard." + card + ".Type", (int)ExpansionCardType.OUTPUT_8203);
							cardDidNotNeedUpdate = false;
						}
					}

					if (cardDidNotNeedUpdate)
					{
						ConfigurationManager.MarkAsDirty();
					}
				}
			}
			else
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each card-reader handler follows the same pattern. It casts, decodes port and
		/// configuration, hands them to CardReaderManager and returns false on any null or on an
		/// exception, which it also logs at CARD_READER level.
		/// </summary>
		private static bool processCardReaderInitializeCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			try
			{
				CardReaderInitializeCommand myMessage = message as CardReaderInitializeCommand;
				if (myMessage != null)
				{
					CardReaderPortType readerPort = default(CardReaderPortType);
					ReaderInitializationConfig readerConfiguration = null;

					// The config is passed by ref from null, so a true result with a null config
					// still counts as a failure.
					if (myMessage.GetConfiguration(ref readerPort, ref readerConfiguration))
					{
						if (readerConfiguration != null)
						{
							CardReaderManager.Instance.InitializeReader(readerPort, readerConfiguration);
						}
						else
						{
							return false;
						}
					}
					else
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
			catch
			{
				Logger.LogMessage(LoggingLevel.CARD_READER, string.Format("CRI: Failed to process reader initialization command."));
				return false;
			}
		}

		private static bool processCardReaderAccessCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			try
			{
				// Codes 0x1C and 0x21 both cast to the access response class.
				CardReaderControllerAccessResponseCommand myMessage = message as CardReaderControllerAccessResponseCommand;
				if (myMessage != null)
				{
					CardReaderPortType readerPort = default(CardReaderPortType);
					CardReaderCommandDataConfig commandDataConfig = null;

					if (myMessage.GetConfiguration(ref readerPort, ref commandDataConfig))
					{
						if (commandDataConfig != null)
						{
							CardReaderManager.Instance.ProcessControllerCommand(readerPort, commandDataConfig);
						}
						else
						{
							return false;
						}
					}
					else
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
			catch
			{
				Logger.LogMessage(LoggingLevel.CARD_READER, string.Format("CRI: Failed to process reader access command."));
				return false;
			}
		}

		private static bool processCardReaderModifyDegradedMemoryCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			try
			{
				CardReaderModifyDegradedMemoryCommand myMessage = message as CardReaderModifyDegradedMemoryCommand;
				if (myMessage != null)
				{
					CardReaderPortType readerPort = default(CardReaderPortType);
					ReaderDegradedMemoryConfig degradedMemoryConfig = null;

					if (myMessage.GetConfiguration(ref readerPort, ref degradedMemoryConfig))
					{
						if (degradedMemoryConfig != null)
						{
							CardReaderManager.Instance.ProcessDegradedModeLegacyCodeActionForThisDevice(readerPort, degradedMemoryConfig);
						}
						else
						{
							return false;
						}
					}
					else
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
			catch
			{
				Logger.LogMessage(LoggingLevel.CARD_READER, string.Format("CRI: Failed to process reader degraded memory command."));
				return false;
			}
		}

		/// <summary>
		/// Applies the configuration to all readers at once with no reader port, reached from
		/// broadcast code 0x03 and from unicast code 0xFB.
		/// </summary>
		private static bool processCardReaderModifyDegradedMemoryBroadcastCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			try
			{
				CardReaderModifyDegradedMemoryBroadcastCommand myMessage = message as CardReaderModifyDegradedMemoryBroadcastCommand;
				if (myMessage != null)
				{
					ReaderDegradedMemoryConfig degradedMemoryConfig;

					if (myMessage.GetConfiguration(out degradedMemoryConfig))
					{
						if (degradedMemoryConfig != null)
						{
							CardReaderManager.Instance.ProcessDegradedModeLegacyCodeActionBroadcast(degradedMemoryConfig);
						}
						else
						{
							return false;
						}
					}
					else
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
			catch
			{
				Logger.LogMessage(LoggingLevel.CARD_READER, string.Format("CRI: Failed to process reader degraded memory broadcast command."));
				return false;
			}
		}

		private static bool processCardReaderSetMultiFormatCodeMasksCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			try
			{
				CardReaderSetNewCodeMaskCommand myMessage = message as CardReaderSetNewCodeMaskCommand;
				if (myMessage != null)
				{
					CardReaderPortType readerPort = default(CardReaderPortType);
					CardFormatMasksConfig cardFormatMasksConfig = null;

					if (myMessage.GetConfiguration(ref readerPort, ref cardFormatMasksConfig))
					{
						if (cardFormatMasksConfig != null)
						{
							CardReaderManager.Instance.ProcessFormatMask(readerPort, cardFormatMasksConfig);
						}
						else
						{
							return false;
						}
					}
					else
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
			catch
			{
				Logger.LogMessage(LoggingLevel.CARD_READER, string.Format("CRI: Failed to process reader format command."));
				return false;
			}
		}

		private static bool processCardReaderSetMultiFormatParityConfigCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			try
			{
				CardReaderSetNewParityMaskCommand myMessage = message as CardReaderSetNewParityMaskCommand;
				if (myMessage != null)
				{
					CardReaderPortType readerPort = default(CardReaderPortType);
					CardFormatParityConfig cardFormatParityConfig = null;
					// The parity handler also passes on the new mask length that it decodes.
					int newMaskLength = 0;

					if (myMessage.GetConfiguration(ref readerPort, ref cardFormatParityConfig, ref newMaskLength))
					{
						if (cardFormatParityConfig != null)
						{
							CardReaderManager.Instance.ProcessFormatParity(readerPort, cardFormatParityConfig, newMaskLength);
						}
						else
						{
							return false;
						}
					}
					else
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
			catch
			{
				Logger.LogMessage(LoggingLevel.CARD_READER, string.Format("CRI: Failed to process reader parity command."));
				return false;
			}
		}

		/// <summary>
		/// Begins a firmware download. It resets the bank counters, asks for bank 0, replaces any
		/// download file left open, and clears the bank buffer. It must come before any download
		/// command, since those are ignored while no file is open.
		/// </summary>
		private static bool processEraseProgramMemoryCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			EraseProgramMemoryCommand myMessage = message as EraseProgramMemoryCommand;
			if (myMessage != null)
			{
				firmwareBankToDownload = 0;
				lastFirmwareBankDownloaded = -1;

				// The request for bank 0 is sent before the file is recreated. Both happen in this
				// call, so the file exists before any reply is handled here.
				CommunicationsManager.SendMessage(new BankDownloadRequest(2, firmwareBankToDownload), connection);

				if (firmwareDownloadFile != null)
				{
					firmwareDownloadFile.Dispose();

					// After closing the old stream, the method sleeps 100 ms before each check and
					// deletes the file until it no longer exists. It does not give up, so it
					// blocks until deletion succeeds.
					while (true)
					{
						Thread.Sleep(100);
						if (File.Exists(firmwareDownloadFileName))
						{
							File.Delete(firmwareDownloadFileName);
						}
						else
						{
							break;
						}
					}
				}

				// FileMode.Create truncates an existing file, and FileShare.None blocks other
				// opens while the download runs.
				firmwareDownloadFile = new FileStream(
					firmwareDownloadFileName,
					FileMode.Create,
					FileAccess.ReadWrite,
					FileShare.None);

				for (int i = 0; i < currentFirmwareBank.Length; i++)
				{
					currentFirmwareBank[i] = 0xFF;
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only sets the application's Closing flag and writes to the console. No reply is sent,
		/// and the handler returns straight away.
		/// </summary>
		private static bool processRestartDeviceCommand(DeviceLoopMessageBase message)
		{
			RestartDeviceCommand myMessage = message as RestartDeviceCommand;
			if (myMessage != null)
			{
				Hal.Application.Closing = true;
				Console.WriteLine("Restart Device Command Processed.");
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Copies each chunk into the bank buffer at its offset. When a chunk carries BankComplete,
		/// the whole 256-byte bank is checked and written. A failed check requests the same bank
		/// again, a good bank requests the next one, and a bank with Complete as well is written
		/// last before the update starts.
		/// </summary>
		private static bool processSoftwareDownloadCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			SoftwareDownloadCommand myMessage = message as SoftwareDownloadCommand;
			if (myMessage != null)
			{
				// A bank that was already written is acknowledged without changing state.
				if (myMessage.Bank == lastFirmwareBankDownloaded)
				{
					return true;
				}

				if (firmwareDownloadFile != null)
				{
					int index;
					int count;
					byte[] payload;

					myMessage.GetPayload(out payload, out index, out count);

					// Throws if offset plus count passes the 256-byte buffer, and ProcessCommand's
					// catch handles it.
					Buffer.BlockCopy(payload, index, currentFirmwareBank, myMessage.BankOffset, count);

					if ((myMessage.SoftwareDownloadFlags & SoftwareDownloadFlags.BankComplete) != 0)
					{
						int checksum = 0;
						for (int i = 0; i < currentFirmwareBank.Length; i++)
						{
							checksum += currentFirmwareBank[i];
						}

						// The bank is valid when the byte sum, negated and cut to 8 bits, equals
						// BankChecksum. For example, bytes summing to 0x0103 need checksum 0xFD,
						// and a bank of all 0xFF needs 0x00.
						if ((byte)(checksum * -1) != myMessage.BankChecksum)
						{
							CommunicationsManager.SendMessage(new BankDownloadRequest(2, firmwareBankToDownload), connection);

							for (int i = 0; i < currentFirmwareBank.Length; i++)
							{
								currentFirmwareBank[i] = 0xFF;
							}
						}
						else if ((myMessage.SoftwareDownloadFlags & SoftwareDownloadFlags.Complete) != 0)
						{
							firmwareDownloadFile.Write(currentFirmwareBank, 0, currentFirmwareBank.Length);
							firmwareDownloadFile.Dispose();
							firmwareDownloadFile = null;

							// The final bank does not update lastFirmwareBankDownloaded or
							// firmwareBankToDownload. The file handle is cleared, so later
							// download commands are ignored until the next erase.
							FirmwareUpdater.PerformUpdate();
						}
						else
						{
							firmwareDownloadFile.Write(currentFirmwareBank, 0, currentFirmwareBank.Length);

							// The counters advance only after the write, so a repeat of this bank
							// is then skipped by the check at the top.
							lastFirmwareBankDownloaded = firmwareBankToDownload;
							firmwareBankToDownload++;

							CommunicationsManager.SendMessage(new BankDownloadRequest(2, firmwareBankToDownload), connection);

							for (int i = 0; i < currentFirmwareBank.Length; i++)
							{
								currentFirmwareBank[i] = 0xFF;
							}
						}
					}
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends a reply only when the SerialNumber key is found. It still returns true when the
		/// key is missing, so no parse error is logged.
		/// </summary>
		private static bool processRequestSerialNumberCommand(DeviceLoopMessageBase message, ConnectionType connection)
		{
			RequestSerialNumberCommand myMessage = message as RequestSerialNumberCommand;
			if (myMessage != null)
			{
				string serialNumber;
				if (ConfigurationManager.GetConfiguration("SerialNumber", out serialNumber))
				{
					CommunicationsManager.SendMessage(new SerialNumberResponse(serialNumber), connection);
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the serial to EEPROM at address 90 and reads it back to verify. Only a verified
		/// serial goes on to set the MAC address. A failed store raises a status LED flag but still
		/// returns true.
		/// </summary>
		private static bool processSetSerialNumberCommand(DeviceLoopMessageBase message)
		{
			SetSerialNumberCommand myMessage = message as SetSerialNumberCommand;
			if (myMessage != null)
			{
				bool successfullyStoredSerialNumber = false;
				byte[] serial = Encoding.ASCII.GetBytes(myMessage.SerialNumber);

				if (Eeprom.WriteEeprom(90u, serial))
				{
					byte[] serialNumber = new byte[16];

					// The read-back buffer is 16 bytes and SequenceEqual also compares lengths, so
					// verification succeeds only when the serial encodes to exactly 16 ASCII
					// bytes.
					if (Eeprom.ReadEeprom(90u, serialNumber))
					{
						if (serial.SequenceEqual(serialNumber))
						{
							successfullyStoredSerialNumber = true;
						}
					}
				}

				if (successfullyStoredSerialNumber)
				{
					byte[] newMac = new byte[] { 0x00, 0xE0, 0x42, 0x8E, 0x00, 0x00 };

					try
					{
						DataFlashConfig config = new DataFlashConfig(new DataFlash());
						// When the serial has three dash-separated parts, the last part is parsed
						// as a decimal number and its low 16 bits fill the last two MAC bytes. For
						// example, "AB-CD-1234" gives 0x04D2, so the bytes are 0x04 and 0xD2. With
						// any other part count those bytes stay zero.
						string[] chunks = myMessage.SerialNumber.Split(new char[] { '-' });

						if (chunks.Length == 3)
						{
							int macAddress = Int32.Parse(chunks[2]);

							newMac[4] = (byte)(macAddress >> 8);
							newMac[5] = (byte)macAddress;
						}

						config.MacAddress = newMac;
						// A parse error in the last part or a failed flash update returns false,
						// which ProcessCommand logs as a parse failure.
						if (!config.Update())
						{
							return false;
						}
					}
					catch
					{
						return false;
					}
				}
				else
				{
					StatusLed.AddStatus(SystemStatus.COULD_NOT_SAVE_SERIAL_NUMBER_TO_EEPROM);
				}
			}
			else
			{
				return false;
			}
			return true;
		}
	}
}
