/*
 * Builds coroutine enumerators that call a delegate once per step while the application is playing
 * and the token is not cancelled. An exception from the delegate is logged and the loop carries
 * on.
 */
using System;
using System.Collections;
using System.Threading;
using UnityEngine;

namespace IF.Unity.Threading.Tasks.Scripts
{
	public static class ApplicationLifecycleExtensions
	{
		public static IEnumerator WhileApplicationPlaying(
			this MonoBehaviour behaviour,
			Action action,
			CancellationToken cancellationToken = default)
		{
			while (Application.isPlaying && !cancellationToken.IsCancellationRequested)
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}

				yield return true;
			}
		}

		public static IEnumerator WhileApplicationPlaying<T>(
			this MonoBehaviour behaviour,
			Func<T> func,
			CancellationToken cancellationToken = default)
		{
			while (Application.isPlaying && !cancellationToken.IsCancellationRequested)
			{
				// Reset on every pass so that a call that throws yields default and not the
				// previous result.
				T ret = default;
				try
				{
					ret = func();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}

				yield return ret;
			}
		}
	}
}
