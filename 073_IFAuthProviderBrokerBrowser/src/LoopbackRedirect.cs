using System;
using System.Net;
using System.Net.Sockets;

namespace IF.Auth.Provider.Broker.Browser
{
    /// <summary>RFC 8252 section 7.3: a portless loopback redirect gets a free port at sign-in time.</summary>
    public static class LoopbackRedirect
    {
        /// <summary>Returns <paramref name="redirectUri"/> with a free port when it is a loopback URI without one; others unchanged.</summary>
        public static string Resolve(string redirectUri)
        {
            var uri = new Uri(redirectUri, UriKind.Absolute);
            if (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback || !uri.IsDefaultPort)
                return redirectUri;
            return new UriBuilder(uri) { Port = FreePort() }.Uri.AbsoluteUri;
        }

        /// <summary>A port the system has free on 127.0.0.1 right now.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            finally { listener.Stop(); }
        }
    }
}
