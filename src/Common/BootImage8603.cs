namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The two NAND images of the 8603 board. The value is the index of the image's entry in
	/// DataFlashConfig.BootImageConfig, and is what DataFlashConfig keeps in byte 128.
	/// </summary>
	public enum BootImage8603
	{
		Image1 = 0,
		Image2 = 1
	}
}
