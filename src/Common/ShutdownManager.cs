namespace Solrovia.Peripheral.Common
{
	using Solrovia.Peripheral.Hal;

	/// <summary>
	/// Restarts the device for the parts that need it (e.g. a settings change that takes effect
	/// only at start).
	/// </summary>
	public static class ShutdownManager
	{
		/// <summary>
		/// Closes the program, as the device loop's restart command does; the device then starts
		/// again.
		/// </summary>
		/// <param name="requester">who asks, for the log</param>
		public static void RequestDeviceReset(object requester)
		{
			Logger.LogCriticalMessage(LoggerClassPrefixes.General, () => string.Format("Device reset requested by {0}.", requester == null ? "unknown" : requester.GetType().Name));
			Application.Closing = true;
		}
	}
}
