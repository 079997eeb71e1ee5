namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// One 28-byte boot image entry of the DataFlashConfig block, read and written in place in the
	/// block's buffer, in this program's own layout:
	/// version major, minor (bytes 0-1), offset in NAND (4), length (8), CRC (12), build number (16),
	/// boot count (20), all little-endian; bytes 2-3 and 24-27 unused.
	/// </summary>
	public class BootImageConfig
	{
		private readonly byte[] data;
		private readonly int offset;

		public BootImageConfig(byte[] data, int offset)
		{
			this.data = data;
			this.offset = offset;
		}

		public FirmwareVersion ImageVersion
		{
			get { return new FirmwareVersion(data[offset], data[offset + 1]); }
			set { data[offset] = (byte)value.Major; data[offset + 1] = (byte)value.Minor; }
		}

		public uint OffsetInFlash
		{
			get { return BitConverter.ToUInt32(data, offset + 4); }
			set { write(4, value); }
		}

		public int Length
		{
			get { return BitConverter.ToInt32(data, offset + 8); }
			set { write(8, (uint)value); }
		}

		public uint Crc
		{
			get { return BitConverter.ToUInt32(data, offset + 12); }
			set { write(12, value); }
		}

		public int BuildNumber
		{
			get { return BitConverter.ToInt32(data, offset + 16); }
			set { write(16, (uint)value); }
		}

		public int BootCount
		{
			get { return BitConverter.ToInt32(data, offset + 20); }
			set { write(20, (uint)value); }
		}

		private void write(int position, uint value)
		{
			Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset + position, 4);
		}
	}
}
