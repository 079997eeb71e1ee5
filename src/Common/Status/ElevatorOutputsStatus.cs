namespace Solrovia.Peripheral.Common.Status
{
	/// <summary>
	/// Tracks 16 expansion outputs (four slots of four) and five onboard outputs. One shared 100 ms
	/// timer counts down the hold time, the global pulse and each output's floor access time.
	/// </summary>
	public class ElevatorOutputsStatus
	{
		const int MaxExpansionOutputs = 16;
		/// <summary>
		/// Tick length in ms. Every countdown drops by this much per tick, so 500 ms is five ticks.
		/// </summary>
		const int TimeoutPeriod = 100;
		const int MaxGlobalOutputTimeout = 500;

		/// <summary>
		/// Milliseconds copied into an output's countdown by TriggerOutput. Zero selects the 500 ms
		/// global pulse instead.
		/// </summary>
		public int FloorAccessTime { get; set; }

		public ElevatorOutputsStatus()
		{
			outputsFloorAccessTime = new int[MaxExpansionOutputs];
			outputsLatched = new bool[MaxExpansionOutputs];
		}

		/// <summary>
		/// Byte 0 drives the onboard outputs, bytes 1 and 2 give one nibble per expansion slot, and
		/// byte 3 is a hold time in seconds. A null command is ignored.
		/// </summary>
		public void UpdateOutputs(byte[] outputData)
		{
			if (outputData == null)
			{
				return;
			}

			// Only a 3-byte command reloads the latches. It must come before the slot writes,
			// because those writes skip latched outputs. Bit 0 of byte 1 is output 0 and bit 7 of
			// byte 2 is output 15.
			if (outputData.Length == 3)
			{
				int extOutputs = outputData[1] | (outputData[2] << 8);
				for (int i = 0; i < MaxExpansionOutputs; i++)
				{
					outputsLatched[i] = (extOutputs & 0x01) == 0x01;
					extOutputs = extOutputs >> 1;
				}
			}

			if (outputData.Length > 0)
			{
				setOnboardOutputs(outputData[0]);
			}

			if (outputData.Length > 1)
			{
				setExpansionOutput(0, (byte)(outputData[1] & 0x0F));
				setExpansionOutput(1, (byte)(outputData[1] >> 4));
			}

			if (outputData.Length > 2)
			{
				setExpansionOutput(2, (byte)(outputData[2] & 0x0F));
				setExpansionOutput(3, (byte)(outputData[2] >> 4));
			}

			// For example, byte 3 = 5 gives 5000 ms, which is 50 ticks before all outputs reset. A
			// shorter command sets this to zero and cancels any pending release.
			outputHoldTime = (outputData.Length > 3) ? outputData[3] * 1000 : 0;

			if (outputHoldTime > 0 && timer == null)
			{
				timer = TimerManager.Instance.CreateTimer(onTimeout, null, TimeoutPeriod, TimeoutPeriod);
			}

			// Perform an additional global inputs check at intervals in between output commands.
			// This will help minimize speed lag times for Dynamic Masking inputs, for instance.
			if (globalInputTimer == null)
			{
				// Created once and never removed here; it scans every 50 ms.
				globalInputTimer = TimerManager.Instance.CreateTimer(
					(_) => StatusManager.Instance.Device.PerformPowerStatusScan(),
					null, 50, 50);
			}
		}

		public bool CheckStatusPin(int adcReading)
		{
			// Pin changes are ignored while the global pulse is running.
			if (globalOutputEnabled)
			{
				return false;
			}

			// estimate ADC tolerance at +/- 5
			if ((lastAdcReading > (adcReading - 5)) && (lastAdcReading < (adcReading + 5)))
			{
				return false;
			}

			// new reading so save it.
			lastAdcReading = adcReading;

			// new reading low
			if (adcReading <= 150)
			{
				// A 4-byte all-zero command clears outputs and hold time but leaves the latches
				// unchanged.
				UpdateOutputs(new byte[4]);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns false only for numbers of 16 or more. Every other path returns true, even when
		/// nothing changes.
		/// </summary>
		public bool TriggerOutput(int outputNumber)
		{
			if (outputNumber >= MaxExpansionOutputs)
			{
				return false;
			}

			if (isInputSecuredOrOpened(outputNumber))
			{
				if (!outputsLatched[outputNumber])
				{
					if (StatusManager.Instance.Device.IsAnyConnectionValid)
					{
						// Operating normally.  Do not need to implement pulse or
						// latch... just operate the output.
						if (outputsFloorAccessTime[outputNumber] == 0)
						{
							// No pulse time was configured.  Output turns on immediately
							// and latched until reset by reader.
							setExpansionOutput(outputNumber, true);
						}
						else
						{
							// Set a holding variable to turn the output off later.
							// The input may not get triggered due to jam.
							if (timer == null)
							{
								timer = TimerManager.Instance.CreateTimer(onTimeout, null, TimeoutPeriod, TimeoutPeriod);
							}
						}
					}
				}
			}
			else
			{
				// If we aren't in a Software Access Link... 
				// grant REX access to the door if REX is requested.
				if (!StatusManager.Instance.Device.IsAnyConnectionValid)
				{
					if (!StatusManager.Instance.Device.FirstTimeOnline)
					{
						// Set global output latch to update the outputs register.
						UpdateOutputs(new byte[] { 0x01 });

						// Enable global output counter so the output
						// automatically resets after some time.						
						globalOutputTimeoutMs = MaxGlobalOutputTimeout;
						globalOutputEnabled = true;
						
						if (timer == null)
						{
							timer = TimerManager.Instance.CreateTimer(onTimeout, null, TimeoutPeriod, TimeoutPeriod);
						}
						else
						{
							// Restarting the period gives the pulse five full ticks from now.
							timer.Change(TimeoutPeriod, TimeoutPeriod);
						}
					}
				}
				else
				{
					// trigger the runtime REX output
					setExpansionOutput(outputNumber, true);

					// At runtime, the output is automatically
					// reset after the default interval time
					if (FloorAccessTime == 0)
					{
						// Set global output latch to update the outputs register.
						UpdateOutputs(new byte[] { 0x01, 0x00, 0x00, 0x00 });

						// Enable global output counter so the output
						// automatically resets after some time.						
						globalOutputTimeoutMs = MaxGlobalOutputTimeout;
						globalOutputEnabled = true;

						if (timer == null)
						{
							timer = TimerManager.Instance.CreateTimer(onTimeout, null, TimeoutPeriod, TimeoutPeriod);
						}
						else
						{
							// Restarting the period gives the pulse five full ticks from now.
							timer.Change(TimeoutPeriod, TimeoutPeriod);
						}
					}
					else // Time-allowance based egress/REX
					{
						// Leave the timout in the countdown state.
						outputsLatched[outputNumber] = false;

						// Set the timout to the configured access time.
						outputsFloorAccessTime[outputNumber] = FloorAccessTime;
					}
				}
			}

			return true;
		}

		private void onTimeout(object state)
		{
			// Counts end only when they hit exactly zero, so they must start as multiples of
			// TimeoutPeriod.
			if (globalOutputTimeoutMs > 0)
			{
				globalOutputTimeoutMs -= TimeoutPeriod;

				if (globalOutputTimeoutMs == 0)
				{
					setGlobalOutput(false);
					globalOutputEnabled = false;
				}
			}

			if (outputHoldTime > 0)
			{
				outputHoldTime -= TimeoutPeriod;
				if (outputHoldTime == 0)
				{
					UpdateOutputs(new byte[4]);
				}
			}

			for (int i = 0; i < MaxExpansionOutputs; ++i)
			{
				// A floor access countdown pauses while its input is neither secured nor opened.
				// The output is released at zero.
				if (outputsFloorAccessTime[i] > 0 && isInputSecuredOrOpened(i))
				{
					outputsFloorAccessTime[i] -= TimeoutPeriod;
					if (outputsFloorAccessTime[i] == 0)
					{
						setExpansionOutput(i, false);
					}
				}
			}
		}

		private void killTimer()
		{
			if (timer != null)
			{
				timer.Stop();
				TimerManager.Instance.RemoveTimer(timer);
				timer = null;
			}
		}

		/// <summary>
		/// Bits 0-4 drive onboard outputs 0-4. Output 0 is also the global output, so 0x01 switches
		/// it on.
		/// </summary>
		private void setOnboardOutputs(byte data)
		{
			IOutputContainer outputBoard = StatusManager.Instance.OnboardOutputs;
			if (outputBoard != null)
			{
				// Onboard outputs are non-inverted.
				for (int i = 0; i < 5; ++i)
				{
					setOutput(outputBoard, i, (data & 0x01) == 0x01);
					data = (byte)(data >> 1);
				}
			}
		}
		/// <summary>
		/// A set bit clears the hardware output. A clear bit sets it only if the output is
		/// unlatched, its input is secured or opened, and no floor access countdown is running;
		/// otherwise the output is left alone.
		/// </summary>
		private void setExpansionOutput(int slot, byte data)
		{
			if (StatusManager.Instance.ExpansionCardManager != null)
			{
				IOutputContainer outputBoard = StatusManager.Instance.ExpansionCardManager.OutputExpansionCard(slot);
				if (outputBoard != null)
				{
					// Expansion outputs are inverted.
					for (int i = 0; i < 4; ++i)
					{
						// If we're turning the output off manually... 
						if ((data & 0x01) == 0x01) // inverted
						{
							// this reflects (data == 1) ? off : on (accounting for inverted).
							outputBoard.ClearOutput(i);
						}
						// First qualify in < max output.  Then check it is not latched by input (Privacy Mode).
						else if (!outputsLatched[(slot * 4) + i] && isInputSecuredOrOpened((slot * 4) + i) && outputsFloorAccessTime[(slot * 4) + i] == 0)
						{
							// this reflects (data == 0) ? on : off (accounting for inverted).
							outputBoard.SetOutput(i);
						}
						data = (byte)(data >> 1);
					}
				}
			}
		}

		/// <summary>
		/// Output n is on slot n/4 at position n%4; for example, output 9 is slot 2, position 1.
		/// </summary>
		private void setExpansionOutput(int outputNumber, bool state)
		{
			if (StatusManager.Instance.ExpansionCardManager != null)
			{
				IOutputContainer outputBoard = StatusManager.Instance.ExpansionCardManager.OutputExpansionCard(outputNumber / 4);

				if (outputBoard != null)
				{
					setOutputInvert(outputBoard, (outputNumber % 4), state);
				}
			}
		}

		private void setGlobalOutput(bool state)
		{
			// Global output is mapped to Onboard0, non-inverted.
			IOutputContainer outputBoard = StatusManager.Instance.OnboardOutputs;
			if (outputBoard != null)
			{
				setOutput(outputBoard, 0, state);
			}
		}

		private void setOutput(IOutputContainer outputBoard, int outputNumber, bool state)
		{
			// Onboard outputs are non-inverted.
			if (state)
			{
				outputBoard.SetOutput(outputNumber);
			}
			else
			{
				outputBoard.ClearOutput(outputNumber);
			}
		}

		private void setOutputInvert(IOutputContainer outputBoard, int outputNumber, bool state)
		{
			// Expansion outputs are inverted.
			if (!state)
			{
				outputBoard.SetOutput(outputNumber);
			}
			else
			{
				outputBoard.ClearOutput(outputNumber);
			}
		}

		private bool isInputSecuredOrOpened(int inputNumber)
		{
			// ProtectionStatus has element 0 as RequestToExit, so move past it.
			InputStatus status = StatusManager.Instance.Inputs[inputNumber + 1];
			// Inputs must hold at least 17 entries to cover outputs 0-15.
			return status.UnmaskedStatus == Common.InputStatus.Closed ||
					status.UnmaskedStatus == Common.InputStatus.Open;
		}

		private int[] outputsFloorAccessTime;
		private bool[] outputsLatched;
		private int globalOutputTimeoutMs;
		private bool globalOutputEnabled;
		private ISolroviaTimer timer;
		private ISolroviaTimer globalInputTimer;
		private int outputHoldTime;
		private int lastAdcReading;
	}
}
