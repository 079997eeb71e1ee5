using System.Globalization;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// Number parsing for request values, independent of the device's culture.
    /// </summary>
    public static class ParseAssistant
    {
        /// <summary>
        /// Parses a decimal integer, allowing surrounding white space and a leading sign; on
        /// failure value is 0 and the result false.
        /// </summary>
        public static bool TryParse(string s, out int value)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
