namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The output points: eight on the board (logical ids 1-8), then four on each expansion
	/// card (9-12 for card 1, and so on to 24).
	/// </summary>
	public class OutputsConfiguration : ConfigurationCollection<OutputConfiguration>
	{
		public const int OnboardOutputs = 8;
		public const int OutputsPerCard = 4;

		public OutputsConfiguration() : base(OnboardOutputs + (4 * OutputsPerCard))
		{
		}

		/// <summary>
		/// Eight for the board, four for each card, 0 for any other owner.
		/// </summary>
		public int OutputsCountForOwner(OwnerType owner)
		{
			if (owner == OwnerType.Onboard)
			{
				return OnboardOutputs;
			}
			return (owner >= OwnerType.Card1 && owner <= OwnerType.Card4) ? OutputsPerCard : 0;
		}

		/// <summary>
		/// The logical id of a point (from 0) on its owner, e.g. card 1 point 0 is 9. A point
		/// the owner does not have gives 0, which the indexer answers with null.
		/// </summary>
		public int LogicalOutputId(OwnerType owner, int pointNumber)
		{
			if (pointNumber < 0 || pointNumber >= OutputsCountForOwner(owner))
			{
				return 0;
			}
			if (owner == OwnerType.Onboard)
			{
				return pointNumber + 1;
			}
			return OnboardOutputs + (((int)owner - (int)OwnerType.Card1) * OutputsPerCard) + pointNumber + 1;
		}
	}
}
