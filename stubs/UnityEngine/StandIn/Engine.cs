// Stand-in for the Unity engine's player loop: scenes, the lifecycle messages in the engine's order, the frame
// phases, deferred destruction, Invoke scheduling and the main-thread synchronization context. No renderer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public sealed class SceneData
    {
        private static int _nextHandle;
        public readonly int Handle = Interlocked.Increment(ref _nextHandle);
        public string Name;
        public string Path;
        public int BuildIndex = -1;
        public bool IsLoaded = true;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    /// <summary>The engine's part: runs frames, loads scenes from the builders the start registers.</summary>
    public static class Engine
    {
        private static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Component> StartQueue = new List<Component>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly List<(Object obj, float at)> TimedDestroys = new List<(Object, float)>();
        private static readonly List<Scheduled> Invokes = new List<Scheduled>();
        private static readonly List<GameObject> DeferredRoots = new List<GameObject>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static int _defer;
        private static int _assetMode;

        internal static readonly List<SceneData> Loaded = new List<SceneData>();
        internal static SceneData DontDestroyScene = new SceneData { Name = "DontDestroyOnLoad", Path = "" };
        internal static SceneData ActiveScene;
        internal static SceneData LoadingScene;
        internal static readonly List<AsyncOperation> SceneOperations = new List<AsyncOperation>();

        public static MainThreadContext Context { get; private set; } = new MainThreadContext();
        public static Thread MainThread { get; private set; } = Thread.CurrentThread;
        public static float FrameDelta { get; set; } = 1f / 60f;
        public static bool QuitRequested { get; internal set; }
        public static bool Running { get; private set; }
        public static event Action BeforeFrame;

        static Engine() { Reset(); }

        internal static double Realtime => Clock.Elapsed.TotalSeconds;

        internal static SceneData SceneForNewObjects => _assetMode > 0 ? null : LoadingScene ?? ActiveScene;

        public static void RegisterScene(string path, Action build) => Builders[path] = build;

        /// <summary>Loads a scene now, as the engine does with the first scene at start.</summary>
        public static void LoadFirstScene(string path) => PerformLoad(path, LoadSceneMode.Single);

        /// <summary>Runs the static [RuntimeInitializeOnLoadMethod] methods of that kind found in the assemblies.</summary>
        public static void RunInitializers(IEnumerable<System.Reflection.Assembly> assemblies, RuntimeInitializeLoadType when)
        {
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
                foreach (var method in type.GetMethods(all))
                    if (method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false) is { Length: > 0 } found
                        && ((RuntimeInitializeOnLoadMethodAttribute)found[0]).loadType == when && !method.ContainsGenericParameters)
                        method.Invoke(null, null);
        }
        public static IEnumerable<string> ScenePaths => Builders.Keys;
        internal static bool HasScene(string pathOrName) => FindBuilder(pathOrName) != null;

        private static string FindBuilder(string pathOrName)
        {
            if (pathOrName == null) return null;
            var key = pathOrName.Replace(".unity", "");
            if (key.StartsWith("Assets/")) key = key.Substring(7);
            if (Builders.ContainsKey(key)) return key;
            return Builders.Keys.FirstOrDefault(k => k.Split('/').Last().Equals(key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Everything created inside is an asset (a prefab): in no scene, given no messages.</summary>
        public static IDisposable Assets() { _assetMode++; return new Undo(() => _assetMode--); }

        /// <summary>Like scene deserialization: fields can be wired before Awake; the objects wake at the end.</summary>
        public static IDisposable Deferred()
        {
            _defer++;
            return new Undo(() =>
            {
                if (--_defer > 0) return;
                var roots = DeferredRoots.ToList();
                DeferredRoots.Clear();
                foreach (var root in roots)
                    if (!root.Destroyed && root.activeInHierarchy) ActivityChanged(root, true);
            });
        }

        /// <summary>Destroys every object and scene, and starts again from an empty untitled scene.</summary>
        public static void Reset()
        {
            foreach (var go in AllGameObjects(true).Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            Loaded.Clear();
            StartQueue.Clear(); DestroyQueue.Clear(); TimedDestroys.Clear(); Invokes.Clear(); DeferredRoots.Clear();
            SceneOperations.Clear();
            Coroutines.Clear();
            _defer = 0; _assetMode = 0;
            DontDestroyScene = new SceneData { Name = "DontDestroyOnLoad", Path = "" };
            ActiveScene = new SceneData { Name = "", Path = "" };
            Loaded.Add(ActiveScene);
            LoadingScene = null;
            QuitRequested = false;
            Context = new MainThreadContext();
            MainThread = Thread.CurrentThread;
            Time.Reset();
            UnityEngine.InputSystem.InputSystem.ResetDevices();
            BeforeFrame = null;
        }

        // ---- lifecycle ---------------------------------------------------------------------------------------

        internal static bool IsAwake(Component c) => c.AwakeCalled;

        internal static void ComponentAdded(Component c)
        {
            var go = c.gameObject;
            if (_defer > 0 && go.SceneData != null) { DeferredRoots.Add(go.transform.root.gameObject); return; }
            if (go.activeInHierarchy) Awaken(c);
        }

        private static void Awaken(Component c)
        {
            c.AwakeCalled = true;
            Messages.Send(c, "Awake");
            if (c.Destroyed || !c.gameObject.activeInHierarchy) return;
            if (c is Behaviour b && b.enabled) CallOnEnable(b);
        }

        private static void CallOnEnable(Behaviour b)
        {
            if (b.EnableCalled) return;
            b.EnableCalled = true;
            if (!b.StartCalled && !StartQueue.Contains(b)) StartQueue.Add(b);
            Messages.Send(b, "OnEnable");
        }

        private static void CallOnDisable(Behaviour b)
        {
            if (!b.EnableCalled) return;
            b.EnableCalled = false;
            Messages.Send(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.Destroyed || !b.AwakeCalled || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) CallOnEnable(b); else CallOnDisable(b);
        }

        internal static void ActivityChanged(GameObject go, bool active)
        {
            if (_defer > 0 && active && go.SceneData != null) { DeferredRoots.Add(go.transform.root.gameObject); return; }
            foreach (var c in Subtree(go).SelectMany(g => g.Components.ToList()))
            {
                if (c.Destroyed || c.gameObject.activeInHierarchy != active) continue;
                if (active)
                {
                    if (!c.AwakeCalled) Awaken(c);
                    else if (c is Behaviour b && b.enabled) CallOnEnable(b);
                }
                else
                {
                    if (c is Behaviour b) CallOnDisable(b);
                    if (c is MonoBehaviour m) Coroutines.StopAll(m);
                }
            }
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform)
                foreach (var g in Subtree(child.gameObject)) yield return g;
        }

        // ---- destruction --------------------------------------------------------------------------------------

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) { TimedDestroys.Add((obj, Time.time + t)); return; }
            if (obj.DestroyQueued) return;
            obj.DestroyQueued = true;
            DestroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = Subtree(go).ToList();
                    var components = all.SelectMany(g => g.Components).ToList();
                    foreach (var behaviour in components.OfType<Behaviour>()) if (!behaviour.Destroyed) CallOnDisable(behaviour);
                    foreach (var c in components)
                    {
                        if (c is MonoBehaviour m) { Coroutines.StopAll(m); CancelScheduled(m, null); }
                        if (c.AwakeCalled && !c.Destroyed) Messages.Send(c, "OnDestroy");
                    }
                    go.transform.Detach();
                    go.SceneData?.Roots.Remove(go);
                    foreach (var c in components) c.Destroyed = true;
                    foreach (var g in all) g.Destroyed = true;
                    foreach (var m in components.OfType<MonoBehaviour>()) m.CancelDestroyToken();
                    break;
                // Destroying a Transform here destroys its whole GameObject. Unity refuses to
                // destroy a Transform and logs an error instead.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b) CallOnDisable(b);
                    if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); CancelScheduled(mb, null); }
                    if (c.AwakeCalled) Messages.Send(c, "OnDestroy");
                    c.gameObject.Components.Remove(c);
                    c.Destroyed = true;
                    (c as MonoBehaviour)?.CancelDestroyToken();
                    break;
                default:
                    obj.Destroyed = true;
                    obj.OnDestroyedByEngine();
                    break;
            }
        }

        // ---- queries --------------------------------------------------------------------------------------------

        internal static IEnumerable<GameObject> AllGameObjects(bool includeInactive)
        {
            var found = new List<GameObject>();
            Visit(includeInactive, found.Add);
            return found;
        }

        /// <summary>The objects of the loaded scenes in hierarchy order; below an inactive object nothing is active, so that
        /// part is skipped when only active ones are asked for.</summary>
        private static void Visit(bool includeInactive, Action<GameObject> visit)
        {
            void Walk(GameObject go, bool parentActive)
            {
                var active = parentActive && !go.Destroyed && go.activeSelf && go.SceneData != null;
                if (!includeInactive && !active) return;
                if (!go.Destroyed) visit(go);
                var children = go.transform.Children;
                for (var i = 0; i < children.Count; i++) Walk(children[i].gameObject, active);
            }
            foreach (var scene in Loaded.Append(DontDestroyScene).ToList())
                foreach (var root in scene.Roots.ToList())
                    Walk(root, true);
        }

        internal static bool IsLoaded(SceneData scene) => scene == DontDestroyScene || Loaded.Contains(scene);

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject)) return AllGameObjects(includeInactive);
            var found = new List<Object>();
            Visit(includeInactive, g => { foreach (var c in g.Components) if (!c.Destroyed && type.IsInstanceOfType(c)) found.Add(c); });
            return found.OrderBy(c => c.GetInstanceID());
        }

        public static string PathOf(GameObject go)
            => go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;

        // ---- scenes ---------------------------------------------------------------------------------------------

        internal static SceneData PerformLoad(string pathOrName, LoadSceneMode mode)
        {
            var key = FindBuilder(pathOrName) ?? throw new ArgumentException($"Scene '{pathOrName}' couldn't be loaded because it has not been added to the build settings.");
            if (mode == LoadSceneMode.Single)
            {
                foreach (var old in Loaded.ToList()) Unload(old);
            }
            var scene = new SceneData { Name = key.Split('/').Last(), Path = key, BuildIndex = Builders.Keys.ToList().IndexOf(key) };
            Loaded.Add(scene);
            if (mode == LoadSceneMode.Single || ActiveScene == null) SetActive(scene);
            var previousLoading = LoadingScene;
            LoadingScene = scene;
            try
            {
                using (Deferred()) Builders[key]();
            }
            finally { LoadingScene = previousLoading; }
            SceneManager.RaiseLoaded(new Scene(scene), mode);
            return scene;
        }

        internal static void SetActive(SceneData scene)
        {
            var old = ActiveScene;
            ActiveScene = scene;
            if (old != scene) SceneManager.RaiseActiveChanged(new Scene(old), new Scene(scene));
        }

        internal static void Unload(SceneData scene)
        {
            foreach (var root in scene.Roots.ToList()) DestroyNow(root);
            scene.IsLoaded = false;
            Loaded.Remove(scene);
            if (ActiveScene == scene) ActiveScene = Loaded.FirstOrDefault();
            SceneManager.RaiseUnloaded(new Scene(scene));
        }

        // ---- Invoke ---------------------------------------------------------------------------------------------

        private sealed class Scheduled { public MonoBehaviour Owner; public string Method; public float At; public float Repeat; }

        internal static void Schedule(MonoBehaviour owner, string method, float delay, float repeat)
            => Invokes.Add(new Scheduled { Owner = owner, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void CancelScheduled(MonoBehaviour owner, string method)
            => Invokes.RemoveAll(s => s.Owner == (object)owner && (method == null || s.Method == method));
        internal static bool IsScheduled(MonoBehaviour owner, string method)
            => Invokes.Any(s => s.Owner == (object)owner && s.Method == method);

        // ---- the frame ------------------------------------------------------------------------------------------

        /// <summary>Runs one frame: input hook, scene loads, Start, FixedUpdate, Update, coroutines, LateUpdate,
        /// end of frame, destruction.</summary>
        public static void Frame()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            MainThread = Thread.CurrentThread;
            Running = true;
            try
            {
                Time.BeginFrame(FrameDelta);
                BeforeFrame?.Invoke();
                foreach (var op in SceneOperations.ToList()) op.Advance();
                SceneOperations.RemoveAll(o => o.isDone);
                Context.Drain();
                RunStarts();
                // FixedUpdate runs exactly once per frame here, whatever the fixed timestep is.
                // Unity runs it zero or more times per frame, as many as the elapsed time and
                // Time.fixedDeltaTime call for.
                Broadcast("FixedUpdate");
                Physics.SyncTriggers();
                Broadcast("Update");
                Context.Drain();
                foreach (var s in Invokes.Where(s => s.At <= Time.time).ToList())
                {
                    if (s.Repeat >= 0f) s.At += Math.Max(s.Repeat, 0.0001f); else Invokes.Remove(s);
                    if (s.Owner != null && s.Owner.isActiveAndEnabled) Messages.Send(s.Owner, s.Method);
                }
                Coroutines.Resume(false);
                Broadcast("LateUpdate");
                Coroutines.Resume(true);
                foreach (var d in TimedDestroys.Where(d => d.at <= Time.time).ToList())
                {
                    TimedDestroys.Remove(d);
                    QueueDestroy(d.obj, 0f);
                }
                while (DestroyQueue.Count > 0)
                {
                    var batch = DestroyQueue.ToList();
                    DestroyQueue.Clear();
                    foreach (var o in batch) DestroyNow(o);
                }
                Time.EndFrame();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Runs frames (a millisecond apart, so background work can land) until the predicate holds or the
        /// limit passes; true when it held.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 600)
        {
            for (var i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frame();
                Thread.Sleep(1);
            }
            return done();
        }

        public static void Run(int frames) { for (var i = 0; i < frames; i++) Frame(); }

        private static void RunStarts()
        {
            while (StartQueue.Count > 0)
            {
                var batch = StartQueue.ToList();
                StartQueue.Clear();
                foreach (var c in batch)
                {
                    if (c.Destroyed || c.StartCalled || !(c is Behaviour b) || !b.isActiveAndEnabled) continue;
                    c.StartCalled = true;
                    Messages.Send(c, "Start");
                }
            }
        }

        private static void Broadcast(string message)
        {
            var receivers = new List<Component>();
            Visit(false, g => { foreach (var c in g.Components) if (c is Behaviour && Messages.Has(c.GetType(), message)) receivers.Add(c); });
            foreach (var c in receivers)
                if (c is Behaviour b && c.StartCalled && b.isActiveAndEnabled)
                    Messages.Send(c, message);
        }

        /// <summary>What the engine does at exit: OnApplicationQuit, then every object destroyed.</summary>
        public static void Shutdown()
        {
            foreach (var c in AllGameObjects(true).SelectMany(g => g.Components).ToList())
                if (c.AwakeCalled) Messages.Send(c, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var go in AllGameObjects(true).Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            Running = false;
        }

        private sealed class Undo : IDisposable
        {
            private Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() { _undo?.Invoke(); _undo = null; }
        }
    }

    /// <summary>Like the engine's: continuations posted from async code run on the main thread during a frame.</summary>
    public sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Engine.MainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                _queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            var count = _queue.Count;
            while (count-- > 0 && _queue.TryDequeue(out var item))
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
