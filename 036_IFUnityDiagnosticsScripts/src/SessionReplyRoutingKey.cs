using System;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Unity.Diagnostics.Scripts
{
	/// <summary>
	/// The key that names this identity's reply route on the bus, minted once and fixed for the
	/// identity's lifetime.
	/// </summary>
	public sealed class SessionReplyRoutingKey
	{
		private readonly Func<string> _mint;

		public SessionReplyRoutingKey() : this(null)
		{
		}

		/// <param name="mint">What mints the key; <see cref="Mint"/> when null.</param>
		public SessionReplyRoutingKey(Func<string> mint)
		{
			// A caller-supplied mint allows a fixed key; the routing key is whatever it returns.
			_mint = mint ?? Mint;
		}

		private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

		/// <summary>The minted UUID once bound; <c>null</c> before.</summary>
		public string Key { get; private set; }

		private object _boundOn;

		/// <summary>
		/// A 36-character <c>8-4-4-4-12</c> hyphenated UUID — the canonical form.
		/// </summary>
		public static string Mint() => Guid.NewGuid().ToString();

		/// <summary>
		/// Whether <paramref name="key"/> is in the canonical form this side mints.
		/// </summary>
		public static bool IsCanonical(string key) =>
			key != null && Guid.TryParseExact(key, "D", out _);

		/// <summary>
		/// The bound key, minting and binding it first if this identity has none. The caller supplies
		/// the binding, so the key that reaches the bind is the one that was minted.
		/// </summary>
		public async Task<string> EnsureBoundAsync(
			Func<string, CancellationToken, Task> bind,
			CancellationToken cancellationToken,
			object boundOn = null
		)
		{
			if (bind == null)
			{
				throw new ArgumentNullException(nameof(bind));
			}

			// This fast path skips the gate once a key is published.
			// A key bound on another receiver (a reconnect made a new queue) is bound again.
			var current = Key;
			if (current != null && ReferenceEquals(boundOn, _boundOn))
			{
				return current;
			}

			await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				// Checked again under the gate, so concurrent callers bind only once.
				if (Key == null || !ReferenceEquals(boundOn, _boundOn))
				{
					var minted = Key ?? _mint();
					// If the bind throws, Key stays as it was and the next call binds again.
					await bind(minted, cancellationToken).ConfigureAwait(false);

					// Published only after the bind: a reader never sees a key whose route is absent.
					_boundOn = boundOn;
					Key = minted;
				}

				return Key;
			}
			finally
			{
				_gate.Release();
			}
		}
	}
}
