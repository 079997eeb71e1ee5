namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The serial data flash, addressed by page and offset in the page, or by byte address.
	/// A false return reports failure.
	/// </summary>
	public interface IDataFlash
	{
		bool ReadData(int page, int start, byte[] buffer);

		bool WriteAndVerifyData(int page, int start, byte[] data);

		bool ReadData(int address, byte[] buffer);

		bool WriteData(int address, byte[] data);
	}
}
