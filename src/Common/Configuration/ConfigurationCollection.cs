namespace Solrovia.Peripheral.Common.Configuration
{
	using System.Collections.Generic;

	/// <summary>
	/// Per-point settings by logical id, which starts at 1. An id out of range gives null.
	/// </summary>
	public class ConfigurationCollection<T> where T : class, new()
	{
		private readonly T[] items;

		public ConfigurationCollection(int count)
		{
			items = new T[count];
			for (int i = 0; i < count; i++)
			{
				items[i] = new T();
			}
		}

		public T this[int logicalId]
		{
			get { return (logicalId >= 1 && logicalId <= items.Length) ? items[logicalId - 1] : null; }
		}

		public IEnumerable<T> Items
		{
			get { return items; }
		}

		public int Count
		{
			get { return items.Length; }
		}
	}
}
