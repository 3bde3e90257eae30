/*
 * Cycles the attached text component through random entries of Tips. A new tip appears once more
 * than SecondsBetweenTooltips seconds of frame time have built up. Awake shows a first tip at once
 * if the list is not empty, and each SetToolTip call resets the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.Tooltip.Scripts
{
    [RequireComponent(typeof(TMP_Text))]
    public class ToolTipControl : MonoBehaviour
    {
        public List<string> Tips = new List<string>();
        [Range(5, 30)]
        public int SecondsBetweenTooltips = 10;

        /// <summary>
        /// The value -1 means no tip has been shown yet, so the first draw accepts any index.
        /// </summary>
        private int _lastIndex = -1;
        private float _timeSinceLastTooltip;

        private void Awake()
        {
            if (!Tips.Any())
            {
                return;
            }

            SetToolTip();
        }

        private void Update()
        {
            _timeSinceLastTooltip += Time.deltaTime;
            if (_timeSinceLastTooltip > SecondsBetweenTooltips)
            {
                SetToolTip();
            }
        }

        private void SetToolTip()
        {
            // With an empty list, only the timer restarts, so the list is checked again after
            // another interval.
            if (Tips.Count == 0)
            {
                _timeSinceLastTooltip = 0;
                return;
            }

            var text = GetComponent<TMP_Text>();

            var rnd = new System.Random(Guid.NewGuid().GetHashCode());
            int indexToTry;
            // The index is redrawn until it differs from the last one, so a tip never shows twice
            // in a row. With a single tip, the loop runs once and that tip repeats.
            do
            {
                indexToTry = rnd.Next(0, Tips.Count);
            } while (indexToTry == _lastIndex && Tips.Count > 1);

            text.text = Tips[indexToTry];

            _lastIndex = indexToTry;
            _timeSinceLastTooltip = 0;
        }
    }
}
