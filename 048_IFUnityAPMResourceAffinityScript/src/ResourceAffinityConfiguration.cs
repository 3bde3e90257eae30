namespace IF.Unity.APM.ResourceAffinity.Scripts
{
    using System;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using UnityEngine;
    using UnityEngine.Events;

    using IF.Unity.IO.Scripts;
    using IF.Unity.Engine.Scripts;

    /// <summary>
    /// The configuration type for ResourceAffinityProviderControl.
    /// </summary>
    public class ResourceAffinityConfiguration
    {
        /// <summary>
        /// The secondary unique identifier of the environment.
        /// </summary>
        public Guid? EnvironmentSecondaryId { get; set; }

        /// <summary>
        /// The secondary unique identifier of the Grid in which resources should be obtained.
        /// </summary>
        public Guid? GridSecondaryId { get; set; }

        /// <summary>
        /// A human friendly name for the currently assigned Grid.
        /// </summary>
        public string GridDescription { get; set; }

        /// <summary>
        /// If set to true, <see cref="GridDescription"/> should be a shown as a banner if there is no room on the screen for the full description.
        /// </summary>
        public bool GridShowBanner { get; set; }
    }
}
