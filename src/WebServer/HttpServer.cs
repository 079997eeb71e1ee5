/*
 * Serves the admin site through HttpListener. Start opens the listener and a single background
 * thread, and that thread answers requests one after another, so a slow request holds up the rest.
 * For each request, handle checks the password when one is set. It then maps the path to a name
 * and picks a strong view, a .html view merged into the base view, or a resource, in that order,
 * and answers 404 otherwise. Strong views get the raw body, headers, query, url-encoded form
 * parameters and a fresh SessionData. Stop closes the listener, which ends the wait in listen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// The admin web server. It listens on one port and answers each request, one at a time, from
    /// the web site it is given: a strong view named by the path, a ".html" view, or an embedded
    /// file; anything else is 404. When a password is set it asks for it (HTTP Basic, any user
    /// name) before serving.
    /// </summary>
    public class HttpServer
    {
        /// <summary>
        /// The view served for "/".
        /// </summary>
        private const string defaultView = "Index";

        /// <summary>
        /// Where the base view takes the head entries and the text of a view.
        /// </summary>
        private const string headMarker = "<!--#head#-->";
        /// <summary>
        /// mergeIntoBaseView replaces this marker with the view's text, so a base view without it
        /// drops the content.
        /// </summary>
        private const string bodyMarker = "<!--#body#-->";

        private readonly HttpListener listener = new HttpListener();
        private readonly IWebsiteRequestHandler requestHandler;
        private readonly Func<string> password;
        /// <summary>
        /// Set by Start and joined by Stop.
        /// </summary>
        private Thread thread;

        /// <summary>
        /// password is asked on each request, so a changed password applies at once; null or
        /// empty means no password.
        /// </summary>
        public HttpServer(int port, IWebsiteRequestHandler requestHandler, Func<string> password)
        {
            Port = port;
            this.requestHandler = requestHandler;
            this.password = password;
            // The wildcard host takes requests for any host name on the port; nothing is accepted
            // until Start.
            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
        }

        public int Port { get; private set; }

        public void Start()
        {
            // The listener is started before the thread so that listen's IsListening check holds
            // on its first pass.
            listener.Start();
            thread = new Thread(listen);
            // A background thread does not keep the process alive.
            thread.IsBackground = true;
            thread.Name = "HttpServer";
            thread.Start();
            Logger.LogDebugMessage(LoggerClassPrefixes.Website, () => string.Format("WEB: Web server listening on port {0}.", Port));
        }

        public void Stop()
        {
            // Stop before Start, or a second Stop, returns at once.
            if (!listener.IsListening)
                return;

            listener.Close();
            // Skipping the join on the listening thread avoids a thread waiting on itself. The
            // 5000 ms bound lets Stop return while a request is still running.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
        }

        private void listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives; the request is handled on this same thread
                    // before the next wait.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends the wait with an exception.
                    return;
                }
                handle(context);
            }
        }

        private void handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                // The delegate is asked on every request, so a changed password applies to the
                // next one.
                string requiredPassword = password == null ? null : password();
                if (!string.IsNullOrEmpty(requiredPassword) && !isAuthorized(request, requiredPassword))
                {
                    // The challenge header makes a browser prompt for credentials.
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"Solrovia\"");
                    send(response, 401, "text/plain", new byte[0]);
                    return;
                }

                // For example "/css/my%20file.css" becomes "css/my file.css", and "/" becomes the
                // empty name, which means Index.
                string name = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
                if (name.Length == 0)
                    name = defaultView;

                // Only a name without '/' can be a strong view, so "Settings" qualifies and
                // "a/Settings" does not.
                if (name.IndexOf('/') < 0 && requestHandler.StrongViewExists(name))
                {
                    serveStrongView(request, response, name);
                }
                else if (name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && requestHandler.ViewExists(name))
                {
                    string view = Encoding.UTF8.GetString(requestHandler.GetView(name));
                    send(response, 200, MimeTypesHelper.GetContentType(".html"), Encoding.UTF8.GetBytes(mergeIntoBaseView(view, null)));
                }
                else if (requestHandler.ResourceExists(name.Replace('/', '\\')))
                {
                    byte[] resource = requestHandler.GetResource(name.Replace('/', '\\'));
                    send(response, 200, MimeTypesHelper.GetContentType(Path.GetExtension(name)), resource);
                }
                else
                {
                    send(response, 404, "text/plain", new byte[0]);
                }
            }
            catch (Exception ex)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.Website, () => string.Format("WEB: Request failed. {0}", ex.Message));
                try
                {
                    // If part of the answer has already been written, setting the status throws,
                    // and that is ignored.
                    send(response, 500, "text/plain", new byte[0]);
                }
                catch (Exception)
                {
                    // The answer may already be under way; nothing more can be sent.
                }
            }
            finally
            {
                // Runs after every branch, including 401, 404 and 500, and ends the response.
                response.Close();
            }
        }

        private void serveStrongView(HttpListenerRequest request, HttpListenerResponse response, string name)
        {
            // The body is read for every strong view, GET included; without a body it is empty.
            byte[] body = readBody(request);
            // The comparison is case-sensitive; HEAD, PUT and any other method arrive as Other.
            HttpServerMethod method = request.HttpMethod == "GET" ? HttpServerMethod.Get :
                                      request.HttpMethod == "POST" ? HttpServerMethod.Post : HttpServerMethod.Other;

            HttpHeader[] headers = new HttpHeader[request.Headers.Count];
            for (int i = 0; i < request.Headers.Count; i++)
                headers[i] = new HttpHeader(request.Headers.GetKey(i), request.Headers.Get(i));

            // An empty query gives an empty array.
            RequestParameter[] get = parseParameters(request.Url.Query.TrimStart('?'));
            RequestParameter[] post = new RequestParameter[0];
            // A multipart or JSON body gives no post parameters and reaches the view only as the
            // raw body.
            if (request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                post = parseParameters(Encoding.UTF8.GetString(body));

            SessionData session = new SessionData();
            StrongTypedViewBase view = requestHandler.GetStrongView(name, method, request.Url.ToString(), body, headers, get, post, ref session);
            if (view == null)
            {
                send(response, 404, "text/plain", new byte[0]);
                return;
            }
            // Set before Generate so that GetViewPart can read parts from the site.
            view.RequestHandler = requestHandler;

            int statusCode = 200;
            HttpHeader[] responseHeaders = null;
            List<string> heads = null;
            byte[] answer;
            // The views that set CustomResponseBody are the AJAX ones, which answer JSON unless
            // they name another content type.
            string contentType = MimeTypesHelper.GetContentType(".json");
            // Raw answers are JSON unless the view names a Content-Type among its response
            // headers.
            if (view.CustomResponseBody)
            {
                answer = view.GenerateRaw(ref statusCode, ref responseHeaders, ref heads);
            }
            else
            {
                string text = view.Generate(ref statusCode, ref responseHeaders, ref heads);
                // Only a 200 answer is wrapped in the base view. A view that sets 302 or 404 sends
                // its text on its own, still as HTML.
                answer = Encoding.UTF8.GetBytes(statusCode == 200 ? mergeIntoBaseView(text, heads) : text);
                contentType = MimeTypesHelper.GetContentType(".html");
            }

            if (responseHeaders != null)
            {
                foreach (HttpHeader header in responseHeaders)
                {
                    // The view's Content-Type replaces the default. Content-Length is dropped
                    // because send sets it from the actual bytes.
                    if (string.Equals(header.Name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        contentType = header.Value;
                    else if (!string.Equals(header.Name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        response.AddHeader(header.Name, header.Value);
                }
            }
            send(response, statusCode, contentType, answer ?? new byte[0]);
        }

        /// <summary>
        /// Puts the head entries and the view's text into the base view at its markers.
        /// </summary>
        private string mergeIntoBaseView(string text, List<string> heads)
        {
            string baseView = requestHandler.GetBaseView();
            // Head entries go one per line, and with none the head marker is replaced by nothing.
            string head = heads == null ? string.Empty : string.Join(Environment.NewLine, heads.ToArray());
            return baseView.Replace(headMarker, head).Replace(bodyMarker, text);
        }

        private static bool isAuthorized(HttpListenerRequest request, string requiredPassword)
        {
            string authorization = request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                // The user name is ignored. The password is everything after the first colon, so
                // "x:pa:ss" checks "pa:ss", and bad Base64 falls into the catch.
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring("Basic ".Length).Trim()));
                int colon = credentials.IndexOf(':');
                return colon >= 0 && credentials.Substring(colon + 1) == requiredPassword;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static byte[] readBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
                return new byte[0];

            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        private static RequestParameter[] parseParameters(string query)
        {
            List<RequestParameter> parameters = new List<RequestParameter>();
            // Empty pairs are skipped, so "a=1&&b" gives a=1 and b with an empty value.
            foreach (string pair in query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split is at the first '=', so "x=a=b" gives x the value "a=b".
                int equals = pair.IndexOf('=');
                if (equals < 0)
                    parameters.Add(new RequestParameter(HttpUtility.UrlDecode(pair), string.Empty));
                else
                    parameters.Add(new RequestParameter(HttpUtility.UrlDecode(pair.Substring(0, equals)), HttpUtility.UrlDecode(pair.Substring(equals + 1))));
            }
            return parameters.ToArray();
        }

        private static void send(HttpListenerResponse response, int statusCode, string contentType, byte[] body)
        {
            // Status, type and length are set before writing, as the listener needs them before
            // the body starts.
            response.StatusCode = statusCode;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
