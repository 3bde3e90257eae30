namespace IF.Unity.Companion.Scripts
{
    using UnityEngine;

    /// <summary>
    /// The movement seam that auto-pilot drives. The planner decides <em>where</em> Companion should
    /// go and <em>where</em> she should look; this seam is the only thing that actually moves her.
    ///
    /// Auto-pilot is given two operations (position + facing target) plus
    /// <see cref="BeginExternalControl"/> / <see cref="EndExternalControl"/> so it and the user's own
    /// movement never fight over the same floor motion.
    ///
    /// This seam only ever touches position/facing, never animation.
    /// </summary>
    /// <remarks>
    /// POI catalog: SP-059.
    /// </remarks>
    public interface ICompanionMover
    {
        /// <summary>Companion's current world position (used to detect arrival at a POI).</summary>
        Vector3 Position { get; }

        /// <summary>
        /// Drive Companion floor-planar toward a world point.
        /// </summary>
        void MoveTo(Vector3 worldPosition);

        /// <summary>
        /// Point Companion's focus (gaze) at a world point.
        /// </summary>
        void FaceToward(Vector3 worldLookTarget);

        /// <summary>
        /// Seize control. Pair with <see cref="EndExternalControl"/>.
        /// </summary>
        void BeginExternalControl();

        /// <summary>Release control so the onlooker resumes immediately.</summary>
        void EndExternalControl();
    }
}
