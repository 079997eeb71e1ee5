using System;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// One HTTP header, request or response. The views pass header arrays by ref, so Set can grow
    /// the array.
    /// </summary>
    public class HttpHeader
    {
        public string Name;
        public string Value;

        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Returns the value of the first header of that name, ignoring case, or null when the
        /// array is null or holds no such header.
        /// </summary>
        public static string Get(ref HttpHeader[] headers, string name)
        {
            if (headers == null)
                return null;

            foreach (HttpHeader header in headers)
            {
                if (string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase))
                    return header.Value;
            }
            return null;
        }

        /// <summary>
        /// Replaces the value of a header of that name, ignoring case, or appends the header,
        /// creating the array when it is null.
        /// </summary>
        public static void Set(ref HttpHeader[] headers, string name, string value)
        {
            if (headers == null)
                headers = new HttpHeader[0];

            foreach (HttpHeader header in headers)
            {
                if (string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    header.Value = value;
                    return;
                }
            }

            Array.Resize(ref headers, headers.Length + 1);
            headers[headers.Length - 1] = new HttpHeader(name, value);
        }
    }
}
