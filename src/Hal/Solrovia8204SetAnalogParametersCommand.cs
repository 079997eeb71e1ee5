/*
 * Builds a 10-byte command: byte 0 holds its length, AnalogResolutionSet writes byte 1+n, and each
 * read of Command recomputes the checksum through ExpansionCardBase.
 */
namespace Solrovia.Peripheral.Hal
{
	public class Solrovia8204SetAnalogParametersCommand
	{
		readonly byte[] command = new byte[10];

		public Solrovia8204SetAnalogParametersCommand()
		{
			command[0] = (byte)this.Command.Length;
		}

		public byte[] Command
		{
			get
			{
				ExpansionCardBase.SetChecksum(command);
				return command;
			}
		}

		public void AnalogResolutionSet(int n, int value)
		{
			command[1 + n] = (byte)value;
		}
	}
}
