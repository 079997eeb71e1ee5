namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The input points of the board and the four input cards, eight each. Logical ids run
	/// 1-8 for the board, 9-16 for card 1, and so on to 40.
	/// </summary>
	public class InputsConfiguration : ConfigurationCollection<InputConfiguration>
	{
		public const int InputsPerOwner = 8;
		public const int InputCount = 5 * InputsPerOwner;

		public InputsConfiguration() : base(InputCount)
		{
		}

		/// <summary>
		/// Eight for the board and each input card, 0 for any other owner.
		/// </summary>
		public int InputsCountForOwner(OwnerType owner)
		{
			return (owner >= OwnerType.EightConMainCard && owner <= OwnerType.Solrovia8204InputCard4) ? InputsPerOwner : 0;
		}

		/// <summary>
		/// The logical id of a point (from 0) on its owner, e.g. card 2 point 0 is 17. A point
		/// the owner does not have gives 0, which the indexer answers with null.
		/// </summary>
		public int LogicalInputId(OwnerType owner, int pointNumber)
		{
			if (pointNumber < 0 || pointNumber >= InputsCountForOwner(owner))
			{
				return 0;
			}
			return ((int)owner * InputsPerOwner) + pointNumber + 1;
		}

		/// <summary>
		/// The inverse of LogicalInputId. An id out of range gives OwnerType.Tamper and -1.
		/// </summary>
		public void GetOwnerAndPointNumber(int logicalId, out OwnerType owner, out int pointNumber)
		{
			if (logicalId < 1 || logicalId > Count)
			{
				owner = OwnerType.Tamper;
				pointNumber = -1;
				return;
			}
			owner = (OwnerType)((logicalId - 1) / InputsPerOwner);
			pointNumber = (logicalId - 1) % InputsPerOwner;
		}
	}
}
