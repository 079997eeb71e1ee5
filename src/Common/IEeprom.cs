namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The transfer size is the length of data, and a false return reports failure.
	/// </summary>
	public interface IEeprom
	{
		/// <param name="address">the address to read from</param>
		/// <param name="data">the block of data to read into</param>
		/// <returns>true on success, false on failure</returns>
		bool ReadEeprom(uint address, byte[] data);
		
		/// <param name="address">the address to write to</param>
		/// <param name="data">the block of data to write</param>
		/// <returns>true on success, false on failure</returns>
		bool WriteEeprom(uint address, byte[] data);
	}
}
