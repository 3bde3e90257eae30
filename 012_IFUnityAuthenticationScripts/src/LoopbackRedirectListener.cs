/*
 * Waits for one browser redirect on a local HTTP port. CaptureAsync binds an HttpListener to the
 * redirect URI's directory and runs the caller's callback once listening. It then answers requests
 * until one hits the exact redirect path with a code or an error in its query. Cancelling the
 * token stops the listener, and the pending wait then surfaces as OperationCanceledException.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IF.Auth.Provider.Broker.Browser;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>
    /// Catches the OAuth redirect on the loopback address (RFC 8252): listens on the redirect URI's
    /// port, lets the caller open the authorize page, and returns the first request to the redirect
    /// path that carries a code or an error.
    /// </summary>
    public static class LoopbackRedirectListener
    {
        private const string DefaultAnswer =
            "<!DOCTYPE html><html><body><p>Signed in. You can close this window and return to the application.</p></body></html>";

        /// <summary>
        /// Delegates to the broker package's loopback helper.
        /// </summary>
        public static int FreePort() => LoopbackRedirect.FreePort();

        public static async Task<Uri> CaptureAsync(Uri redirectUri, Func<Task> onListening, CancellationToken cancellationToken,
            string answerHtml = null)
        {
            if (redirectUri == null) throw new ArgumentNullException(nameof(redirectUri));
            if (!redirectUri.IsLoopback || redirectUri.Scheme != Uri.UriSchemeHttp)
                throw new ArgumentException("The redirect must be an http loopback address.", nameof(redirectUri));

            using var listener = new HttpListener();
            // HttpListener prefixes must end in a slash, so the path /callback gives the prefix /
            // and /auth/cb gives /auth/; the exact path is checked on each request below.
            var path = redirectUri.AbsolutePath.EndsWith("/") ? redirectUri.AbsolutePath
                : redirectUri.AbsolutePath.Substring(0, redirectUri.AbsolutePath.LastIndexOf('/') + 1);
            listener.Prefixes.Add($"http://{redirectUri.Host}:{redirectUri.Port}{path}");
            listener.Start();
            // Stopping the listener is what interrupts GetContextAsync on cancel; the registration
            // is removed when the method returns.
            using var stop = cancellationToken.Register(() => listener.Stop());

            if (onListening != null) await onListening().ConfigureAwait(false);

            while (true)
            {
                HttpListenerContext context;
                // Listener exceptions become cancellation only once the token is cancelled; any
                // other failure propagates to the caller.
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception ex) when (cancellationToken.IsCancellationRequested &&
                                           (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException))
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                var url = context.Request.Url;
                var query = url.Query;
                // The path must match case-sensitively and the query must contain code= or error=;
                // any other request, such as a favicon fetch, gets a 404 and the loop keeps
                // waiting.
                bool isAnswer = string.Equals(url.AbsolutePath, redirectUri.AbsolutePath, StringComparison.Ordinal) &&
                                (query.Contains("code=") || query.Contains("error="));
                var body = Encoding.UTF8.GetBytes(isAnswer ? answerHtml ?? DefaultAnswer : "Not found");
                context.Response.StatusCode = isAnswer ? 200 : 404;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                context.Response.Close();
                // Rebuilds the result from the redirect's scheme, host, port and path plus the
                // query string that was received.
                if (isAnswer) return new Uri(redirectUri.GetLeftPart(UriPartial.Path) + query);
            }
        }
    }
}
