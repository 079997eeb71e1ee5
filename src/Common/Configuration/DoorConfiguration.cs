namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The settings of one door of the board.
	/// </summary>
	public class DoorConfiguration
	{
		/// <summary>
		/// Whether the door decides card access itself while the controller is offline.
		/// </summary>
		public bool DegradedMemoryEnabled { get; set; }

		/// <summary>
		/// Whether the door's egress input is a supervised input.
		/// </summary>
		public bool IsSupervisedEgress { get; set; }

		/// <summary>
		/// Yes when the door is in use; its strike output is then left alone when all outputs
		/// are cleared.
		/// </summary>
		public DoorConfiguredType IsConfigured { get; set; }
	}
}
