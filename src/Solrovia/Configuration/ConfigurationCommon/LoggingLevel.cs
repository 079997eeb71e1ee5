// One LoggingLevel for the whole program: the bare name resolves to it in every file, whichever
// of the two namespaces it imports.
global using LoggingLevel = Solrovia.Configuration.ConfigurationCommon.LoggingLevel;

namespace Solrovia.Configuration.ConfigurationCommon
{
	/// <summary>
	/// The five log levels (kept as byte 129 of DataFlashConfig), each taking the ones before it.
	/// The other names are other spellings, used in the code, of the same levels.
	/// </summary>
	public enum LoggingLevel
	{
		Critical = 0,
		Error = 1,
		Warn = 2,
		Debug = 3,
		TracedComms = 4,

		Fatal = Critical,
		Exceptions = Error,
		Warning = Warn,
		Info = Debug,
		Normal = Debug,
		Trace = TracedComms
	}
}
