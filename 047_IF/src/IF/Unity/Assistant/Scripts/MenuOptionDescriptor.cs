using System;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// One option a <see cref="MenuContextProviderControl"/> exposes to the radial menu.
    /// Declared as a serialized entry in the adorning component's inspector list.
    /// </summary>
    [Serializable]
    public sealed class MenuOptionDescriptor
    {
        [Tooltip("Short label shown on the radial slice (≈ 1-3 words).")]
        public string Label;

        [Tooltip("Optional unique key. If empty, derived from Label by slugify.")]
        public string Key;

        [Tooltip("Optional icon for the radial slice.")]
        public Sprite Icon;

        /// <summary>
        /// Makes the inspector field two to six lines tall.
        /// </summary>
        [TextArea(2, 6)]
        [Tooltip("Utterance forwarded to the assistant. Reads as if the user spoke it.")]
        public string Utterance;

        /// <summary>
        /// Left empty, the option is top level. When set, it must match the key of another option
        /// in the same provider.
        /// </summary>
        [Tooltip("Optional parent key. When set, this option is registered as a sub-option under the named parent option from the same provider.")]
        public string ParentKey;
    }
}
