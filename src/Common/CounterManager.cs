namespace Solrovia.Peripheral.Common
{
	using System.Collections.Generic;

	/// <summary>
	/// Named error counters of the device loop (ParityErrors, ChecksumErrors, DataErrors,
	/// ContentionTimeouts), counted from the start of the program.
	/// </summary>
	public static class CounterManager
	{
		private static readonly Dictionary<string, int> counters = new Dictionary<string, int>();

		/// <summary>
		/// The count so far; a counter never incremented is 0.
		/// </summary>
		public static int GetCounter(string name)
		{
			lock (counters)
			{
				int value;
				return counters.TryGetValue(name, out value) ? value : 0;
			}
		}

		/// <summary>
		/// Adds one to the named counter.
		/// </summary>
		public static void Increment(string name)
		{
			lock (counters)
			{
				int value;
				counters.TryGetValue(name, out value);
				counters[name] = value + 1;
			}
		}
	}
}
