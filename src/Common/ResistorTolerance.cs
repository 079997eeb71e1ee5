namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The tolerance of an input's end-of-line resistors, in percent.
	/// </summary>
	public enum ResistorTolerance
	{
		Percent1 = 1
	}
}
