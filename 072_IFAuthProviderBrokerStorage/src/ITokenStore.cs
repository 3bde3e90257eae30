using System;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Auth.Provider.Broker.Storage
{
    /// <summary>Keeps the broker session between runs. Load returns null when none is stored.</summary>
    public interface ITokenStore
    {
        Task<StoredTokens> LoadAsync(CancellationToken cancellationToken);
        Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken);
        Task ClearAsync(CancellationToken cancellationToken);
    }

    /// <summary>A store shared by several processes: refreshes and sign-outs run under its lock.</summary>
    public interface ICrossProcessTokenStore : ITokenStore
    {
        /// <exception cref="TokenStoreLockTimeoutException">The lock was not had within <paramref name="timeout"/>.</exception>
        Task<IDisposable> AcquireLockAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }

    /// <summary>The stored session: the access token, its expiry and the refresh token (may be null).</summary>
    public sealed class StoredTokens
    {
        public StoredTokens(string accessToken, DateTimeOffset accessTokenExpiresAt, string refreshToken)
        {
            AccessToken = accessToken;
            AccessTokenExpiresAt = accessTokenExpiresAt;
            RefreshToken = refreshToken;
        }

        public string AccessToken { get; }
        public DateTimeOffset AccessTokenExpiresAt { get; }
        public string RefreshToken { get; }
    }

    public sealed class TokenStoreLockTimeoutException : Exception
    {
        public TokenStoreLockTimeoutException(string message) : base(message) { }
    }

    /// <summary>
    /// A held cross-process lock. <see cref="NotLocked"/> is true when the lock could not be opened at
    /// all (another account owns the file): the caller goes on without cross-process exclusion.
    /// </summary>
    public sealed class CrossProcessLockHandle : IDisposable
    {
        private IDisposable _held;

        public CrossProcessLockHandle(IDisposable held, bool notLocked = false)
        {
            _held = held;
            NotLocked = notLocked;
        }

        public bool NotLocked { get; }

        public void Dispose() => Interlocked.Exchange(ref _held, null)?.Dispose();
    }
}
