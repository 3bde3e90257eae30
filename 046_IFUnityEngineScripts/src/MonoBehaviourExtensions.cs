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

        public static T GetSingleInstanceComponent<T>(this MonoBehaviour behaviour, bool dontDestroyOnLoad = true, bool autoCreate = true) where T : Component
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
            var existingInScene = Object.FindFirstObjectByType<T>();
            if (existingInScene != null)
            {
                Singletons.TryAdd(type, existingInScene);
                return existingInScene;
            }

            // Create if missing and allowed
            if (!autoCreate) return null;

            // Created objects carry the same " (Singleton)" suffix as registered ones, so both are
            // recognisable in the hierarchy.
            var gameObject = new GameObject { name = typeof(T).Name + " (Singleton)" };

            if (Application.isPlaying && dontDestroyOnLoad)
                Object.DontDestroyOnLoad(gameObject);

            var component = gameObject.AddComponent<T>();

            Singletons.AddOrUpdate(
                type,
                k => component,
                (k, c) => component
            );

            return component;
        }
    }
}
