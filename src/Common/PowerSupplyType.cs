namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The power supply fitted to the board; it selects the ADC thresholds of the power scan.
	/// </summary>
	public enum PowerSupplyType
	{
		None = 0,
		Battery = 1,
		Mains = 2,
		BatteryMains = 3
	}
}
