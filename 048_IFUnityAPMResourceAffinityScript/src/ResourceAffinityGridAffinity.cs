namespace IF.Unity.APM.ResourceAffinity.Scripts
{
    /// <summary>
    /// An implementation of IGridAffinity, which reports the grid secondary unique id, contained in a ResourceAffinityConfiguration.
    /// </summary>
    public sealed class ResourceAffinityGridAffinity : IGridAffinity
    {
        private readonly ResourceAffinityProviderControl _affinity;

        /// <summary>
        /// Create a new instance of ResourceAffinityGridAffinity using the specified affinity control.
        /// </summary>
        /// <param name="affinity">The ResourceAffinityProviderControl to read configured affinity values from.</param>
        public ResourceAffinityGridAffinity(ResourceAffinityProviderControl affinity)
        {
            this._affinity = affinity ?? throw new System.ArgumentNullException(nameof(affinity));
        }

        /// <summary>
        /// The unique identifier of the grid to which resources should be directed.
        /// </summary>
        public System.Guid GridSecondaryId => this._affinity.Value?.GridSecondaryId ?? System.Guid.Empty;
    }
}
