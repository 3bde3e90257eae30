/*
 * Stores one token session in a JSON file and guards it across processes with a lock file opened
 * for exclusive access. LoadAsync, SaveAsync and ClearAsync touch only the session file and do not
 * take the lock themselves. Callers wrap refreshes and sign-outs in the handle from
 * AcquireLockAsync and dispose it to let the next process in.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Auth.Provider.Broker.Storage
{
    /// <summary>
    /// Keeps the session as JSON in <c>session.json</c> under a folder the caller gives; the lock is an
    /// exclusively opened <c>session.lock</c> beside it, so other processes on the same folder wait.
    /// </summary>
    public sealed class FileTokenStore : ICrossProcessTokenStore
    {
        private static readonly TimeSpan LockPoll = TimeSpan.FromMilliseconds(50);
        private readonly string _root;

        public FileTokenStore(string rootPath)
        {
            // Null, empty or whitespace-only paths are refused here, so later Path.Combine calls
            // always get a folder.
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException("A folder is required.", nameof(rootPath));
            _root = rootPath;
        }

        private string SessionFile => Path.Combine(_root, "session.json");
        private string LockFile => Path.Combine(_root, "session.lock");

        public async Task<StoredTokens> LoadAsync(CancellationToken cancellationToken)
        {
            // No file means no session, and a file whose record has no access token also reads as
            // no session.
            if (!File.Exists(SessionFile)) return null;
            var json = await File.ReadAllTextAsync(SessionFile, cancellationToken).ConfigureAwait(false);
            var record = JsonSerializer.Deserialize<Record>(json);
            return record?.AccessToken == null ? null
                : new StoredTokens(record.AccessToken, record.AccessTokenExpiresAt, record.RefreshToken);
        }

        public async Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken)
        {
            if (tokens == null) throw new ArgumentNullException(nameof(tokens));
            Directory.CreateDirectory(_root);
            var json = JsonSerializer.Serialize(new Record
            {
                AccessToken = tokens.AccessToken,
                AccessTokenExpiresAt = tokens.AccessTokenExpiresAt,
                RefreshToken = tokens.RefreshToken
            });
            // Written beside the file and moved over it, so a reader never sees half a session.
            var temp = SessionFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temp, json, cancellationToken).ConfigureAwait(false);
            // Each save writes to its own unique temp name, so two writers never share one. The
            // overwriting move then replaces the session in one step.
            File.Move(temp, SessionFile, overwrite: true);
        }

        public Task ClearAsync(CancellationToken cancellationToken)
        {
            // File.Delete does not throw when the file is already gone, so clearing twice is
            // harmless.
            File.Delete(SessionFile);
            return Task.CompletedTask;
        }

        public async Task<IDisposable> AcquireLockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(_root);
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    // Holding the FileStream open with FileShare.None is the lock. The file stays
                    // on disk; disposing the handle closes the stream and frees the lock.
                    return new CrossProcessLockHandle(new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied, as when another account owns the file, returns at once with
                    // NotLocked set, and the caller goes on without exclusion.
                    return new CrossProcessLockHandle(null, notLocked: true);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    // While another process holds the file, this retries every 50 ms until the
                    // deadline. With a zero timeout, the first conflict goes straight to the
                    // timeout exception, and cancelling the token ends the wait by throwing from
                    // Task.Delay.
                    await Task.Delay(LockPoll, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    throw new TokenStoreLockTimeoutException($"The token store lock was not had within {timeout}.");
                }
            }
        }

        private sealed class Record
        {
            public string AccessToken { get; set; }
            public DateTimeOffset AccessTokenExpiresAt { get; set; }
            public string RefreshToken { get; set; }
        }
    }
}
