namespace Solrovia.Peripheral.Common
{
	using Solrovia.Peripheral.FctApplication;

	/// <summary>
	/// Keeps the device's serial number in the data flash's serial page, where the factory test
	/// puts it: ASCII in a 16-byte field, the unused end zero-filled.
	/// </summary>
	public class SerialNumberAgent
	{
		public const int MaxSerialNumberLength = 16;

		private static readonly SerialNumberAgent instance = new SerialNumberAgent();

		public static SerialNumberAgent Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// A serial number is 1 to 16 printable ASCII characters with no spaces.
		/// </summary>
		public static bool IsSerialNumberValid(string serialNumber)
		{
			if (string.IsNullOrEmpty(serialNumber) || serialNumber.Length > MaxSerialNumberLength)
			{
				return false;
			}

			foreach (char c in serialNumber)
			{
				if (c <= ' ' || c > '~')
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Writes the serial number, zero-filled to 16 bytes; false if it is longer or the write
		/// fails.
		/// </summary>
		public bool Update(byte[] serialNumber)
		{
			if (serialNumber == null || serialNumber.Length > MaxSerialNumberLength)
			{
				return false;
			}

			byte[] field = new byte[MaxSerialNumberLength];
			serialNumber.CopyTo(field, 0);
			return DataFlashSerialPage.SetSerialNumber(field);
		}

		/// <summary>
		/// Reads the serial number into a new array of its own length (the zero or erased 0xFF
		/// fill is dropped); false if the read fails.
		/// </summary>
		public bool Read(ref byte[] serialNumber)
		{
			byte[] field = DataFlashSerialPage.SerialNumber;
			if (field == null)
			{
				return false;
			}

			int length = 0;
			while (length < field.Length && field[length] != 0x00 && field[length] != 0xFF)
			{
				length++;
			}

			serialNumber = new byte[length];
			System.Array.Copy(field, serialNumber, length);
			return true;
		}
	}
}
