namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// The board or card that owns a group of input or output points. Outputs name the owners
	/// Onboard and Card1..Card4; inputs name the same owners EightConMainCard and
	/// Solrovia8204InputCard1..4. The input-card names must stay consecutive, so that
	/// owner - Solrovia8204InputCard1 is the slot 0..3.
	/// </summary>
	public enum OwnerType
	{
		Onboard = 0,
		Card1 = 1,
		Card2 = 2,
		Card3 = 3,
		Card4 = 4,
		ENCPowerExtender1 = 5,
		Tamper = 6,

		EightConMainCard = Onboard,
		Solrovia8204InputCard1 = Card1,
		Solrovia8204InputCard2 = Card2,
		Solrovia8204InputCard3 = Card3,
		Solrovia8204InputCard4 = Card4
	}
}
