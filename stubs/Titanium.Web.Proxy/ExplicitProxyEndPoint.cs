// A small replacement for the Titanium.Web.Proxy package, which is not served here.
using System.Net;

namespace Titanium.Web.Proxy.Models
{
    /// <summary>
    /// An address and port the proxy listens on. With DecryptSsl the CONNECT requests are
    /// answered and decrypted so that BeforeRequest sees the requests inside them.
    /// </summary>
    public record ExplicitProxyEndPoint(IPAddress IpAddress, int Port, bool DecryptSsl);
}
