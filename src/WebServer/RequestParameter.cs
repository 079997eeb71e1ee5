using System;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// One query-string or form parameter, already URL-decoded.
    /// </summary>
    public class RequestParameter
    {
        public string Name;
        public string Value;

        public RequestParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Returns the value of the first parameter of that name, ignoring case, or defaultValue
        /// when the array is null or holds no such parameter.
        /// </summary>
        public static string Get(ref RequestParameter[] parameters, string name, string defaultValue)
        {
            if (parameters == null)
                return defaultValue;

            foreach (RequestParameter parameter in parameters)
            {
                if (string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))
                    return parameter.Value;
            }
            return defaultValue;
        }
    }
}
