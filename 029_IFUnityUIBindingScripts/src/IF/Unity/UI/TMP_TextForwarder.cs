using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI
{
    /// <summary>
    /// An ITMP_TextAlias-implementer that forwards Text to N TMP_Text instances.
    /// Not necessary in favor of setting target, but useful for having multiple target labels.
    /// </summary>
    public class TMP_TextForwarder : MonoBehaviour, Binding.Scripts.ITMP_TextAlias
    {
        /// <summary>
        /// Must be assigned before text is set; an empty list makes a set do nothing.
        /// </summary>
        public List<TMPro.TMP_Text> Targets;

        public string text
        {
            // Write-only alias: with several targets there is no single value to return.
            get => throw new NotSupportedException("Forwarders should not be used to retrieve text values");
            set
            {
                foreach (var target in Targets)
                {
                    target.text = value;
                }
            }
        }
    }
}
