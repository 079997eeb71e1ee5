namespace Solrovia.Peripheral.Common.Configuration
{
	using Solrovia.Peripheral.Messaging.BinaryXmlMessages;

	/// <summary>
	/// The card the controller expects in one expansion slot, and how it is reached.
	/// </summary>
	public class ExpansionConfiguration
	{
		public ExpansionCardType Type { get; set; }

		public ExpansionCardConfigurationPortType PortType { get; set; }
	}
}
