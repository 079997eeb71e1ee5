namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The RS485 device-loop link to the controller.
	/// </summary>
	public class SerialConnectionConfiguration
	{
		/// <param name="connectionRequired">whether the device uses this link</param>
		/// <param name="baudRate">the line speed, e.g. 9600</param>
		/// <param name="address">the device's address on the loop</param>
		public SerialConnectionConfiguration(bool connectionRequired, int baudRate, int address)
		{
			ConnectionRequired = connectionRequired;
			BaudRate = baudRate;
			Address = address;
		}

		public bool ConnectionRequired { get; private set; }

		public int BaudRate { get; private set; }

		public int Address { get; private set; }
	}
}
