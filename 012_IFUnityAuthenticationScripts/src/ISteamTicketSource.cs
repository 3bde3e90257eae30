/*
 * Abstracts fetching a ticket string asynchronously; the result may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IF.Unity.Authentication.Scripts;

public interface ISteamTicketSource
{
    Task<string?> GetTicketAsync(CancellationToken cancellationToken);
}
