/*
 * Splits a multipart/form-data request body into its parts, keeping for each the filename
 * parameter of its Content-Disposition header and the raw bytes that follow its header block.
 * Parse walks the body from delimiter to delimiter with the byte search indexOf and hands each
 * stretch to parseElement. parseElement finds the blank line that ends the headers, reads the file
 * name through splitParameters and copies the rest. A single malformed part makes Parse return
 * null instead of a partial array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// One part of a multipart/form-data body: its file name (as the client sent it) and its
    /// content.
    /// </summary>
    public class MultipartContentElement
    {
        /// <summary>
        /// Stored as given and returned by GetAsByteArray without copying, so changes to the
        /// returned array show in the element.
        /// </summary>
        private readonly byte[] content;

        /// <summary>
        /// Null when the part's Content-Disposition header has no filename parameter.
        /// </summary>
        public string FileName { get; private set; }

        public MultipartContentElement(string fileName, byte[] content)
        {
            FileName = fileName;
            this.content = content;
        }

        public byte[] GetAsByteArray()
        {
            return content;
        }
    }

    /// <summary>
    /// Splits a multipart/form-data body (RFC 7578) into its parts.
    /// </summary>
    public static class HttpMultipartContentParser
    {
        /// <summary>
        /// Returns the parts between the boundary delimiters, or null when the body holds no
        /// delimiter, is not closed by one, or a part has no header block.
        /// </summary>
        public static MultipartContentElement[] Parse(byte[] body, string boundary)
        {
            if (body == null || string.IsNullOrEmpty(boundary))
                return null;

            // A boundary taken from a Content-Type header may be quoted, so boundary "\"xyz\""
            // gives the delimiter bytes "--xyz".
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary.Trim('"'));
            List<MultipartContentElement> elements = new List<MultipartContentElement>();

            // Any preamble before the first delimiter is skipped.
            int position = indexOf(body, delimiter, 0);
            if (position < 0)
                return null;

            while (true)
            {
                int partStart = position + delimiter.Length;
                // "--" straight after a delimiter closes the body.
                if (partStart + 1 < body.Length && body[partStart] == '-' && body[partStart + 1] == '-')
                    break;
                // Skips the CRLF that ends the delimiter line, so the part's headers begin at
                // partStart.
                if (partStart + 1 < body.Length && body[partStart] == '\r' && body[partStart + 1] == '\n')
                    partStart += 2;

                int next = indexOf(body, delimiter, partStart);
                // A body that stops before a further delimiter is rejected as a whole.
                if (next < 0)
                    return null;

                // The CRLF before a delimiter belongs to the delimiter, not to the content.
                int partEnd = next;
                // For "...abc\r\n--xyz", partEnd moves back from the '-' to just after 'c', so the
                // content ends with "abc".
                if (partEnd - 2 >= partStart && body[partEnd - 2] == '\r' && body[partEnd - 1] == '\n')
                    partEnd -= 2;

                MultipartContentElement element = parseElement(body, partStart, partEnd);
                if (element == null)
                    return null;
                elements.Add(element);
                // The next pass starts at this delimiter and checks it for the closing "--"; if
                // that directly follows the first delimiter, the result is an empty array.
                position = next;
            }
            return elements.ToArray();
        }

        private static MultipartContentElement parseElement(byte[] body, int start, int end)
        {
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            // headersLength holds the index in body where "\r\n\r\n" starts, counted from the
            // start of body and not from start.
            int headersLength = indexOf(body, headerEnd, start);
            // A terminator after end belongs to a later part, so this part has no header block.
            if (headersLength < 0 || headersLength > end)
                return null;

            string fileName = null;
            string headers = Encoding.UTF8.GetString(body, start, headersLength - start);
            foreach (string line in headers.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                string headerName = line.Substring(0, colon).Trim();
                string headerValue = line.Substring(colon + 1).Trim();
                if (string.Equals(headerName, "Content-Disposition", StringComparison.OrdinalIgnoreCase))
                {
                    // Semicolons inside quotes are kept. For form-data; name="f";
                    // filename="a;b.txt" the value becomes a;b.txt, and "form-data" is skipped
                    // because it has no '='.
                    foreach (string parameter in splitParameters(headerValue))
                    {
                        int equals = parameter.IndexOf('=');
                        if (equals < 0)
                            continue;
                        string key = parameter.Substring(0, equals).Trim();
                        string value = parameter.Substring(equals + 1).Trim().Trim('"');
                        // If filename appears more than once, the last one is kept.
                        if (string.Equals(key, "filename", StringComparison.OrdinalIgnoreCase))
                            fileName = value;
                    }
                }
            }

            int contentStart = headersLength + headerEnd.Length;
            // Math.Max covers a part whose header terminator runs into the CRLF before the next
            // delimiter. For "h: v\r\n\r\n--xyz", end - contentStart is -2, so the content is
            // empty.
            byte[] content = new byte[Math.Max(0, end - contentStart)];
            Array.Copy(body, contentStart, content, 0, content.Length);
            return new MultipartContentElement(fileName, content);
        }

        /// <summary>
        /// Splits a header value at the semicolons that are not inside quotes.
        /// </summary>
        private static List<string> splitParameters(string value)
        {
            List<string> parameters = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                // An unbalanced quote puts every later semicolon into the last parameter.
                if (value[i] == '"')
                    quoted = !quoted;
                else if (value[i] == ';' && !quoted)
                {
                    parameters.Add(value.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The last segment is always added, so a value without semicolons gives a single
            // entry.
            parameters.Add(value.Substring(start));
            return parameters;
        }

        private static int indexOf(byte[] data, byte[] pattern, int start)
        {
            // The bound keeps data[i + j] in range, and a pattern longer than the remaining bytes
            // gives -1 at once.
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
