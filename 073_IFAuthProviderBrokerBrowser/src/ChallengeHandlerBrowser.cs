/*
 * Adapts an IAuthChallengeHandler to OidcClient's IBrowser. The handler's returned redirect, a
 * null answer, or the handler's own cancellation becomes a Success, UserCancel or Timeout
 * BrowserResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Duende.IdentityModel.OidcClient.Browser;
using IF.Auth.Abstractions;

namespace IF.Auth.Provider.Broker.Browser
{
    /// <summary>Lets OidcClient show its authorize page through an <see cref="IAuthChallengeHandler"/>.</summary>
    public sealed class ChallengeHandlerBrowser : IBrowser
    {
        private readonly IAuthChallengeHandler _handler;

        public ChallengeHandlerBrowser(IAuthChallengeHandler handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            Uri answer;
            try
            {
                // StartUrl and EndUrl are turned into Uri objects. Any handler exception other
                // than its own cancellation reaches OidcClient unchanged, as does the caller's
                // cancellation.
                answer = await _handler.HandleChallengeAsync(new Uri(options.StartUrl), new Uri(options.EndUrl), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The handler gave up on its own (its page timed out), not the caller.
                return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "The sign-in page timed out." };
            }
            // A null answer means the user closed the page. Otherwise the whole redirect,
            // including its query, is handed back as the response text.
            return answer == null
                ? new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "The sign-in page was closed." }
                : new BrowserResult { ResultType = BrowserResultType.Success, Response = answer.AbsoluteUri };
        }
    }
}
