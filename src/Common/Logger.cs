namespace Solrovia.Peripheral.Common
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using Solrovia.Configuration.ConfigurationCommon;
	using Solrovia.Peripheral.Common.Configuration;

	/// <summary>
	/// The program's log: each line within the settings' LoggingLevel (every line before the
	/// settings exist) goes to the console and into the log of its level, which the web site's
	/// event-log pages read. Each log keeps its newest MaxEntries lines, oldest first.
	/// </summary>
	public static class Logger
	{
		public delegate string LoggerDelegate();

		private const int MaxEntries = 1000;
		private static readonly object logLock = new object();
		private static readonly DateTime started = DateTime.Now;

		public static readonly List<string> CriticalLog = new List<string>();
		public static readonly List<string> ErrorLog = new List<string>();
		public static readonly List<string> WarnLog = new List<string>();
		public static readonly List<string> DebugLog = new List<string>();
		public static readonly List<string> TracedCommsLog = new List<string>();

		public static void LogCriticalMessage(LoggerClassPrefixes prefix, LoggerDelegate message)
		{
			log(LoggingLevel.Critical, prefix.ToString(), message);
		}

		public static void LogErrorMessage(LoggerClassPrefixes prefix, LoggerDelegate message)
		{
			log(LoggingLevel.Error, prefix.ToString(), message);
		}

		public static void LogWarnMessage(LoggerClassPrefixes prefix, LoggerDelegate message)
		{
			log(LoggingLevel.Warn, prefix.ToString(), message);
		}

		public static void LogDebugMessage(LoggerClassPrefixes prefix, LoggerDelegate message)
		{
			log(LoggingLevel.Debug, prefix.ToString(), message);
		}

		public static void LogTracedCommsMessage(LoggerClassPrefixes prefix, LoggerDelegate message)
		{
			log(LoggingLevel.TracedComms, prefix.ToString(), message);
		}

		/// <summary>
		/// Logs a message that is already text, under the General prefix.
		/// </summary>
		public static void LogMessage(LoggingLevel level, string message)
		{
			log(level, LoggerClassPrefixes.General.ToString(), () => message);
		}

		/// <summary>
		/// Logs a message with the bytes of a frame, written in hex after the text.
		/// </summary>
		public static void LogMessage(LoggingLevel level, string message, byte[] data)
		{
			LogMessage(level, message + " " + (data == null ? string.Empty : BitConverter.ToString(data)));
		}

		public static void WriteSystemInfo(TextWriter writer, bool includeEnvironment)
		{
			writer.WriteLine("   Machine: " + Environment.MachineName);
			writer.WriteLine("   OS: " + Environment.OSVersion);
			writer.WriteLine("   Memory in use: " + GC.GetTotalMemory(false) + " bytes");
			if (includeEnvironment)
			{
				writer.WriteLine("   Working folder: " + Environment.CurrentDirectory);
			}
		}

		public static void WriteUptimeInfo(TextWriter writer)
		{
			writer.WriteLine("   Started: " + started.ToString("yyyy-MM-dd HH:mm:ss"));
			writer.WriteLine("   Uptime: " + (DateTime.Now - started).ToString(@"d\.hh\:mm\:ss"));
		}

		private static void log(LoggingLevel level, string prefix, LoggerDelegate message)
		{
			if (ConfigurationManager.InstanceExists && level > ConfigurationManager.Instance.LoggingLevel)
			{
				return;
			}

			string text;
			try
			{
				text = message();
			}
			catch (Exception e)
			{
				text = "(log message failed: " + e.Message + ")";
			}
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}: {1} [{2}] {3}", DateTime.Now, level, prefix, text);
			List<string> entries = logOf(level);
			lock (logLock)
			{
				entries.Add(line);
				if (entries.Count > MaxEntries)
				{
					entries.RemoveAt(0);
				}
				Console.WriteLine(line);
			}
		}

		private static List<string> logOf(LoggingLevel level)
		{
			switch (level)
			{
				case LoggingLevel.Critical: return CriticalLog;
				case LoggingLevel.Error: return ErrorLog;
				case LoggingLevel.Warn: return WarnLog;
				case LoggingLevel.TracedComms: return TracedCommsLog;
				default: return DebugLog;
			}
		}
	}
}
