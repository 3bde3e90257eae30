using UnityEngine;
using Scenes.Grid.Scenes.Process.Scripts;

namespace Scenes.Grid.Scenes.Scripts.Cohort
{
    /// <summary>
    /// This is a class that provides the camera group for a cohort, where it can be showing the
    /// default camera group, or a custom camera group depending on the cohort settings and the status of the
    /// services.
    /// </summary>
    public class CohortServiceCameraTargetGroupProvider : IF.Unity.Engine.Scripts.StrictMonoBehaviour
    {
        /// <summary>
        /// This is the default camera group that will be used when there are no custom camera groups defined,
        /// and is true for all default cohorts, until we build 'cohort config' to define alternative layouts.
        /// - 31 MAR 2024
        /// </summary>
        public ServiceCameraTargetGroupProvider DefaultCameraGroup;

        /// <summary>
        /// MAR 2024: This method returns the default camera group for the cohort, unless we are
        /// overriding the cohort camera layout with a custom camera group.
        /// </summary>
        /// <returns>A ServiceCameraTargetGroupProvider containing the cohort camera positions and group.</returns>
        public ServiceCameraTargetGroupProvider GetCohortCameraGroup()
        {
            // Always returns the default group, so a caller gets null when DefaultCameraGroup is
            // unassigned in the inspector; no cohort setting or service status is consulted here.
            return DefaultCameraGroup;
        }
    }
}
