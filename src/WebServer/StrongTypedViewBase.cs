using System;
using System.Collections.Generic;
using System.Text;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// A view written as a class, found by its class name. The server calls Generate and merges
    /// the text and head entries into the base view, or, when CustomResponseBody is set, sends the
    /// bytes of GenerateRaw as the whole answer.
    /// </summary>
    public abstract class StrongTypedViewBase
    {
        protected string viewName;
        protected HttpServerMethod requestMethod;
        protected string requestUrl;
        protected byte[] postBody;
        protected HttpHeader[] requestHeaders;
        protected RequestParameter[] requestGet;
        protected RequestParameter[] requestPost;
        protected SessionData session;

        protected StrongTypedViewBase(
            string viewName,
            HttpServerMethod requestMethod,
            string requestUrl,
            byte[] postBody,
            HttpHeader[] requestHeaders,
            RequestParameter[] requestGet,
            RequestParameter[] requestPost,
            ref SessionData session)
        {
            this.viewName = viewName;
            this.requestMethod = requestMethod;
            this.requestUrl = requestUrl;
            this.postBody = postBody;
            this.requestHeaders = requestHeaders;
            this.requestGet = requestGet;
            this.requestPost = requestPost;
            this.session = session;
        }

        /// <summary>
        /// True when the answer is GenerateRaw's bytes alone, without the base view (the AJAX
        /// views).
        /// </summary>
        public bool CustomResponseBody { get; protected set; }

        /// <summary>
        /// The site the view belongs to, set by the server before it generates; GetViewPart reads
        /// the parts from it.
        /// </summary>
        internal IWebsiteRequestHandler RequestHandler { get; set; }

        public abstract string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads);

        /// <summary>
        /// By default the generated text as UTF-8.
        /// </summary>
        public virtual byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return Encoding.UTF8.GetBytes(Generate(ref statusCode, ref responseAdditionalHeaders, ref additionalHeads));
        }

        /// <summary>
        /// Returns the text between startMarker and endMarker in the view part partName, the whole
        /// part when a marker is missing, or an empty string when there is no such part.
        /// </summary>
        protected string GetViewPart(string partName, string startMarker, string endMarker)
        {
            if (RequestHandler == null || !RequestHandler.PartViewExists(partName))
                return string.Empty;

            string part = RequestHandler.GetPartView(partName);
            int start = part.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
            int end = start < 0 ? -1 : part.IndexOf(endMarker, start + startMarker.Length, StringComparison.OrdinalIgnoreCase);
            if (start < 0 || end < 0)
                return part;

            start += startMarker.Length;
            return part.Substring(start, end - start);
        }

        /// <summary>
        /// Adds a script element for scriptPath to the head entries, creating the list when it is
        /// null.
        /// </summary>
        public static void AddHeadScriptReference(ref List<string> additionalHeads, string scriptPath)
        {
            if (additionalHeads == null)
                additionalHeads = new List<string>();

            additionalHeads.Add(string.Format("<script type=\"text/javascript\" src=\"{0}\"></script>", scriptPath));
        }
    }
}
