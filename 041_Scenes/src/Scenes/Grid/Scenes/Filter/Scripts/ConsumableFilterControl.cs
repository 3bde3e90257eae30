/*
 * Drives a filter panel. AddFilter places one option object per filter at the next free slot of a
 * stacked map and links it back to this control. SetFilter writes include and exclude choices into
 * FiltersManager's trace filters, then updates and saves them. The control keeps its own list of
 * active labels, published sorted and newline-joined to a bound text field. Selecting the panel
 * shows the close button and option grid space, and unselecting hides them. Awake must run before
 * AddFilter, SetFilter or ClearActiveFilters, because it creates the binding they push text to.
 */
using System.Collections.Generic;
using System.Linq;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Spacial.Scripts.Map;
using IF.Unity.UI.Binding.Scripts.OneWay;
using IF.Unity.UI.Input.Scripts;
using TMPro;
using UnityEngine;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterControl : InteractableControl
    {
        public GameObject FilterOption;
        public GameObject FilterOptionGridSpace;
        public GameObject FilterOptionGrid;
        public ConsumableFilterCloseControl CloseButton;
        public TMP_Text ActiveFilterContent;
        public FilterManagerControl FiltersManager;

        /// <summary>
        /// Supplies local positions for option objects; ClearFiltersOptions resets it after
        /// destroying the options, so later AddFilter calls lay out a fresh grid.
        /// </summary>
        private readonly StackedMapProvider _mapProvider = new();
        /// <summary>
        /// The Contains check before each Add keeps one entry per label.
        /// </summary>
        private readonly List<string> _activeFilterLabels = new();
        private TextOneWayBinding _activeFilterBinding;

        protected override void Awake()
        {
            _mapProvider.StackGrowYRate = -0.25f;
            _mapProvider.StackGridRowAndColumnGap = 1;
            _activeFilterBinding = ActiveFilterContent.Bind();
        }

        protected override void Update()
        {
        }

        public void ClearActiveFilters()
        {
            _activeFilterLabels.Clear();
            // Pushing an empty string clears the displayed text along with the list.
            _activeFilterBinding.Next(string.Empty);
        }

        public void ClearFiltersOptions()
        {
            foreach (Transform filterOption in FilterOptionGrid.transform)
            {
                // Unity's Destroy takes effect after the current frame's update, so the children
                // still exist until then.
                Destroy(filterOption.gameObject);
            }

            ClearActiveFilters();

            _mapProvider.Reset();
        }

        /// <summary>
        /// Adds an attribute filter to the options grid and loads it on the map.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns>true if it loaded correctly, false if there is no room to load the filter</returns>
        public bool AddFilter(IFilter<Span> filter)
        {
            Vector3 mapPosition;

            try
            {
                // Any exception from the provider is treated as a full map: the method returns
                // false before changing labels or instantiating anything.
                mapPosition = _mapProvider.GetNextAvailablePosition();
            }
            catch (System.Exception)
            {
                Debug.LogWarning($"No space on the map");
                return false;
            }

            // Only filters FiltersManager already reports as set are shown as active, each label
            // once.
            if (IsFilterSet(filter) && !_activeFilterLabels.Contains(filter.Label))
            {
                _activeFilterLabels.Add(filter.Label);
                _activeFilterBinding.Next(string.Join(System.Environment.NewLine, _activeFilterLabels.OrderBy(l => l)));
            }

            var shift = mapPosition;
            var filterOptionGameObject = Instantiate(FilterOption,
                FilterOptionGrid.transform.position,
                FilterOptionGrid.transform.rotation, FilterOptionGrid.transform);
            // The map position becomes the option's offset inside the grid.
            filterOptionGameObject.transform.localPosition = shift;

            // These assignments happen before the option's Start runs, which Unity calls later.
            // Start reads Parent and Filter to pick which button to show.
            var filterOptionComponent = filterOptionGameObject.GetComponent<ConsumableFilterOptionControl>();
            filterOptionComponent.OptionGridSpace = FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>();
            filterOptionComponent.Parent = this;
            filterOptionComponent.Filter = filter;
            filterOptionComponent.Text.text = filter.Label;

            return true;
        }

        public override void OnSelect()
        {
            var filterGridSpaceControl = FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>();

            CloseButton.Show();

            FilterOptionGridSpace.SetActive(true);
            filterGridSpaceControl.Show();

            this.SetSelected(false);
        }

        public override void OnUnselect()
        {
            var filterGridSpaceControl = FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>();

            filterGridSpaceControl.Hide();
            FilterOptionGridSpace.SetActive(false);

            CloseButton.Hide();
        }

        public void SetFilter(IFilter<Span> filter, bool set = true)
        {
            // The order is: change the trace filters, apply them, then persist them. The label
            // list is updated afterwards whatever its prior state.
            FiltersManager.Filters.TraceFilters.SetFilter(filter, set);
            FiltersManager.UpdateFilters();
            FiltersManager.Save();

            if (set)
            {
                // For example, setting "A" while the list holds "B" shows "A\nB"; setting "A"
                // again returns here without republishing.
                if (_activeFilterLabels.Contains(filter.Label))
                    return;

                _activeFilterLabels.Add(filter.Label);
                _activeFilterBinding.Next(string.Join(System.Environment.NewLine, _activeFilterLabels.OrderBy(l => l)));
            }
            else
            {
                if (!_activeFilterLabels.Contains(filter.Label))
                    return;

                _activeFilterLabels.Remove(filter.Label);
                _activeFilterBinding.Next(string.Join(System.Environment.NewLine, _activeFilterLabels.OrderBy(l => l)));
            }
        }

        /// <summary>
        /// This reads FiltersManager, not the label list, so the two can disagree if filters change
        /// elsewhere.
        /// </summary>
        public bool IsFilterSet(IFilter<Span> filter)
        {
            return FiltersManager.Filters.TraceFilters.IsFilterSet(filter);
        }
    }
}
