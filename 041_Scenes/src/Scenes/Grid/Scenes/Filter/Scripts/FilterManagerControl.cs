/*
 * Keeps the user's filter choices for each grid, keyed by the grid's secondary id, in an encrypted
 * "filters.json" file. It also holds composite span and log applicators built from the current
 * grid's choices. Callers edit the lists through the nested SpanFilters and LogMessageFilters,
 * then call Save and UpdateFilters. UpdateFilters rebuilds both applicators and announces the
 * change through both the observable and the event. OnEnable must run before Filters or
 * UpdateFilters, since both read the API client provider it resolves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using IF.Unity.APM.API.Scripts;
using IF.Unity.APM.App;
using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using UnityEngine;
using Log = IF.APM.Dto.Adx.Data.Log;
using Span = IF.APM.Dto.Adx.Data.Span;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    using Log = IF.APM.Dto.Adx.Data.Log;
    public class FilterManagerControl : EncryptedFileControl<ConcurrentDictionary<Guid, FilterManagerControl.ConsumableFilters>>
    {
        /// <summary>
        /// A BehaviorSubject replays its latest value to each new subscriber. Before the first
        /// update that value is null; afterwards it is Noop.Instance.
        /// </summary>
        private readonly BehaviorSubject<Noop> _filtersUpdated = new(null);

        /// <summary>
        /// Lets only one rebuild at a time assign the two applicators.
        /// </summary>
        private readonly object _syncRoot = new();

        /// <summary>
        /// Replaced with a new instance on every UpdateFilters, so anyone holding an older
        /// reference keeps filtering with the old set.
        /// </summary>
        public FilterApplicator<Span> SpanFilterApplicator = new();

        public FilterApplicator<Log> LogFilterApplicator = new();

        private ApiClientProviderControl _apiClientProvider;

        public IObservable<Noop> FiltersUpdated => _filtersUpdated;

        public event EventHandler<Noop> OnFiltersUpdated;

        protected override void OnEnable()
        {
            base.OnEnable();

            _apiClientProvider = this.GetSingleInstanceComponent<ApiClientProviderControl>();

            _filtersUpdated.DisposeWith(this);

            // Forwards the observable to the .NET event. Because the subject replays, this
            // subscription fires once right away with the current value.
            _filtersUpdated
                .Subscribe(filters =>
                {
                    OnFiltersUpdated?.Invoke(this, filters);
                    return;
                })
                .DisposeWith(this);
        }

        /// <summary>
        /// With no resource affinity configured, this returns a new empty object that is not
        /// stored, so edits to it are lost. Otherwise GetOrAdd returns the grid's entry, creating
        /// and storing an empty one on first access, so even a read can add a dictionary entry.
        /// </summary>
        public ConsumableFilters Filters
        {
            get
            {
                if (!_apiClientProvider.ResourceAffinityProvider.IsConfigured)
                {
                    return new ConsumableFilters();
                }

                IF.Unity.APM.ResourceAffinity.Scripts.ResourceAffinityConfiguration affinityForGrid = _apiClientProvider.ResourceAffinityProvider.Value;
                return Value.GetOrAdd(affinityForGrid.GridSecondaryId.Value,
                    (Guid guid) => new ConsumableFilters());
            }
        }

        [HideInInspector]
        public bool IsConfigured => Filters != null;

        protected override string FileName => "filters.json";

        /// <summary>
        /// Rebuilds the applicators right after the file is read, so they reflect the stored
        /// choices and subscribers hear about it.
        /// </summary>
        protected override void Load()
        {
            base.Load();
            UpdateFilters();
        }

        /// <summary>
        /// Where copies list contents into the new applicator with AddRange. Later edits to the
        /// lists therefore do not reach filtering until the next call here.
        /// </summary>
        public void UpdateFilters()
        {
            lock (_syncRoot)
            {
                SpanFilterApplicator = new FilterApplicator<Span>().Where(Filters.TraceFilters.DurationFilters)
                    .Where(Filters.TraceFilters.MachineNameFilters)
                    .Where(Filters.TraceFilters.StageFilters)
                    .Where(Filters.TraceFilters.TagFilters);
                // Only the log-level list feeds the log applicator.
                LogFilterApplicator = new FilterApplicator<Log>().Where(Filters.LogFilters.LogLevelFilters);
            }

            // Raised after the lock is released, so handlers run outside it.
            _filtersUpdated.OnNext(Noop.Instance);
        }

        /// <summary>
        /// Trace and log choices for a single grid, stored as public fields.
        /// </summary>
        public class ConsumableFilters
        {
            public SpanFilters TraceFilters = new();

            public LogMessageFilters LogFilters = new();
        }


        public abstract class MessageFilters
        {
            /// <summary>
            /// Lookup uses the filters' Equals. Setting replaces an equal entry in place (keeping
            /// its position and avoiding duplicates) or else appends. Unsetting removes the first
            /// equal entry and does nothing if none exists. Example: setting a DurationFilter equal
            /// to one at index 2 overwrites index 2.
            /// </summary>
            protected void SetFilterHelper<TFilter>(List<TFilter> filters, TFilter filter, bool set)
            {
                lock (filters)
                {
                    int index = filters.FindIndex(f => f.Equals(filter));

                    if (set)
                    {
                        if (index != -1)
                        {
                            filters[index] = filter;
                        }
                        else
                        {
                            filters.Add(filter);
                        }
                    }
                    else
                    {
                        if (index != -1)
                        {
                            filters.RemoveAt(index);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the list without taking the lock that SetFilterHelper uses.
            /// </summary>
            protected bool IsFilterSetHelper<TFilter>(List<TFilter> filters, TFilter filter)
            {
                return filters.FindIndex(f => f.Equals(filter)) != -1;
            }
        }

        public class SpanFilters : MessageFilters
        {
            public List<DurationFilter> DurationFilters = new();

            public List<MachineNameFilter> MachineNameFilters = new();

            public List<StageFilter> StageFilters = new();

            public List<TagFilter> TagFilters = new();

            public bool Any()
            {
                return DurationFilters.Any() || MachineNameFilters.Any() || StageFilters.Any() ||
                       TagFilters.Any();
            }

            /// <summary>
            /// Picks the list by the filter's runtime type. Types not listed are ignored, and set
            /// false removes instead of adding.
            /// </summary>
            public void SetFilter(IFilter<Span> filter, bool set = true)
            {
                switch (filter)
                {
                    case StageFilter stageFilter:
                        SetFilterHelper(StageFilters, stageFilter, set);
                        break;
                    case MachineNameFilter machineNameFilter:
                        SetFilterHelper(MachineNameFilters, machineNameFilter, set);
                        break;
                    case TagFilter tagFilter:
                        SetFilterHelper(TagFilters, tagFilter, set);
                        break;
                    case DurationFilter durationFilter:
                        SetFilterHelper(DurationFilters, durationFilter, set);
                        break;
                }
            }

            /// <summary>
            /// Returns false for filter types this class does not store.
            /// </summary>
            public bool IsFilterSet(IFilter<Span> filter)
            {
                switch (filter)
                {
                    case StageFilter stageFilter:
                        return IsFilterSetHelper(StageFilters, stageFilter);
                    case MachineNameFilter machineNameFilter:
                        return IsFilterSetHelper(MachineNameFilters, machineNameFilter);
                    case TagFilter tagFilter:
                        return IsFilterSetHelper(TagFilters, tagFilter);
                    case DurationFilter durationFilter:
                        return IsFilterSetHelper(DurationFilters, durationFilter);
                }

                return false;
            }

            /// <summary>
            /// Only empties the lists; persisting and rebuilding the applicators are left to the
            /// caller.
            /// </summary>
            public void Clear()
            {
                StageFilters.Clear();
                MachineNameFilters.Clear();
                TagFilters.Clear();
                DurationFilters.Clear();
            }
        }

        public class LogMessageFilters : MessageFilters
        {
            public List<MachineNameFilter> MachineNameFilters = new();

            public List<LogLevelFilter> LogLevelFilters = new();


            public bool Any()
            {
                return MachineNameFilters.Any() || LogLevelFilters.Any();
            }

            /// <summary>
            /// MachineNameFilter implements both filter interfaces, so it is accepted here as well
            /// as for spans.
            /// </summary>
            public void SetFilter(IFilter<Log> filter, bool set = true)
            {
                switch (filter)
                {
                    case LogLevelFilter logLevelFilter:
                        SetFilterHelper(LogLevelFilters, logLevelFilter, set);
                        break;
                    case MachineNameFilter logNameFilter:
                        SetFilterHelper(MachineNameFilters, logNameFilter, set);
                        break;
                }
            }

            public bool IsFilterSet(IFilter<Log> filter)
            {
                switch (filter)
                {
                    case LogLevelFilter logLevelFilter:
                        return IsFilterSetHelper(LogLevelFilters, logLevelFilter);
                    case MachineNameFilter machineNameFilter:
                        return IsFilterSetHelper(MachineNameFilters, machineNameFilter);
                }

                return false;
            }

            public void Clear()
            {
                LogLevelFilters.Clear();
                MachineNameFilters.Clear();
            }
        }
    }
}
