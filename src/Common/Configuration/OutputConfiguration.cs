namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The settings of one output point.
	/// </summary>
	public class OutputConfiguration
	{
		public bool IsConfigured { get; set; }
	}
}
