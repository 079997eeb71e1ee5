namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// Whether a door's reader and outputs are set up.
	/// </summary>
	public enum DoorConfiguredType
	{
		No = 0,
		Yes = 1
	}
}
