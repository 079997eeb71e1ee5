namespace Solrovia.Peripheral.Common
{
    /// <summary>
    /// Extension methods for int.
    /// </summary>
    public static class IntExtensions
    {
        /// <summary>
        /// Reads text as an int into result; text that is not a number leaves result as it was.
        /// </summary>
        /// <returns>True when text was a number.</returns>
        public static bool TryParseInt(this int self, string text, ref int result)
        {
            int value;
            if (int.TryParse(text, out value))
            {
                result = value;
                return true;
            }

            return false;
        }
    }
}
