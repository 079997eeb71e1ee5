namespace Solrovia.Peripheral.Common
{
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// Makes and keeps the program's timers, so that a timer lives until it is removed.
	/// </summary>
	public class TimerManager
	{
		private static readonly TimerManager instance = new TimerManager();
		private readonly List<ISolroviaTimer> timers = new List<ISolroviaTimer>();

		public static TimerManager Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Starts a timer that calls callback after dueTime ms and then every period ms.
		/// </summary>
		public ISolroviaTimer CreateTimer(TimerCallback callback, object state, int dueTime, int period)
		{
			SolroviaTimer timer = new SolroviaTimer(new Timer(callback, state, dueTime, period));
			lock (timers)
			{
				timers.Add(timer);
			}
			return timer;
		}

		/// <summary>
		/// Stops the timer and lets it go.
		/// </summary>
		public void RemoveTimer(ISolroviaTimer timer)
		{
			lock (timers)
			{
				timers.Remove(timer);
			}
			SolroviaTimer solroviaTimer = timer as SolroviaTimer;
			if (solroviaTimer != null)
			{
				solroviaTimer.Dispose();
			}
		}

		private class SolroviaTimer : ISolroviaTimer
		{
			private readonly Timer timer;

			public SolroviaTimer(Timer timer)
			{
				this.timer = timer;
			}

			public bool Change(int dueTime, int period)
			{
				return timer.Change(dueTime, period);
			}

			public void Stop()
			{
				timer.Change(Timeout.Infinite, Timeout.Infinite);
			}

			public void Dispose()
			{
				timer.Dispose();
			}
		}
	}
}
