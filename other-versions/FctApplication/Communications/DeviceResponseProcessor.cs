/*
 * Provides one shared implementation of the device response interface. Every data, alarm and event
 * send method has an empty body, so each call returns without doing anything. CreateInstance
 * creates the instance lazily, and callers must call it before reading Instance; otherwise
 * Instance logs an error through the user application logger and returns null.
 */
using System;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Communications {
	public class DeviceResponseProcessor : IDeviceResponseProcessor {
		#region Singleton
		/// <summary>
		/// Shared by CreateInstance and Instance; it stays null until CreateInstance runs and is
		/// never replaced after that.
		/// </summary>
		private static IDeviceResponseProcessor instance = null;

		/// <summary>
		/// Returns the existing object if there is one, so repeated calls all give the same
		/// instance; only the first call constructs it.
		/// </summary>
		public static IDeviceResponseProcessor CreateInstance() {
			if (instance == null) {
				instance = new DeviceResponseProcessor();
			}

			return instance;
		}

		/// <summary>
		/// Never creates the instance itself: while it is still null, this only logs and then
		/// returns null, so CreateInstance must run first.
		/// </summary>
		public static IDeviceResponseProcessor Instance {
			get {
				if (instance == null) {
					instanceMustBeCreated();
				}
				return instance;
			}
		}

		/// <summary>
		/// Private so that CreateInstance is the only way to obtain an object.
		/// </summary>
		private DeviceResponseProcessor() {
		}

		static void instanceMustBeCreated() {
			Logger.LogErrorMessage(Solrovia.Peripheral.Common.LoggerClassPrefixes.UserApplicationLogger, delegate() {
				return "Instance must be created before usage. Call CreateInstance() method before using this property.";
			});
		}
		#endregion

		#region Methods running on dedicated threads.

		#region Data Commands

		public void SendTamperAndPowerSupplyStatus(bool tamperActive, PowerSupplyStatus powerSupplyStatus, ReaderOnlineTamperStatus[] readersStatus) {
		}

		public void SendTamperAndPowerSupplyStatus(ConnectionType connection) {
		}

		public void SendCurrentExpansionCardStatuses(ExpansionCardStatus[] expansionCardStatus) {
		}

		public void SendCurrentLegacyExpansionCardStatuses(ExpansionCardStatus[] expansionCardStatus) {
		}

		public void SendCurrentExpansionCardTypes(ExpansionCardType[] expansionCardTypes) {
		}

		public void SendCurrentInputStatuses(ConnectionType connection) {
		}

		public void SendErrorCountsResponse(ConnectionType connection) {
		}

		public void SendVersionNumberResponse(ConnectionType connection) {
		}

		public void SendSerialNumberResponse(ConnectionType connection) {
		}

		public void SendOsdpReaderDeviceInfoResponses(ConnectionType connection) {
		}

		#endregion

		#region Alarm and Event Commands

		#region Input alarms

		/// <summary>
		/// Input alarms take the point number on the parent; the legacy variants also take a
		/// separate legacy point number.
		/// </summary>
		public void SendInputChangedStateAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, Int32 pointNumberOnParent) {
		}

		public void SendLegacyInputChangedStateAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, Int32 pointNumberOnParent, Int32 legacyPointNumberOnParent) {
		}

		public void SendLegacyAnalogInputChangedAlarm(Solrovia.Peripheral.Common.Status.InputStatus inputStatus, OwnerType owner, Int32 pointNumberOnParent, Int32 legacyPointNumberOnParent) {
		}

		public void SendAnalogInputChangedAlarm(Solrovia.Peripheral.Common.Status.InputStatus[] inputStatuses) {
		}

		#endregion

		#region Card reader alarms

		/// <summary>
		/// The keys arrive as a raw byte array together with the reader port and reader type.
		/// </summary>
		public void SendCardReaderNumberInputAlarm(CardReaderPortType readerNumber, CardReaderType readerType, byte[] keys) {
		}

		public void SendCardReaderInputChangeAlarm(CardReaderPortType readerNumber, ReaderInputStatusChangeConfig config) {
		}

		public void SendCardReaderEventMessageRawAlarm(CardReaderEventRawDataConfig eventData) {
		}

		public void SendCardReaderEventMessageAlarm(CardReaderEventDataConfig eventData) {
		}

		public void SendCardReaderCardDataSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config) {
		}

		public void SendCardReaderCardDataRawSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config) {
		}

		public void SendCardReaderUnauthorizedCardDataSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataConfig config) {
		}

		public void SendCardReaderUnauthorizedCardDataRawSendAlarm(CardReaderPortType readerNumber, CardReaderDataSendDataRawConfig config) {
		}
		#endregion
		#endregion
		#endregion
	}
}
