using System;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.UI.Preferences.Scripts
{
    /// <summary>
    /// The row prefabs the preferences window draws with: each claims one <see cref="PreferenceControlKind"/>,
    /// and the first in the list that claims a kind draws it.
    /// </summary>
    [Serializable]
    public class PreferenceControlPrefabs
    {
        public List<PreferenceControlBinding> Rows = new List<PreferenceControlBinding>();

        public PreferenceControlBinding For(PreferenceControlKind kind) => Rows.FirstOrDefault(r => r != null && r.Kind == kind);

        /// <summary>The kinds no prefab claims.</summary>
        public IReadOnlyList<string> Missing() => Kinds().Where(k => For(k) == null).Select(k => k.ToString()).ToList();

        /// <summary>The kinds more than one prefab claims.</summary>
        public IReadOnlyList<string> Ambiguous()
            => Kinds().Where(k => Rows.Count(r => r != null && r.Kind == k) > 1).Select(k => k.ToString()).ToList();

        private static IEnumerable<PreferenceControlKind> Kinds() => (PreferenceControlKind[])Enum.GetValues(typeof(PreferenceControlKind));
    }
}
