/*
 * Answers an authorization challenge by starting a loopback listener on the redirect address and,
 * once it is listening, opening the authorize page in the system browser; the task completes with
 * the redirect URI the browser came back to.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IF.Auth.Abstractions;
using UnityEngine;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>Shows the authorize page in the system browser and catches the loopback redirect.</summary>
    public class DefaultBrowserChallengeHandler : IAuthChallengeHandler
    {
        private readonly Action<string> _log;
        private readonly Func<string> _readSignedInResult;

        public DefaultBrowserChallengeHandler(Action<string> log, Func<string> readSignedInResult)
        {
            _log = log;
            _readSignedInResult = readSignedInResult;
        }

        public Task<Uri> HandleChallengeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            _log?.Invoke("Opening the sign-in page in the system browser; waiting on " + redirectUri);
            // The browser opens only from the listening callback, so the redirect cannot arrive
            // before the port is bound; a null page from the delegate falls back to the listener's
            // default page.
            return LoopbackRedirectListener.CaptureAsync(redirectUri, () =>
            {
                Application.OpenURL(authorizationUri.AbsoluteUri);
                return Task.CompletedTask;
            }, cancellationToken, _readSignedInResult?.Invoke());
        }
    }
}
