/*
 * Runs actions on the thread that called Start. A call from that thread runs the action at once,
 * while other threads enqueue it, and Update runs at most one queued action per frame. Before
 * Start, IsMainThread is false, so every action is queued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Threading.Tasks.Scripts
{
	public class UIThreadRunner : StrictMonoBehaviour, IUpdateBehaviour
	{
		#region Private Fields

		private readonly ConcurrentQueue<Action> _tasks = new ConcurrentQueue<Action>();
		private Thread _mainThread;

		#endregion

		#region Private Methods

		protected override void Start() { _mainThread = Thread.CurrentThread; }

		private bool IsMainThread() => _mainThread?.Equals(Thread.CurrentThread) == true;

		#endregion

		public void Execute(Action action)
		{
			if (IsMainThread())
			{
				action();
				return;
			}

			_tasks.Enqueue(action);
		}

		#region Behaviour Callbacks

		/// <inheritdoc />
		public void Update()
		{
			// One dequeue per call, so three queued actions take three frames to drain.
			if (_tasks.TryDequeue(out var task))
			{
				try
				{
					task();
				}
				catch (Exception e)
				{
					Debug.LogError("Failed to run main thread action: " + e.Message);
				}
			}
		}

		/// <inheritdoc />
		protected override void OnDestroy()
		{
			// Empties the queue, so pending actions are dropped without running.
			while (_tasks.TryDequeue(out _))
			{}
		}

		#endregion
	}
}
