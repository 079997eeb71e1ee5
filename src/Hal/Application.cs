/*
 * Keeps a shutdown flag backed by a manual-reset event, so setting Closing to true signals the
 * event and releases WaitOnClose callers.
 */
using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
	public static class Application
	{
		public static nint ClosingEvent
		{
			get
			{
				return closingEvent;
			}
		}

		public static bool Closing
		{
			get
			{
				return closing;
			}
			set
			{
				// Setting false does nothing, so once set, the flag and the event stay set.
				if (value == true)
				{
					NativeMethods.SetEvent(closingEvent);
					closing = true;
				}
			}
		}

		public static bool WaitOnClose()
		{
			while (NativeMethods.WaitForSingleObject(closingEvent, uint.MaxValue) != 0x00000000)
			{
				;
			}

			return true;
		}

		private static bool closing = false;
		private static nint closingEvent = NativeMethods.CreateEvent(System.IntPtr.Zero, true, false, null);

	}

}
