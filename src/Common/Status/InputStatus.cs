namespace Solrovia.Peripheral.Common.Status
{
	/// <summary>
	/// The live state of one input point, as the hardware layer last read it.
	/// </summary>
	public class InputStatus
	{
		public InputStatus(int logicalId)
		{
			LogicalId = logicalId;
		}

		public int LogicalId { get; private set; }

		/// <summary>
		/// The state read from the line, before any masking; Closed (secure) until read.
		/// </summary>
		public Common.InputStatus UnmaskedStatus { get; set; }

		/// <summary>
		/// The last ADC reading of the line.
		/// </summary>
		public int AdcValue { get; set; }
	}
}
