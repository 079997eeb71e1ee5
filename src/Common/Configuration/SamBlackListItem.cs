namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// A blacklisted SAM card: its serial number and counter value.
	/// </summary>
	public class SamBlackListItem
	{
		public SamBlackListItem(uint serialNumber, uint counterValue)
		{
			SerialNumber = serialNumber;
			CounterValue = counterValue;
		}

		public uint SerialNumber { get; private set; }

		public uint CounterValue { get; private set; }
	}
}
