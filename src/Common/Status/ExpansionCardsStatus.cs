namespace Solrovia.Peripheral.Common.Status
{
	using Solrovia.Peripheral.Hal;

	/// <summary>
	/// Reports the expansion slots to the controller.
	/// </summary>
	public class ExpansionCardsStatus
	{
		private readonly StatusManager manager;

		public ExpansionCardsStatus(StatusManager manager)
		{
			this.manager = manager;
		}

		/// <summary>
		/// Sends the type and then the status of the card in each slot; an empty slot is
		/// NoExpansion and NotFitted.
		/// </summary>
		public void TriggerExpansionCardsReport()
		{
			IDeviceResponseProcessor responseProcessor = manager.DeviceResponseProcessor;
			if (responseProcessor == null)
			{
				return;
			}

			ExpansionCardType[] types = new ExpansionCardType[ExpansionCardManager.SlotCount];
			ExpansionCardStatus[] statuses = new ExpansionCardStatus[ExpansionCardManager.SlotCount];
			for (int slot = 0; slot < ExpansionCardManager.SlotCount; slot++)
			{
				ExpansionCardBase card = manager.ExpansionCardManager == null ? null : manager.ExpansionCardManager.GetExpansionCard(slot);
				types[slot] = card == null ? ExpansionCardType.NoExpansion : card.Type;
				statuses[slot] = card == null ? ExpansionCardStatus.NotFitted : (ExpansionCardStatus)card.Status;
			}

			responseProcessor.SendCurrentExpansionCardTypes(types);
			responseProcessor.SendCurrentExpansionCardStatuses(statuses);
		}
	}
}
