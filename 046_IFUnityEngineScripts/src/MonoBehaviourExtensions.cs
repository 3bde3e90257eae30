namespace IF.Unity.Engine.Scripts
{
    using System.Collections.Concurrent;

    using IF.Unity.Engine.Scripts.Logging;

    using Microsoft.Extensions.Logging;
    using UnityEngine;

    public static class MonoBehaviourExtensions
    {
        // We use ConcurrentDictionary so that all threads can use one dictionary efficiently
        private static readonly ConcurrentDictionary<System.Type, Component> Singletons = new ConcurrentDictionary<System.Type, Component>();

        /// <summary>
        /// Throws rather than auto-creating, so a missing LoggerFactoryControl shows up at the
        /// first caller.
        /// </summary>
        public static ILogger GetLogger<T>(this T behaviour) where T : MonoBehaviour
        {
            // Simple: just check a static instance reference
            var loggerFactory =
                behaviour.GetSingleInstanceComponent<LoggerFactoryControl>(dontDestroyOnLoad: true, autoCreate: false);

            if (loggerFactory == null)
            {
                throw new System.InvalidOperationException(
                    "No LoggerFactoryControl found. Ensure a LoggerFactoryControl component exists in the scene before calling GetLogger on " + typeof(T).Name + "."
                );
            }

            return loggerFactory.CreateLogger<T>();
        }

        /// <summary>
        /// The first registration for a type wins; a later call returns early and leaves the name
        /// and scene membership of its object untouched.
        /// </summary>
        public static void RegisterAsSingleInstanceComponent<T>(this MonoBehaviour behaviour, bool dontDestroyOnLoad = true) where T : Component
        {
            var type = typeof(T);

            if (Singletons.TryGetValue(type, out var existing))
                return;

            behaviour.gameObject.name += " (Singleton)";
            if (Application.isPlaying && dontDestroyOnLoad)
                Object.DontDestroyOnLoad(behaviour.gameObject);

            Singletons.AddOrUpdate(
                type,
                k => behaviour,
                (k, c) => behaviour
            );
        }

        /// <param name="includeInactive">The scene search also finds components on inactive objects.</param>
        /// <param name="forceActiveInHierarchy">An instance on an inactive object is activated before it is returned.</param>
        /// <param name="createAsChildIfMissing">A created instance is put under the caller, not at the scene root.</param>
        /// <param name="createInResourcesIfMissing">A created instance comes from the Resources prefab named after the type, where there is one.</param>
        /// <param name="requireInstance">Throws when no instance is found or created.</param>
        /// <param name="logUnavailable">Logs a warning when no instance is found or created (with <paramref name="logErrorIfNull"/>).</param>
        /// <param name="logErrorWhenMissing">Logs an error when no instance is found or created.</param>
        /// <param name="autoCreateIfMissing">Same as <paramref name="autoCreate"/>, where given.</param>
        /// <param name="addInstance">Same as <paramref name="autoCreate"/>, where given.</param>
        public static T GetSingleInstanceComponent<T>(this MonoBehaviour behaviour, bool dontDestroyOnLoad = true, bool autoCreate = true,
            bool includeInactive = false, bool forceActiveInHierarchy = false, bool createAsChildIfMissing = false,
            bool createInResourcesIfMissing = false, bool requireInstance = false, bool logUnavailable = true,
            bool logErrorIfNull = true, bool logErrorWhenMissing = false, bool? autoCreateIfMissing = null, bool? addInstance = null)
            where T : Component
        {
            var found = Find<T>(behaviour, dontDestroyOnLoad, autoCreateIfMissing ?? addInstance ?? autoCreate, includeInactive,
                createAsChildIfMissing, createInResourcesIfMissing);

            if (found == null)
            {
                if (requireInstance)
                    throw new System.InvalidOperationException("No " + typeof(T).Name + " instance is available.");
                if (logErrorWhenMissing)
                    Debug.LogError("No " + typeof(T).Name + " instance is available.");
                else if (logUnavailable && logErrorIfNull)
                    Debug.LogWarning("No " + typeof(T).Name + " instance is available.");
                return null;
            }

            if (forceActiveInHierarchy)
                for (var t = found.transform; t != null && !found.gameObject.activeInHierarchy; t = t.parent)
                    t.gameObject.SetActive(true);

            return found;
        }

        private static T Find<T>(MonoBehaviour behaviour, bool dontDestroyOnLoad, bool autoCreate, bool includeInactive,
            bool createAsChildIfMissing, bool createInResourcesIfMissing) where T : Component
        {
            var type = typeof(T);

            // A destroyed Unity object compares equal to null, so a cached entry can outlive its
            // component and is dropped here.
            if (Singletons.TryGetValue(type, out var existing))
            {
                if (existing != null) return (T)existing;

                // Cached entry is stale, remove it
                Singletons.TryRemove(type, out _);
            }

            // Falls back to a scene search, which caches whatever it finds even if it was never
            // registered.
            var existingInScene = Object.FindFirstObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
            if (existingInScene != null)
            {
                Singletons.TryAdd(type, existingInScene);
                return existingInScene;
            }

            // Create if missing and allowed
            if (!autoCreate) return null;

            // Created objects carry the same " (Singleton)" suffix as registered ones, so both are
            // recognisable in the hierarchy.
            var prefab = createInResourcesIfMissing ? Resources.Load<GameObject>(typeof(T).Name) : null;
            var gameObject = prefab != null ? Object.Instantiate(prefab) : new GameObject();
            gameObject.name = typeof(T).Name + " (Singleton)";

            if (createAsChildIfMissing && behaviour != null)
                gameObject.transform.SetParent(behaviour.transform, false);
            else if (Application.isPlaying && dontDestroyOnLoad)
                Object.DontDestroyOnLoad(gameObject);

            var component = gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();

            Singletons.AddOrUpdate(
                type,
                k => component,
                (k, c) => component
            );

            return component;
        }
    }
}
