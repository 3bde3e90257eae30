using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Scenes.Grid.Scenes.Scripts.Assistant.Tools
{
	/// <summary>
	/// When a tool may answer from the live scene instead of the API: only when the API could not be reached
	/// (no connection, or it timed out). Never when the turn was cancelled, and never when the API answered and refused.
	/// </summary>
	public static class FallbackPolicy
	{
		public static bool AllowsFallback(Exception exception, CancellationToken cancellationToken)
		{
			if (exception == null || cancellationToken.IsCancellationRequested) return false;
			for (var e = exception; e != null; e = e.InnerException)
			{
				if (e is HttpRequestException || e is SocketException || e is TimeoutException) return true;
				// A cancellation that the turn did not ask for is HttpClient's timeout.
				if (e is OperationCanceledException) return true;
			}
			return false;
		}
	}
}
