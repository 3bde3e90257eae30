using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Authentication.Scripts
{
    /// <summary>
    /// Signs in with a Steam ticket when a ticket source is present and has one; null otherwise, or
    /// when the broker turns the ticket down (the caller then tries the stored session).
    /// </summary>
    public sealed class SteamSignIn
    {
        private readonly ISteamTicketSource _tickets;
        private readonly Func<string, CancellationToken, Task<string>> _signInWithTicket;
        private readonly ILogger _logger;

        public SteamSignIn(ISteamTicketSource tickets, Func<string, CancellationToken, Task<string>> signInWithTicket, ILogger logger)
        {
            _tickets = tickets;
            _signInWithTicket = signInWithTicket ?? throw new ArgumentNullException(nameof(signInWithTicket));
            _logger = logger;
        }

        public async Task<string> TrySignInAsync(CancellationToken cancellationToken)
        {
            if (_tickets == null) return null;
            var ticket = await _tickets.GetTicketAsync(cancellationToken);
            if (string.IsNullOrEmpty(ticket)) return null;
            try
            {
                return await _signInWithTicket(ticket, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                var report = TokenFailureClassifier.Describe("steam", ex, DateTime.UtcNow);
                _logger?.LogWarning("[Auth] {Report}; trying the stored session", report.Describe());
                return null;
            }
        }
    }
}
