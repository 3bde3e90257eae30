using System;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Auth.Abstractions
{
    /// <summary>
    /// Shows the authorize page to the user and returns the final redirect (the loopback
    /// address with the code and state the provider appended).
    /// </summary>
    public interface IAuthChallengeHandler
    {
        Task<Uri> HandleChallengeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken);
    }
}
