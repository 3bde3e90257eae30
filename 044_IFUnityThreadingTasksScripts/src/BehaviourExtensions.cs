using System;
using System.Collections;
using System.Threading.Tasks;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Threading.Tasks.Scripts
{
	public static class BehaviourExtensions
	{
		#region Public Methods

		public static void RunUiSafe<TController>(this TController behaviour, Action<TController> action)
			where TController : MonoBehaviour
		{
			behaviour.GetSingleInstanceComponent<UIThreadRunner>()
				.Execute(() => action(behaviour));
		}

		

		public static void RunUiSafe(this MonoBehaviour behaviour, Action action) { behaviour.GetSingleInstanceComponent<UIThreadRunner>().Execute(action); }

		/// <summary>
		///     Invokes a unity safe callback when the passed task is completed.
		/// </summary>
		/// <param name="behavior">Behaviour</param>
		/// <param name="task">Task</param>
		/// <param name="onComplete">
		///     Action to perform on the Unity thread on task completion.
		///     This method cannot be used for critical control state, as the value will be unset while the
		///     task is pending completion.
		/// </param>
		public static IEnumerator RunAsyncInCoroutine(this MonoBehaviour behavior, Task task, Action onComplete = null)
		{
			var isDone = false;
			Exception exception = null;
			// The continuation may run on a pool thread; the coroutine polls the flags once per
			// frame instead of waiting on the task.
			task.ContinueWith(t =>
			{
				if (t.IsFaulted)
					exception = t.Exception?.InnerException ?? t.Exception;

				isDone = true;
			});

			while (!isDone) yield return null;

			// Rethrowing here ends the coroutine with the task's error, and onComplete is skipped.
			if (exception != null) throw exception;
			onComplete?.Invoke();
		}

		/// <summary>
		///     Invokes a unity safe callback when the passed task is completed.
		/// </summary>
		/// <typeparam name="T">Task result type</typeparam>
		/// <param name="behavior">Behaviour</param>
		/// <param name="task">Task</param>
		/// <param name="onComplete">
		///     Action to perform on the Unity thread on task completion.
		///     This method cannot be used for critical control state, as the value will be unset while the
		///     task is pending completion.
		/// </param>
		/// <param name="onException">
		///     Callback to handle when StartCoroutine finishes with an exception.
		///     If not given, Debug.LogError will be called with the exception.
		/// </param>
		public static IEnumerator RunAsyncInCoroutine<T>(
			this MonoBehaviour behavior,
			Task<T> task,
			Action<T> onComplete = null,
			Action<Exception> onException = null)
		{
			T result = default;
			var isDone = false;
			Exception exception = null;
			task.ContinueWith(t =>
			{
				try
				{
					// Reading Result on a faulted or cancelled task throws, and that exception is
					// captured.
					result = t.Result;
				}
				catch (Exception e)
				{
					exception = e;
				}
				finally
				{
					isDone = true;
				}
			});

			while (!isDone) yield return null;

			if (exception != null)
			{
				if (onException != null) onException(exception);
				else Debug.LogError(new Exception("Unhandled exception while executing async coroutine", exception));
				yield break;
			}

			onComplete?.Invoke(result);
		}

		#endregion
	}
}
