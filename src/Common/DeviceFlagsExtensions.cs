namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// Extension methods for DeviceFlags.
	/// </summary>
	public static class DeviceFlagsExtensions
	{
		/// <summary>
		/// True when every bit of value is set in type.
		/// </summary>
		public static bool Has(this DeviceFlags type, DeviceFlags value)
		{
			return (type & value) == value;
		}
	}
}
