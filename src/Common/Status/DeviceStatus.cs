namespace Solrovia.Peripheral.Common.Status
{
	using System;
	using Solrovia.Peripheral.Hal;

	/// <summary>
	/// The live state of the device: its links to the controller, tamper, power supply and the
	/// controller's time updates.
	/// </summary>
	public class DeviceStatus
	{
		private readonly StatusManager manager;
		private bool localTamperActive;
		private PowerSupplyStatus powerSupplyStatus = PowerSupplyStatus.Reset;
		private bool serialConnectionValid;
		private bool tcpIPConnectionValid;
		private bool udpIPConnectionValid;

		public DeviceStatus(StatusManager manager)
		{
			this.manager = manager;
		}

		/// <summary>
		/// The board's tamper switch, as the hardware layer debounced it.
		/// </summary>
		public bool LocalTamperActive
		{
			get { return localTamperActive; }
			set
			{
				if (localTamperActive != value)
				{
					localTamperActive = value;
					tamperOrPowerChanged();
				}
			}
		}

		/// <summary>
		/// The device's tamper as reported to the controller: the board's tamper switch.
		/// </summary>
		public bool TamperActive
		{
			get { return LocalTamperActive; }
		}

		public PowerSupplyStatus PowerSupplyStatus
		{
			get { return powerSupplyStatus; }
			set
			{
				if (powerSupplyStatus != value)
				{
					powerSupplyStatus = value;
					tamperOrPowerChanged();
				}
			}
		}

		public bool SerialConnectionValid
		{
			get { return serialConnectionValid; }
			set { serialConnectionValid = value; connectionChanged(); }
		}

		public bool TcpIPConnectionValid
		{
			get { return tcpIPConnectionValid; }
			set { tcpIPConnectionValid = value; connectionChanged(); }
		}

		public bool UdpIPConnectionValid
		{
			get { return udpIPConnectionValid; }
			set { udpIPConnectionValid = value; connectionChanged(); }
		}

		public bool IsAnyConnectionValid
		{
			get { return serialConnectionValid || tcpIPConnectionValid || udpIPConnectionValid; }
		}

		/// <summary>
		/// True once any link to the controller has been valid since the start.
		/// </summary>
		public bool FirstTimeOnline { get; private set; }

		/// <summary>
		/// The TCP link in use, or null when there is none.
		/// </summary>
		public IPConnectionConfiguration CurrentConnectionTcp { get; set; }

		public DateTime SystemTimeBeforeControllerUpdate { get; set; }

		public DateTime SystemTimeAfterControllerUpdate { get; set; }

		public bool SystemTimeReceivedFromController { get; set; }

		private void connectionChanged()
		{
			if (IsAnyConnectionValid)
			{
				FirstTimeOnline = true;
			}
		}

		/// <summary>
		/// Scans the board's inputs, tamper switch and power supply once, between the input
		/// scanner's own scans; changes are reported.
		/// </summary>
		public void PerformPowerStatusScan()
		{
			OnboardInputs.Instance.Scan();
		}

		/// <summary>
		/// Reports the new tamper and power state to the controller as an alarm.
		/// </summary>
		private void tamperOrPowerChanged()
		{
			IDeviceResponseProcessor responseProcessor = manager.DeviceResponseProcessor;
			if (responseProcessor != null)
			{
				responseProcessor.SendTamperAndPowerSupplyStatus(TamperActive, PowerSupplyStatus, manager.Readers.ReadersStatus);
			}
		}
	}
}
