using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.APM.ResourceAffinity.Scripts
{
    /// <summary>
    /// Controls resource affinity by providing control over the resource-affinity.json file.
    /// </summary>
    public class ResourceAffinityProviderControl : EncryptedFileControl<ResourceAffinityConfiguration>
    {
        /// <summary>
        /// A null id and Guid.Empty both count as unset, so this is true only when a loaded value
        /// holds two non-empty ids.
        /// </summary>
        [HideInInspector]
        public bool IsConfigured =>
            this.Value != null
            && (this.Value.EnvironmentSecondaryId ?? System.Guid.Empty) != System.Guid.Empty
            && (this.Value.GridSecondaryId ?? System.Guid.Empty) != System.Guid.Empty;

        protected override string FileName => "resource-affinity.json";

        protected override void Awake()
        {
            base.Awake();
            // The subject is tied to this component's lifetime here in Awake, so it is disposed
            // even if Start never runs.
            this._affinityChanged.DisposeWith(this);
        }

        protected override void Start()
        {
            base.Start();

            // The BehaviorSubject replays its latest value on subscribe, so OnAffinityChanged
            // fires once at Start, with null if nothing has changed yet.
            this._affinityChanged
                .Subscribe(config =>
                {
                    // Emit UnityEvent.
                    this.OnAffinityChanged.Invoke(config);
                })
                .DisposeWith(this);
        }

        /// <summary>
        /// Invalidate all configured values related to the environment, that should not be retained following a change in environment configuration.
        /// </summary>
        /// <remarks>Both environment and grid secondary identifiers are invalidated.</remarks>
        public void InvalidateEnvironment()
        {
            // These methods dereference Value without a null check, so a configuration must
            // already be loaded before they are called.
            this.Value.EnvironmentSecondaryId = Guid.Empty;
            this.Value.GridSecondaryId = Guid.Empty;
            // Description and banner describe the old grid, so they are cleared along with its id
            // to keep a stale name from showing.
            this.ClearGridPresentation();
            // Saving comes before notifying, so listeners that reread the file see the new values.
            this.Save();

            this._affinityChanged.OnNext(this.Value);
        }

        /// <summary>
        /// Invalidate all configured values related to the current grid, that should not be retained following a change in grid configuration.
        /// </summary>
        /// <remarks>Only grid secondary identifier is removed; the environment is maintained.</remarks>
        public void InvalidateGrid()
        {
            // The environment id is kept, so only the grid part needs choosing again.
            this.Value.GridSecondaryId = Guid.Empty;
            this.ClearGridPresentation();
            this.Save();

            this._affinityChanged.OnNext(this.Value);
        }

        /// <summary>
        /// Sets both environment and grid secondary identifiers, and optionally, a grid description and banner preference.
        /// </summary>
        /// <remarks>
        /// This method provides a simple way for flows to set both identifiers and optional values if necessary in a single method call.
        /// </remarks>
        /// <param name="environmentSecondaryId">The environment secondary identifier to set.</param>
        /// <param name="gridSecondaryId">The grid secondary identifier to set.</param>
        /// <param name="gridDescription">The optionally supplied grid description to set.</param>
        /// <param name="gridShowBanner">If set to true, <paramref name="gridDescription"/> should be shown as a banner if there is no room on the screen for the full description.</param>
        public void SetAllIds(Guid environmentSecondaryId, Guid gridSecondaryId, string gridDescription = null, bool gridShowBanner = false)
        {
            this.Value.EnvironmentSecondaryId = environmentSecondaryId;
            this.Value.GridSecondaryId = gridSecondaryId;
            // A null description is stored as given, which replaces any earlier description.
            this.Value.GridDescription = gridDescription;
            this.Value.GridShowBanner = gridShowBanner;
            this.Save();

            // The same configuration instance is emitted every time, so listeners that keep it see
            // later changes too.
            this._affinityChanged.OnNext(this.Value);
        }

        #region Private

        private void ClearGridPresentation()
        {
            this.Value.GridDescription = null;
            this.Value.GridShowBanner = false;
        }

        /// <summary>
        /// Seeded with null, which stands for "no change announced yet" and not for an empty
        /// configuration.
        /// </summary>
        private readonly System.Reactive.Subjects.BehaviorSubject<ResourceAffinityConfiguration> _affinityChanged = new System.Reactive.Subjects.BehaviorSubject<ResourceAffinityConfiguration>(null);

        #endregion Private

        #region Events

        /// <summary>
        /// An event indicating that the configured affinity value has been changed.
        /// </summary>
        [System.Serializable]
        public class AffinityChangedEvent : UnityEvent<ResourceAffinityConfiguration>
        {
        }

        /// <summary>
        /// An event indicating that the configured affinity value has been changed.
        /// </summary>
        public AffinityChangedEvent OnAffinityChanged = new AffinityChangedEvent();

        #endregion Events
    }
}
