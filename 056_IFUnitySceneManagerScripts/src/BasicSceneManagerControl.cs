using System.Collections;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IF.Unity.SceneManager.Scripts
{
    using SceneManager = UnityEngine.SceneManagement.SceneManager;

    /// <summary>
    /// Moves between scenes: queued loads go through the loading scene, which shows <see cref="Progress"/>; a load of
    /// the sign-in scene from elsewhere remembers where to return after sign-in.
    /// </summary>
    public class BasicSceneManagerControl : StrictMonoBehaviour
    {
        public const string LoadingScenePath = "Scenes/Loading";
        public const string SignInScenePath = "Scenes/Login";

        private string _returnScene;
        private Coroutine _queued;

        /// <summary>Progress of the queued load, 0 to 1.</summary>
        public float Progress { get; private set; }

        /// <summary>True while the sign-in scene was opened from another scene that waits for the user.</summary>
        public bool IsSignInPending => _returnScene != null;

        protected override void Awake()
        {
            base.Awake();
            this.RegisterAsSingleInstanceComponent<BasicSceneManagerControl>(dontDestroyOnLoad: true);
        }

        /// <summary>Shows the loading scene, then loads the scene; a later call replaces one still waiting.</summary>
        public void QueueScene(string scenePath, bool additive = false)
        {
            if (_queued != null) StopCoroutine(_queued);
            _queued = StartCoroutine(LoadThroughLoadingScene(scenePath, additive ? LoadSceneMode.Additive : LoadSceneMode.Single));
        }

        private IEnumerator LoadThroughLoadingScene(string scenePath, LoadSceneMode mode)
        {
            Progress = 0f;
            Remember(scenePath);
            yield return SceneManager.LoadSceneAsync(LoadingScenePath, mode);

            var load = SceneManager.LoadSceneAsync(scenePath, mode);
            while (load != null && !load.isDone)
            {
                Progress = load.progress;
                yield return null;
            }

            Progress = 1f;
            if (mode == LoadSceneMode.Additive) SceneManager.UnloadSceneAsync(LoadingScenePath);
            _queued = null;
        }

        /// <summary>Loads the scene directly, without the loading scene.</summary>
        public void LoadScene(string scenePath)
        {
            Remember(scenePath);
            SceneManager.LoadScene(scenePath);
        }

        /// <summary>Loads the current scene again.</summary>
        public void Reload()
        {
            QueueScene(SceneManager.GetActiveScene().path);
        }

        /// <summary>The scene to return to after sign-in, once; null when sign-in was not asked for elsewhere.</summary>
        public string ConsumeReturnScene()
        {
            var scene = _returnScene;
            _returnScene = null;
            return scene;
        }

        private void Remember(string target)
        {
            var current = SceneManager.GetActiveScene().path;
            if (target == SignInScenePath && current != SignInScenePath && current != LoadingScenePath && !string.IsNullOrEmpty(current))
                _returnScene = current;
        }
    }
}
