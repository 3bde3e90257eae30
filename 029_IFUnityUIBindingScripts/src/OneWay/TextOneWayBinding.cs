/*
 * One-way text bindings: the generic one writes strings to any MonoBehaviour implementing
 * ITMP_TextAlias, and the other writes directly to a TMP_Text.
 */
using UnityEngine;

namespace IF.Unity.UI.Binding.Scripts.OneWay
{
    public class TextOneWayBinding<T> : OneWayBinding<string, T> where T : MonoBehaviour, ITMP_TextAlias
    {
        private T _text;
        public override T Target => _text;

        public override void Bind(T element)
        {
            _text = element;
        }

        /// <summary>
        /// Bind must have run first, or _text is null.
        /// </summary>
        public override void Next(string content)
        {
            _text.text = content;
        }
    }
    
    public class TextOneWayBinding : OneWayBinding<string, TMPro.TMP_Text>
    {
        private TMPro.TMP_Text _text;
        public override TMPro.TMP_Text Target => _text;

        public override void Bind(TMPro.TMP_Text element)
        {
            _text = element;
        }

        /// <summary>
        /// Bind must have run first, or _text is null.
        /// </summary>
        public override void Next(string content)
        {
            _text.text = content;
        }
    }
}
