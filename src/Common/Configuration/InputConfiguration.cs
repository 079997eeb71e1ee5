namespace Solrovia.Peripheral.Common.Configuration
{
	/// <summary>
	/// The settings of one input point. The defaults are the values the controller's local
	/// communications reset gives.
	/// </summary>
	public class InputConfiguration
	{
		public InputConfiguration()
		{
			HitCount = 3;
			Tolerance = ResistorTolerance.Percent1;
			AlarmResistance = 20000;
			SecureResistance = 10000;
		}

		/// <summary>
		/// Whether changes of this input are reported to the controller.
		/// </summary>
		public bool ReportPoint { get; set; }

		/// <summary>
		/// Consecutive equal samples needed before a change is accepted.
		/// </summary>
		public int HitCount { get; set; }

		public ResistorTolerance Tolerance { get; set; }

		/// <summary>
		/// Ohms.
		/// </summary>
		public int AlarmResistance { get; set; }

		public int SecureResistance { get; set; }

		public int MaskingResistance { get; set; }

		public int RangeReductionResistance { get; set; }

		/// <summary>
		/// The ADC change that is reported as an analog change; 0 is not set.
		/// </summary>
		public int AnalogInputResolution { get; set; }

		/// <summary>
		/// Sets the resistance value the type names.
		/// </summary>
		public void SetResistanceValue(ResistanceValueType type, int value)
		{
			switch (type)
			{
				case ResistanceValueType.Alarm:
					AlarmResistance = value;
					break;
				case ResistanceValueType.Secure:
					SecureResistance = value;
					break;
				case ResistanceValueType.Masking:
					MaskingResistance = value;
					break;
				case ResistanceValueType.RangeReduction:
					RangeReductionResistance = value;
					break;
			}
		}
	}
}
