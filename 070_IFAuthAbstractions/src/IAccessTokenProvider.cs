using System.Threading;
using System.Threading.Tasks;

namespace IF.Auth.Abstractions
{
    /// <summary>Hands out an access token for the signed-in principal.</summary>
    public interface IAccessTokenProvider
    {
        Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
    }
}
