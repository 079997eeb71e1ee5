namespace Solrovia.Peripheral.Common.Status
{
	/// <summary>
	/// Drives the outputs of the board and the expansion cards.
	/// </summary>
	public class OutputsStatus
	{
		private readonly StatusManager manager;

		public OutputsStatus(StatusManager manager)
		{
			this.manager = manager;
		}

		/// <summary>
		/// Sets (true) or clears (false) the owner's outputs from startingPoint on, then writes
		/// them to the hardware. States beyond the owner's last output are ignored. False when
		/// the owner has no outputs fitted or the hardware could not be reached.
		/// </summary>
		public bool Update(OwnerType owner, int startingPoint, bool[] states)
		{
			IOutputContainer container = outputContainer(owner);
			if (container == null || states == null || startingPoint < 0)
			{
				return false;
			}

			bool result = true;
			for (int i = 0; i < states.Length && startingPoint + i < container.ContainerOutputCount; i++)
			{
				if (states[i])
				{
					result &= container.SetOutput(startingPoint + i);
				}
				else
				{
					result &= container.ClearOutput(startingPoint + i);
				}
			}

			return container.WriteOutputs() && result;
		}

		private IOutputContainer outputContainer(OwnerType owner)
		{
			if (owner == OwnerType.Onboard)
			{
				return manager.OnboardOutputs;
			}

			if (owner >= OwnerType.Card1 && owner <= OwnerType.Card4 && manager.ExpansionCardManager != null)
			{
				return manager.ExpansionCardManager.OutputExpansionCard(owner - OwnerType.Card1);
			}

			return null;
		}
	}
}
