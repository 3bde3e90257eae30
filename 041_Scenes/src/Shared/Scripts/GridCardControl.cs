/*
 * Shows one grid item as a clickable card. Configure stores the view model, fills whichever labels
 * are assigned and clears the highlight, and the read-only properties then expose that item's
 * fields, or null or false before Configure. Clicks on the card button raise Selected, or raise
 * DoubleClicked when they come within 0.3 seconds of unscaled time after the previous click. The
 * highlight changes only through SetSelected, which swaps the image color and bolds the name
 * label.
 */
using System;
using IF.APM.App.Http.Api.Client;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Shared.Scripts
{
    /// <summary>
    /// Clickable card representing a single grid.
    /// </summary>
    public class GridCardControl : MonoBehaviour
    {
        public event Action<GridCardControl> Selected;
        public event Action<GridCardControl> DoubleClicked;

        public TMP_Text GridNameLabel;
        public TMP_Text ScopeBadgeLabel;
        public TMP_Text NodeCountLabel;
        public GameObject LastUsedPill;
        public Button CardButton;

        private GridPickerItemViewModel _grid;
        /// <summary>
        /// Unscaled time of the last click that raised Selected, set back to zero after a double
        /// click.
        /// </summary>
        private float _lastClickTime;
        /// <summary>
        /// Greatest gap in seconds between two clicks for the second click to count as a double
        /// click.
        /// </summary>
        private const float DoubleClickThreshold = 0.3f;

        private Image _cardImage;
        private Color _normalColor;
        private static readonly Color SelectedColor = new Color(0f, 0.8f, 1f, 1f);

        public Guid? GridSecondaryId => _grid?.SecondaryId;
        public Guid? EnvironmentSecondaryId => _grid?.EnvironmentSecondaryId;
        public string GridName => _grid?.Name;
        public string EnvironmentName => _grid?.EnvironmentName;
        public string Description => _grid?.Description;
        public bool ShowBanner => _grid?.ShowBanner ?? false;

        private void Awake()
        {
            if (CardButton != null)
            {
                CardButton.onClick.AddListener(OnCardClicked);
                _cardImage = CardButton.GetComponent<Image>();
                if (_cardImage != null)
                {
                    // The color read here is what SetSelected(false) restores later; without an
                    // Image on the button, SetSelected leaves the color alone.
                    _normalColor = _cardImage.color;
                }
            }
        }

        private void OnDestroy()
        {
            if (CardButton != null)
            {
                CardButton.onClick.RemoveListener(OnCardClicked);
            }
        }

        public void Configure(GridPickerItemViewModel grid, bool isLastUsed)
        {
            _grid = grid;

            if (GridNameLabel != null)
            {
                GridNameLabel.text = grid.Name ?? "";
            }

            if (ScopeBadgeLabel != null)
            {
                ScopeBadgeLabel.text = grid.Scope?.ToString() ?? "";
            }

            if (NodeCountLabel != null)
            {
                // A missing node count shows "0", while the other labels show an empty string for
                // missing values.
                NodeCountLabel.text = grid.NodeCount?.ToString() ?? "0";
            }

            if (LastUsedPill != null)
            {
                LastUsedPill.SetActive(isLastUsed);
            }

            // A newly configured card always starts unselected.
            SetSelected(false);
        }

        public void SetSelected(bool selected)
        {
            if (_cardImage != null)
            {
                _cardImage.color = selected ? SelectedColor : _normalColor;
            }

            if (GridNameLabel != null)
            {
                GridNameLabel.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            }
        }

        private void OnCardClicked()
        {
            float currentTime = Time.unscaledTime;

            // Clicks at 5.00 and 5.20 seconds are 0.2 apart, under 0.3, so the second one raises
            // DoubleClicked; clicks at 5.00 and 5.40 each raise Selected.
            if (currentTime - _lastClickTime < DoubleClickThreshold)
            {
                DoubleClicked?.Invoke(this);
                _lastClickTime = 0; // Reset to prevent triple-click
            }
            else
            {
                Selected?.Invoke(this);
                _lastClickTime = currentTime;
            }
        }
    }
}
