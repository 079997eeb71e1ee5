namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// Why the settings file is written; it is logged with the write.
	/// </summary>
	public enum ConfigurationUpdateReason
	{
		/// <summary>
		/// New settings came from the web site.
		/// </summary>
		Upload,
		/// <summary>
		/// The file was missing at the start and is written with the defaults.
		/// </summary>
		Defaults,
		/// <summary>
		/// The controller set the system time.
		/// </summary>
		SystemTime
	}
}
