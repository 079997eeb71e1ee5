namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The part of the program a log line comes from; written at the start of the line.
	/// </summary>
	public enum LoggerClassPrefixes
	{
		General,
		COM,
		CommandProcessor,
		DeviceResponseProcessor,
		HttpSamBlackLists,
		Website,
		Cri,
		FirmwareUpdate,
		NandFlash,
		InputPointsManager,
		Hal,
		UserInterface,
		Spi,
		UsbDevice
	}
}
