/*
 * Serves website content from resources embedded in this assembly, turning request names into
 * manifest resource names prefixed with the handler's namespace. Views map name.html to
 * views.name.view, partial views add .viewpart, base layouts default to views.Index.viewbase, and
 * plain resources turn backslashes into dots. Resource lookups ignore case, and a missing resource
 * reads as an empty byte array or an empty string. Strongly typed views are found by class name
 * among the assembly's types whose direct base class is named StrongTypedViewBase, and are built
 * through their one public constructor.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

using Solrovia.Peripheral.WebServer;

namespace Solrovia.Peripheral.Website
{
    public class WebsiteRequestHandler : IWebsiteRequestHandler
    {
        private const string cacheContentConfigFile = "CacheContent.Config"; //this file must have Build Action set to Embedded Resource only
        /// <summary>
        /// Resource suffix of the default base view; the namespace and a dot are added before
        /// lookup.
        /// </summary>
        private const string baseViewFile = "views.Index.viewbase";

        public bool BaseViewExists()
        {
            // Example: in namespace Solrovia.Peripheral.Website the name becomes
            // "Solrovia.Peripheral.Website.views.Index.viewbase".
            string baseViewFile = string.Format("{0}.{1}", GetType().Namespace, WebsiteRequestHandler.baseViewFile);

            return embeddedResourceExists(baseViewFile);
        }
        /// <summary>
        /// A null or empty name falls back to the default base view.
        /// </summary>
        public bool BaseViewExists(string name)
        {
            if (String.IsNullOrEmpty(name))
                return BaseViewExists();

            // Other base view names are taken from the namespace root, not the views folder:
            // "Main.viewbase" becomes "Solrovia.Peripheral.Website.Main.viewbase".
            string baseViewFile = string.Format("{0}.{1}", GetType().Namespace, name);

            return embeddedResourceExists(baseViewFile);
        }
        public string GetBaseView()
        {
            string baseViewFile = string.Format("{0}.{1}", GetType().Namespace, WebsiteRequestHandler.baseViewFile);
            var baseView = getEmbeddedResource(baseViewFile);
            // Decoded as UTF-8; a missing resource gives an empty string.
            return Encoding.UTF8.GetString(baseView, 0, baseView.Length);
        }
        public string GetBaseView(string name)
        {
            if (String.IsNullOrEmpty(name))
                return GetBaseView();

            string baseViewFile = string.Format("{0}.{1}", GetType().Namespace, name);
            var baseView = getEmbeddedResource(baseViewFile);
            return Encoding.UTF8.GetString(baseView, 0, baseView.Length);
        }
        public bool ViewExists(string name)
        {
            // Example: "status.html" becomes "Solrovia.Peripheral.Website.views.status.view".
            // Every ".html" in the name is replaced, and other extensions pass through unchanged.
            string viewFile = string.Format("{0}.views.{1}", GetType().Namespace, name.Replace(".html", ".view"));

            return embeddedResourceExists(viewFile);
        }
        /// <summary>
        /// Returns the raw bytes without decoding, unlike the base and part views.
        /// </summary>
        public byte[] GetView(string name)
        {
            string viewFile = string.Format("{0}.views.{1}", GetType().Namespace, name.Replace(".html", ".view"));
            return getEmbeddedResource(viewFile);
        }
        public bool PartViewExists(string name)
        {
            // Example: "footer" becomes "Solrovia.Peripheral.Website.views.footer.viewpart".
            string partViewFile = string.Format("{0}.views.{1}.viewpart", GetType().Namespace, name);

            return embeddedResourceExists(partViewFile);
        }
        public string GetPartView(string name)
        {
            string partViewFile = string.Format("{0}.views.{1}.viewpart", GetType().Namespace, name);
            var partView = getEmbeddedResource(partViewFile);
            return Encoding.UTF8.GetString(partView, 0, partView.Length);
        }
        public bool ResourceExists(string name)
        {
            // Base and part templates are not served as plain resources, whatever their path.
            if (isHiddenResource(name))
                return false;

            // Only backslashes become dots, so "css\\site.css" maps to
            // "Solrovia.Peripheral.Website.css.site.css", while a forward slash stays as it is.
            string resourceFile = string.Format("{0}.{1}", GetType().Namespace, name.Replace("\\", "."));

            return embeddedResourceExists(resourceFile);
        }
        public byte[] GetResource(string name)
        {
            // A hidden name gives the same empty result as a missing resource.
            if (isHiddenResource(name))
                return new Byte[0];

            string resourceFile = string.Format("{0}.{1}", GetType().Namespace, name.Replace("\\", "."));
            return getEmbeddedResource(resourceFile);
        }

        public bool StrongViewExists(string name)
        {
            if (getStrongViewType(name) != null)
                return true;
            return false;
        }

        public StrongTypedViewBase GetStrongView(string name, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session)
        {
            Type type = getStrongViewType(name);
            // GetConstructors lists public instance constructors only; a type with none, or with
            // more than one, yields null.
            if (type!=null && type.GetConstructors().Length == 1)
            {
                var ctor = type.GetConstructors()[0];
                if (ctor != null)
                {
                    // The arguments must match the view's constructor in order and type, as in
                    // GetEventLogPage's constructor.
                    return (StrongTypedViewBase)ctor.Invoke(new object[] { name, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, session });
                }
                
            }
            return null;
        }

        /// <summary>
        /// Returns an empty string when the embedded cache settings resource is absent.
        /// </summary>
        public string GetCacheContentConfig()
        {
            string cacheContentConfigFile = string.Format("{0}.{1}", GetType().Namespace, WebsiteRequestHandler.cacheContentConfigFile);
            if (embeddedResourceExists(cacheContentConfigFile))
            {
                var cacheContentConfig = getEmbeddedResource(cacheContentConfigFile);
                return Encoding.UTF8.GetString(cacheContentConfig, 0, cacheContentConfig.Length);
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// The first match in the assembly's type order wins; names compare without case, so
        /// "geteventlogpage" finds GetEventLogPage. Only the direct base class's simple name is
        /// checked, so a view deriving through an intermediate class is not found.
        /// </summary>
        private Type getStrongViewType(string name)
        {
            Type type = null;
            foreach (Type t in GetType().Assembly.GetTypes())
            {
                if (t.Name.ToLower() == name.ToLower() && t.BaseType.Name == typeof(StrongTypedViewBase).Name)
                {
                    type = t;
                    break;
                }
            }
            return type;
        }

        private static bool isHiddenResource(string name)
        {
            // Lowercasing first makes the suffix check ignore case, so "Index.VIEWBASE" is hidden
            // too.
            if (name.ToLower().EndsWith(".viewbase", StringComparison.Ordinal) ||
               name.ToLower().EndsWith(".viewpart", StringComparison.Ordinal))
                return true;
            else
                return false;
        }

        private bool embeddedResourceExists(string name)
        {
            // Each call scans the full manifest list.
            foreach (string resourceName in GetType().Assembly.GetManifestResourceNames())
            {
                // The match ignores case, as the stream lookup in getEmbeddedResource does.
                if (resourceName.ToLower() == name.ToLower())
                    return true;
            }
            return false;
        }
        private byte[] getEmbeddedResource(string name)
        {
            // The stream is opened under the manifest's spelling of the name, found ignoring case.
            name = Array.Find(GetType().Assembly.GetManifestResourceNames(), n => n.ToLower() == name.ToLower()) ?? name;
            // A null stream is possible only when no resource has this name; it gives an empty
            // array.
            using (Stream responseStream = GetType().Assembly.GetManifestResourceStream(name))
            {
                if (responseStream == null) 
                    return new byte[0];

                // The buffer is sized from the stream's Length and filled by one Read call.
                byte[] response = new Byte[responseStream.Length];
                responseStream.Read(response, 0, response.Length);
                return response;
            }
        }
    }
}
