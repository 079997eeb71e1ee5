namespace Solrovia.Peripheral.WebServer
{
    /// <summary>
    /// What the server asks of a web site: its base view, plain views, view parts, static
    /// resources and strong (class) views, each looked up by name.
    /// </summary>
    public interface IWebsiteRequestHandler
    {
        string GetBaseView();
        bool ViewExists(string name);
        byte[] GetView(string name);
        bool PartViewExists(string name);
        string GetPartView(string name);
        bool ResourceExists(string name);
        byte[] GetResource(string name);
        bool StrongViewExists(string name);
        StrongTypedViewBase GetStrongView(string name, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session);
    }
}
