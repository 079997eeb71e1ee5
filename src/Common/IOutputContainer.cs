namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// A board or card of outputs. Outputs are numbered from 0 within the container; a false
	/// return reports that the hardware could not be reached or the number is out of range.
	/// </summary>
	public interface IOutputContainer
	{
		int ContainerOutputCount { get; }

		int FirstOutputPoint { get; }

		bool SetOutput(int outputNumber);

		bool ClearOutput(int outputNumber);

		bool WriteOutputs();

		bool ClearAllOutputs();
	}
}
