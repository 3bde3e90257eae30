/*
 * Drives a filter panel that lays out one selectable option per trace filter and shows the labels
 * of active filters as sorted, newline-joined text. Prepare turns API facets into candidate
 * filters. SetActiveFilters then places those, plus any saved filters, on the grid through
 * AddFilter, which gets its positions from a stacking layout provider. Option controls call back
 * into SetFilter and IsFilterSet, which read and write the filter set held by the
 * FilterManagerControl and save it on each change. The label list mirrors that set for display and
 * holds each label at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IF.APM.App.Http.Api.Client;
using IF.APM.Dto.Abstractions;
using IF.APM.Dto.Adx.Data;
using IF.Unity.Spatial.Scripts.Map;
using IF.Unity.UI.Binding.Scripts;
using IF.Unity.UI.Binding.Scripts.OneWay;
using IF.Unity.UI.Input.Scripts;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterControl : InteractableControl
    {
        private readonly StackedMapProvider _mapProvider = new StackedMapProvider();
        public GameObject FilterOption;
        public GameObject FilterOptionGridSpace;
        public GameObject FilterOptionGrid;
        public ConsumableFilterCloseControl CloseButton;
        private readonly List<string> _activeFilterLabels = new List<string>();
        private TextOneWayBinding _activeFilterBinding;
        public TMP_Text ActiveFilterContent;
        public FilterManagerControl FiltersManager;

        /// <summary>
        /// The binding is created here, so ClearActiveFilters, AddFilter and SetFilter must not run
        /// before Awake; the layout spacing is set before any position is requested.
        /// </summary>
        protected override void Awake()
        {
            _mapProvider.StackGrowYRate = -0.25f;
            _mapProvider.StackGridRowAndColumnGap = 1f;
            _activeFilterBinding = ActiveFilterContent.Bind();
        }

        public void ClearActiveFilters()
        {
            _activeFilterLabels.Clear();
            _activeFilterBinding.Next(string.Empty);
        }

        public void ClearFiltersOptions()
        {
            foreach (var o in FilterOptionGrid.transform)
                Destroy(((Transform) o).gameObject);

            ClearActiveFilters();
            _mapProvider.Reset();
        }

        public bool AddFilter(IFilter<Span> filter)
        {
            // Any exception from the provider is treated as the map being full: a warning is
            // logged, nothing else changes, and false is returned.
            Vector3 position;
            try
            {
                position = _mapProvider.GetNextAvailablePosition();
            }
            catch (Exception)
            {
                Debug.LogWarning("No space on the map");
                return false;
            }

            // A filter already set in the manager has its label shown at once; the text uses the
            // default string order, so "web" and "api" show as "api" above "web".
            if (IsFilterSet(filter) && !_activeFilterLabels.Contains(filter.Label))
            {
                _activeFilterLabels.Add(filter.Label);
                _activeFilterBinding.Next(string.Join(Environment.NewLine,
                    _activeFilterLabels.OrderBy(l => l)));
            }

            // The option is created under the grid, then moved to the provider's position in the
            // grid's local space. Its Parent and Filter are filled in before its Start runs,
            // because Start reads them.
            var option = Instantiate(FilterOption, FilterOptionGrid.transform.position,
                FilterOptionGrid.transform.rotation, FilterOptionGrid.transform);

            option.transform.localPosition = position;
            var control = option.GetComponent<ConsumableFilterOptionControl>();
            control.OptionGridSpace = FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>();
            control.Parent = this;
            control.Filter = filter;
            control.Text.text = filter.Label;
            return true;
        }

        public override void OnSelect()
        {
            var optionsGridSpaceControl = FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>();
            CloseButton.Show();
            FilterOptionGridSpace.SetActive(true);
            optionsGridSpaceControl.Show();
            this.SetSelected(false);
        }

        public override void OnUnselect()
        {
            var optionsGridSpaceControl = FilterOptionGridSpace.GetComponent<ConsumableFilterOptionGridSpaceControl>();
            optionsGridSpaceControl.Hide();
            FilterOptionGridSpace.SetActive(false);
            CloseButton.Hide();
        }
        
        /// <summary>
        /// Updates, applies and saves the manager's filter set first, then the shown labels.
        /// Setting a label already shown, or clearing one not shown, returns early and leaves the
        /// text unchanged.
        /// </summary>
        public void SetFilter(IFilter<Span> filter, bool set = true)
        {
            FiltersManager.Filters.TraceFilters.SetFilter(filter, set);
            FiltersManager.UpdateFilters();
            FiltersManager.Save();

            if (set)
            {
                if (_activeFilterLabels.Contains(filter.Label)) return;
                _activeFilterLabels.Add(filter.Label);
                _activeFilterBinding.Next(string.Join(Environment.NewLine,
                    _activeFilterLabels.OrderBy(l => l)));
            }
            else
            {
                if (!_activeFilterLabels.Contains(filter.Label)) return;
                _activeFilterLabels.Remove(filter.Label);
                _activeFilterBinding.Next(string.Join(Environment.NewLine,
                    _activeFilterLabels.OrderBy(l => l)));
            }
        }

        public bool IsFilterSet(IFilter<Span> filter)
        {
            return FiltersManager.Filters.TraceFilters.IsFilterSet(filter);
        }

        private readonly List<IFilter<Span>> _prepared = new List<IFilter<Span>>();

        /// <summary>
        /// Turns the facets the API found into the filters offered: host names filter by machine, "stage" by
        /// stage, any other facet by that span tag. The options are laid out by <see cref="SetActiveFilters"/>.
        /// </summary>
        public void Prepare(TraceFilterListViewModel filters)
        {
            // Each call replaces the previous preparation. Null facet or value lists count as
            // empty, and null or empty values are skipped. A stage value that doesn't parse as
            // OperationStage, ignoring case, becomes a tag filter: "stage" with "foo" gives
            // TagFilter Key "stage", Value "foo".
            _prepared.Clear();
            foreach (var facet in filters.Facets ?? new List<FacetViewModel>())
            foreach (var value in (facet.Values ?? new List<FacetValueViewModel>()).Select(v => v.Value).Where(v => !string.IsNullOrEmpty(v)))
            {
                if (facet.Key == "host.name")
                    _prepared.Add(new MachineNameFilter { Value = value, Operator = FilterValueOperators.Equal });
                else if (facet.Key == "stage" && Enum.TryParse(value, true, out OperationStage stage))
                    _prepared.Add(new StageFilter { Value = stage, Operator = FilterValueOperators.Equal });
                else
                    _prepared.Add(new TagFilter { Key = facet.Key, Value = value, Operator = FilterValueOperators.Equal });
            }
        }

        /// <summary>
        /// Lays out one option per prepared filter, then one per saved filter the facets no longer name, so every
        /// saved choice shows as active and can be removed.
        /// </summary>
        public void SetActiveFilters(FilterManagerControl.SpanFilters active)
        {
            // Saved filters come in the order stage, machine name, tag, duration, and those that
            // _prepared.Contains matches are skipped. Options are appended to whatever the grid
            // holds, and AddFilter's result is ignored, so filters that get no position are left
            // out.
            var saved = active.StageFilters.Cast<IFilter<Span>>().Concat(active.MachineNameFilters)
                .Concat(active.TagFilters).Concat(active.DurationFilters);
            foreach (var filter in _prepared.Concat(saved.Where(f => !_prepared.Contains(f))).ToList())
                AddFilter(filter);
        }
    }
}
