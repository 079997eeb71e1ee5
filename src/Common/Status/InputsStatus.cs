namespace Solrovia.Peripheral.Common.Status
{
	/// <summary>
	/// The live states of the input points by logical id (1-40, as in the settings); element 0
	/// is the request-to-exit input.
	/// </summary>
	public class InputsStatus
	{
		private readonly InputStatus[] items;

		public InputsStatus(int count)
		{
			items = new InputStatus[count + 1];
			for (int i = 0; i < items.Length; i++)
			{
				items[i] = new InputStatus(i);
			}
		}

		/// <summary>
		/// An id out of range throws IndexOutOfRangeException.
		/// </summary>
		public InputStatus this[int logicalId]
		{
			get { return items[logicalId]; }
		}
	}
}
