namespace Solrovia.Peripheral.Common
{
	/// <summary>
	/// A timer made by TimerManager.
	/// </summary>
	public interface ISolroviaTimer
	{
		/// <summary>
		/// Restarts the timer: first call after dueTime ms, then every period ms.
		/// </summary>
		bool Change(int dueTime, int period);

		/// <summary>
		/// Stops the timer; Change starts it again.
		/// </summary>
		void Stop();
	}
}
