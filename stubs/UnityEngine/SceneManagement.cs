// Stand-in for the Unity engine: SceneManager loading scenes by path (single and additive, async with progress)
// from the builders the start registers, and AsyncOperation.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action _perform;
        private int _frames;
        private bool _allow = true;

        internal AsyncOperation(Action perform, int headStart = 0) { _perform = perform; _frames = headStart; }
        protected AsyncOperation() { }

        public float progress { get; private set; }
        public bool isDone { get; private set; }
        public int priority { get; set; }
        public bool allowSceneActivation
        {
            get => _allow;
            set => _allow = value;
        }
        public event Action<AsyncOperation> completed;

        /// <summary>Loading takes a few frames: progress climbs to 0.9, then the scene activates when allowed.</summary>
        internal void Advance()
        {
            if (isDone) return;
            _frames++;
            // With no head start, progress reads 0.3, 0.6 and then 0.9 on the third call, when the
            // load runs; Unity's progress follows the real load instead.
            progress = Math.Min(0.9f, _frames * 0.3f);
            if (progress < 0.9f || !_allow) return;
            _perform?.Invoke();
            _perform = null;
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData Data;
        internal Scene(SceneData data) { Data = data; }

        public string name => Data?.Name;
        public string path => Data?.Path;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.IsLoaded ?? false;
        public int handle => Data?.Handle ?? 0;
        public int rootCount => Data?.Roots.Count ?? 0;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data?.Roots.Where(g => !Object.IsDead(g)).ToArray() ?? Array.Empty<GameObject>();
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public bool Equals(Scene other) => Data == other.Data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.Data == b.Data;
        public static bool operator !=(Scene a, Scene b) => a.Data != b.Data;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Engine.Loaded.Count;
        public static int sceneCountInBuildSettings => Engine.ScenePaths.Count();

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.Data == null || !scene.Data.IsLoaded) return false;
            Engine.SetActive(scene.Data);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(Engine.Loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(Engine.Loaded.FirstOrDefault(s => s.Name == name));
        public static Scene GetSceneByPath(string path) => new Scene(Engine.Loaded.FirstOrDefault(s => s.Path == path));
        public static Scene GetSceneByBuildIndex(int index) => new Scene(Engine.Loaded.FirstOrDefault(s => s.BuildIndex == index));

        public static Scene CreateScene(string name)
        {
            var data = new SceneData { Name = name, Path = "" };
            Engine.Loaded.Add(data);
            return new Scene(data);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.MoveToScene(scene.Data);

        /// <summary>As in the engine, the load takes place at the start of the next frame.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!Engine.HasScene(sceneName)) { LoadSceneAsync(sceneName, mode); return; }
            Engine.SceneOperations.Add(new AsyncOperation(() => Engine.PerformLoad(sceneName, mode), 3));
        }
        public static void LoadScene(int buildIndex) => LoadScene(Engine.ScenePaths.ElementAt(buildIndex));

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation(() => Engine.PerformLoad(sceneName, mode));
            Engine.SceneOperations.Add(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName).IsValid() ? GetSceneByName(sceneName) : GetSceneByPath(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.Data == null) return null;
            var op = new AsyncOperation(() => Engine.Unload(scene.Data));
            Engine.SceneOperations.Add(op);
            return op;
        }

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
        internal static void RaiseActiveChanged(Scene a, Scene b) => activeSceneChanged?.Invoke(a, b);
    }
}
