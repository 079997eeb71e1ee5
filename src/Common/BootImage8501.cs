/*
 * Lists the boot images: a rescue image, then images A and B.
 */
namespace Solrovia.Peripheral.Common
{
	public enum BootImage8501
	{
		RescueImage = 0,
		ImageA = 1,
		ImageB = 2
	}
}
