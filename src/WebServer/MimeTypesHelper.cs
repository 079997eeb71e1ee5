using System;
using System.Collections.Generic;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// The content type sent for a file extension; an unknown extension is sent as bytes.
    /// </summary>
    public static class MimeTypesHelper
    {
        private static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".htm", "text/html; charset=utf-8" },
            { ".view", "text/html; charset=utf-8" },
            { ".js", "application/javascript" },
            { ".css", "text/css" },
            { ".json", "application/json" },
            { ".txt", "text/plain" },
            { ".log", "text/plain" },
            { ".xml", "text/xml" },
            { ".png", "image/png" },
            { ".gif", "image/gif" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".ico", "image/x-icon" },
            { ".svg", "image/svg+xml" },
        };

        /// <summary>
        /// Takes the extension with its dot, e.g. ".json".
        /// </summary>
        public static string GetContentType(string extension)
        {
            string contentType;
            if (extension != null && contentTypes.TryGetValue(extension, out contentType))
                return contentType;
            return "application/octet-stream";
        }
    }
}
