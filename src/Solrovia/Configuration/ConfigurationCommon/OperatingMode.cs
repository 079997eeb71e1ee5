/*
 * Lists the two operating modes, I/O or elevator controller, with fixed numeric values.
 */
namespace Solrovia.Configuration.ConfigurationCommon
{
	public enum OperatingMode
	{
		P8501IO = 0,
		P8501ElevatorController = 1
	}
}
