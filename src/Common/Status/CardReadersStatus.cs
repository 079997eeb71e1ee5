namespace Solrovia.Peripheral.Common.Status
{
	using System.Collections.Generic;

	/// <summary>
	/// The card readers attached to the device.
	/// </summary>
	public class CardReadersStatus
	{
		private readonly List<ReaderStatus> items = new List<ReaderStatus>();

		/// <summary>
		/// The readers, in the order they were added.
		/// </summary>
		public List<ReaderStatus> Items
		{
			get { return items; }
		}

		/// <summary>
		/// Each reader's online and tamper state, in the order of Items.
		/// </summary>
		public ReaderOnlineTamperStatus[] ReadersStatus
		{
			get
			{
				lock (items)
				{
					ReaderOnlineTamperStatus[] result = new ReaderOnlineTamperStatus[items.Count];
					for (int i = 0; i < items.Count; i++)
					{
						result[i] = items[i].OnlineTamperStatus;
					}
					return result;
				}
			}
		}
	}
}
