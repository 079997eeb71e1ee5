namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// Which of an input's four resistance values a command sets.
	/// </summary>
	public enum ResistanceValueType
	{
		Alarm = 0,
		Secure = 1,
		Masking = 2,
		RangeReduction = 3
	}
}
