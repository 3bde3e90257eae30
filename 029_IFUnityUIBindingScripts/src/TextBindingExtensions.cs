/*
 * Extensions that return a one-way text binding already attached to its element, with the overload
 * picked by the receiver's type.
 */
using IF.Unity.UI.Binding.Scripts.OneWay;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.Binding.Scripts
{
    public static class TextBindingExtensions
    {
        // Generic: accepts any MonoBehaviour exposing a `text` property via ITMP_TextAlias
        public static TextOneWayBinding<T> Bind<T>(this T text) where T : MonoBehaviour, ITMP_TextAlias
        {
            // Components implementing ITMP_TextAlias, such as TMP_TextForwarder, resolve to this
            // overload.
            TextOneWayBinding<T> binding = new TextOneWayBinding<T>();
            binding.Bind(text);
            return binding;
        }

        // Non-generic: accepts any TMP_Text
        public static TextOneWayBinding Bind(this TMP_Text text)
        {
            // A plain TMP_Text resolves here.
            TextOneWayBinding binding = new TextOneWayBinding();
            binding.Bind(text);
            return binding;
        }
    }
}
