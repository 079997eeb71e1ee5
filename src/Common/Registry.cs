namespace Solrovia.Peripheral.Common
{
	using System;

	/// <summary>
	/// The device registry, read through Microsoft.Win32.Registry. Where the platform has no
	/// registry, LocalMachine is null.
	/// </summary>
	public static class Registry
	{
		public static RegistryKey LocalMachine
		{
			get
			{
				try
				{
					return new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
				}
				catch (PlatformNotSupportedException)
				{
					return null;
				}
			}
		}
	}

	/// <summary>
	/// One open registry key.
	/// </summary>
	public class RegistryKey : IDisposable
	{
		private readonly Microsoft.Win32.RegistryKey key;

		internal RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			this.key = key;
		}

		/// <summary>
		/// Returns null when the key is absent.
		/// </summary>
		public RegistryKey OpenSubKey(string name)
		{
			Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(name);
			return subKey == null ? null : new RegistryKey(subKey);
		}

		public string[] GetValueNames()
		{
			return key.GetValueNames();
		}

		public object GetValue(string name)
		{
			return key.GetValue(name);
		}

		public void Dispose()
		{
			key.Dispose();
		}
	}
}
