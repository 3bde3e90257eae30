/*
 * Rebinds from scratch on each call. It first detaches every Source and every options provider
 * this binder supplied. It then scans all MonoBehaviours, inactive ones included, and attaches
 * each behaviour that supplies a value or choices to the descriptor with the same key, matched
 * without regard to case.
 */
using System;
using UnityEngine;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// Connects the registry's declarations, by key, to the behaviours in
    /// the scene that hold a value or supply a dropdown's choices.
    /// </summary>
    public sealed class PreferenceSourceBinder
    {
        public Result Bind(PreferenceRegistry registry, bool warnOnUnmatched = true)
        {
            var result = new Result();
            if (registry == null) return result;

            // A source bound by an earlier call may be gone, and a
            // descriptor answers its Source before anything else.
            var all = registry.All;
            for (int i = 0; i < all.Count; i++)
            {
                all[i].Source = null;
                // Only providers this binder set are cleared; an OptionsProvider the caller
                // assigned is left in place.
                if (all[i].OptionsBound)
                {
                    all[i].OptionsProvider = null;
                    all[i].OptionsBound = false;
                }
            }

            // FindObjectsSortMode.None gives no order, so when two behaviours share a key the one
            // visited last wins, yet both are counted in Values.
            var mono = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < mono.Length; i++)
            {
                if (mono[i] is IExternalPreferenceSource source)
                {
                    if (registry.TryGet(source.Key, out var descriptor))
                    {
                        descriptor.Source = source;
                        result.Values++;
                    }
                    else
                    {
                        result.Unmatched++;
                        if (warnOnUnmatched)
                            Debug.LogWarning($"[PreferenceSourceBinder] '{source.Key}' supplies a preference that no descriptor declares, so nothing will draw it.");
                    }
                }

                // A behaviour can be both kinds of source. An options source with no matching key
                // is neither counted as Unmatched nor warned about.
                if (mono[i] is IPreferenceOptionsSource options
                    && registry.TryGet(options.Key, out var target))
                {
                    target.OptionsProvider = options.Options;
                    target.OptionsBound = true;
                    result.Options++;
                }
            }

            return result;
        }

        /// <summary>
        /// Counts from one Bind call; a null registry returns all zeros.
        /// </summary>
        public struct Result
        {
            public int Values { get; internal set; }
            public int Options { get; internal set; }
            public int Unmatched { get; internal set; }
        }
    }
}
