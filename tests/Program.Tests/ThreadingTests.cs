using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.StandIn;
using Xunit;

namespace Program.Tests
{
    public class ThreadingTests : EngineTest
    {
        /// <summary>
        /// An empty component that only serves to hold other components and coroutines.
        /// </summary>
        private sealed class Host : StrictMonoBehaviour { }

        [Fact]
        public void UiThreadRunnerRunsInlineOnTheMainThreadAndQueuesFromOthers()
        {
            var host = Make<Host>();
            var runner = host.GetSingleInstanceComponent<UIThreadRunner>();
            // One frame is run after the runner is attached and before it is used; the main-thread
            // call then changes order before any further frame.
            Engine.Frame();
            var order = "";
            host.RunUiSafe(() => order += "main;");
            Assert.Equal("main;", order);

            int? ranOn = null;
            var worker = new Thread(() => host.RunUiSafe(h => ranOn = Thread.CurrentThread.ManagedThreadId));
            worker.Start();
            worker.Join();
            // After Join the callback still has not run, because a call from the worker thread is
            // queued rather than run at once.
            Assert.Null(ranOn);
            Engine.Frame();
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, ranOn);
        }

        [Fact]
        public void RunAsyncInCoroutineHandsBackResultsAndFaults()
        {
            var host = Make<Host>();
            var source = new TaskCompletionSource<int>();
            var result = 0;
            Exception fault = null;
            host.StartCoroutine(host.RunAsyncInCoroutine(source.Task, r => result = r, e => fault = e));
            // The task is still pending, so no callback fires during these frames.
            Engine.Run(3);
            Assert.Equal(0, result);
            source.SetResult(42);
            Assert.True(Engine.RunUntil(() => result == 42, 10));

            host.StartCoroutine(host.RunAsyncInCoroutine(Task.FromException<int>(new InvalidOperationException("x")), r => result = -1, e => fault = e));
            Assert.True(Engine.RunUntil(() => fault != null, 10));
            // The fault may arrive wrapped, so the inner exception is checked when there is one.
            Assert.IsType<InvalidOperationException>(fault.InnerException ?? fault);
            Assert.Equal(42, result); // a failed task does not complete

            var completed = false;
            host.StartCoroutine(host.RunAsyncInCoroutine(Task.CompletedTask, () => completed = true));
            Assert.True(Engine.RunUntil(() => completed, 10));
        }

        [Fact]
        public void WhileApplicationPlayingLoopsEachFrameUntilCancelledAndSurvivesExceptions()
        {
            var host = Make<Host>();
            var cts = new CancellationTokenSource();
            var calls = 0;
            host.StartCoroutine(host.WhileApplicationPlaying(() => { calls++; if (calls == 2) throw new Exception("logged"); }, cts.Token));
            Engine.Run(3);
            // StartCoroutine makes the first call at once and each of the three frames adds one,
            // giving 4; the throw on the second call does not stop the loop.
            Assert.Equal(4, calls);
            cts.Cancel();
            Engine.Run(3);
            Assert.Equal(4, calls);
        }

        [Fact]
        public void UnityEventSubscriptionEndsOnDispose()
        {
            var plain = new UnityEvent();
            var typed = new UnityEvent<int>();
            var count = 0;
            var sum = 0;
            var a = plain.Subscribe(() => count++);
            var b = typed.Subscribe(v => sum += v);
            plain.Invoke();
            typed.Invoke(5);
            a.Dispose();
            b.Dispose();
            plain.Invoke();
            typed.Invoke(5);
            Assert.Equal(1, count);
            Assert.Equal(5, sum);
        }
    }
}
