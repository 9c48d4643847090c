// A small replacement for the Titanium.Web.Proxy package, which is not served here.
using System;

namespace Titanium.Web.Proxy.EventArguments
{
    /// <summary>
    /// One request seen by the proxy. A handler that calls Ok answers the request itself, and the
    /// server is not contacted.
    /// </summary>
    public class SessionEventArgs
    {
        internal SessionEventArgs(Uri requestUri)
        {
            HttpClient = new HttpWebClient(new Request(requestUri));
        }

        public HttpWebClient HttpClient { get; }

        internal string? OkHtml { get; private set; }

        public void Ok(string html) => OkHtml = html;
    }

    public record HttpWebClient(Request Request);

    public record Request(Uri RequestUri);
}
