// Stand-in for the Unity engine's coroutine scheduler: yield null, WaitForSeconds(Realtime), WaitForEndOfFrame,
// WaitUntil/WaitWhile, nested IEnumerators, waiting on another Coroutine or an AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> Active = new List<Coroutine>();

        internal static void Clear() => Active.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Root = routine };
            c.Stack.Push(routine);
            Active.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine c)
        {
            if (c != null && c.Owner == (object)owner) Finish(c);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in Active.Where(c => c.Owner == (object)owner && c.Root == routine).ToList()) Finish(c);
        }

        internal static void StopByName(MonoBehaviour owner, string method)
        {
            foreach (var c in Active.Where(c => c.Owner == (object)owner && c.Root.GetType().Name.Contains("<" + method + ">")).ToList()) Finish(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Active.Where(c => c.Owner == (object)owner).ToList()) Finish(c);
        }

        private static void Finish(Coroutine c)
        {
            c.Done = true;
            c.Stack.Clear();
            Active.Remove(c);
        }

        internal static void Resume(bool endOfFrame)
        {
            foreach (var c in Active.ToList())
            {
                if (c.Done) continue;
                if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                if (c.WaitsForEndOfFrame != endOfFrame || !Ready(c)) continue;
                Step(c);
            }
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.Waiting)
            {
                case null: return Time.frameCount > c.YieldFrame;
                case WaitForSeconds w: return Time.time >= c.YieldTime + w.Seconds;
                case Coroutine other: return other.Done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                default: return true;
            }
        }

        private static void Step(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.Owner);
                    Finish(c);
                    return;
                }
                if (!moved) { c.Stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.Stack.Push(nested); continue; }
                // WaitForFixedUpdate is treated here like yield null, so it resumes after the next
                // frame's Update. Unity resumes it after the next FixedUpdate.
                c.Waiting = y is WaitForEndOfFrame || y is WaitForFixedUpdate ? null : y;
                c.WaitsForEndOfFrame = y is WaitForEndOfFrame;
                c.YieldFrame = c.WaitsForEndOfFrame ? Time.frameCount - 1 : Time.frameCount;
                c.YieldTime = Time.time;
                c.YieldRealtime = Engine.Realtime;
                if (c.Waiting is CustomYieldInstruction custom && !custom.keepWaiting) continue;
                return;
            }
            Finish(c);
        }
    }
}

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Root;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal object Waiting;
        internal bool WaitsForEndOfFrame;
        internal int YieldFrame;
        internal float YieldTime;
        internal double YieldRealtime;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double _until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = StandIn.Engine.Realtime + waitTime;
                if (StandIn.Engine.Realtime < _until) return true;
                _until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
}
