using System.Net;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// URL encoding of query values and names (a space is '+', as in a form).
    /// </summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }

        public static string UrlDecode(string value)
        {
            return WebUtility.UrlDecode(value);
        }
    }
}
