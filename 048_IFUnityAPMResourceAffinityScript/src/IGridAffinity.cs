/*
 * Exposes the grid secondary identifier as a non-nullable Guid to consumers.
 */
namespace IF.Unity.APM.ResourceAffinity.Scripts
{
    public interface IGridAffinity
    {
        /// <summary>
        /// ResourceAffinityGridAffinity returns Guid.Empty here when no grid is configured.
        /// </summary>
        System.Guid GridSecondaryId { get; }
    }
}
