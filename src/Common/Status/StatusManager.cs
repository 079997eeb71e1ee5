namespace Solrovia.Peripheral.Common.Status
{
	using System.Collections.Generic;
	using Solrovia.Peripheral.Hal;

	/// <summary>
	/// The live state of the device: links, tamper and power, inputs, outputs, card readers and
	/// expansion cards, and the parts that report it.
	/// </summary>
	public class StatusManager
	{
		private static StatusManager instance;
		private readonly Dictionary<string, bool> statuses = new Dictionary<string, bool>();

		#region Creator, Instance and Constructors

		/// <summary>
		/// Creates the instance the program uses.
		/// </summary>
		public static StatusManager CreateInstance()
		{
			instance = new StatusManager();
			return instance;
		}

		/// <summary>
		/// The instance made by CreateInstance; a new one if none was made.
		/// </summary>
		public static StatusManager Instance
		{
			get
			{
				if (instance == null)
				{
					CreateInstance();
				}

				return instance;
			}
		}

		private StatusManager()
		{
			Device = new DeviceStatus(this);
			Outputs = new OutputsStatus(this);
			Inputs = new InputsStatus(Configuration.InputsConfiguration.InputCount);
			Readers = new CardReadersStatus();
			ExpansionCards = new ExpansionCardsStatus(this);
		}

		#endregion Creator, Instance and Constructors

		public DeviceStatus Device { get; private set; }

		public OutputsStatus Outputs { get; private set; }

		/// <summary>
		/// The input points by logical id.
		/// </summary>
		public InputsStatus Inputs { get; private set; }

		public CardReadersStatus Readers { get; private set; }

		public ExpansionCardsStatus ExpansionCards { get; private set; }

		/// <summary>
		/// The board's outputs; set by the start.
		/// </summary>
		public IOutputContainer OnboardOutputs { get; set; }

		/// <summary>
		/// The cards in the expansion slots; set by the start.
		/// </summary>
		public ExpansionCardManager ExpansionCardManager { get; set; }

		/// <summary>
		/// Sends the device's replies and alarms to the controller; set by the start. Until then
		/// nothing is reported.
		/// </summary>
		public IDeviceResponseProcessor DeviceResponseProcessor { get; set; }

		/// <summary>
		/// Keeps a named state of the card readers, e.g. "CardReaderInDegradedMode".
		/// </summary>
		public void SetStatus(string name, bool value)
		{
			lock (statuses)
			{
				statuses[name] = value;
			}
		}
	}
}
