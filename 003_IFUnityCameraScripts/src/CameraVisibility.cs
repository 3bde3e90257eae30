using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    // Distance-agnostic in-view test. True when worldPoint sits inside the
    // camera's view-port bounds (with optional margin). Caches the resolved
    // Camera.main.
    public static class CameraVisibility
    {
        /// <summary>
        /// Resolved once; if the main camera is later destroyed, Unity's null check fails and the
        /// next call resolves it again.
        /// </summary>
        static UnityEngine.Camera _cached;

        static UnityEngine.Camera ResolveCamera()
        {
            if (_cached != null) return _cached;
            return _cached = UnityEngine.Camera.main;
        }

        public static bool IsPointVisible(Vector3 worldPoint, float viewportMargin = 0.1f)
        {
            var cam = ResolveCamera();
            // With no camera, points count as visible, so callers never hide things just because
            // no camera is present.
            if (cam == null) { return true; }

            var vp = cam.WorldToViewportPoint(worldPoint);
            // A z of zero or less means the point is behind the camera, where x and y would be
            // mirrored.
            if (vp.z <= 0f) { return false; }
            // The margin widens the accepted range on each side; with 0.1 the range runs from -0.1
            // to 1.1.
            return vp.x >= -viewportMargin && vp.x <= 1f + viewportMargin 
                                           && vp.y >= -viewportMargin && vp.y <= 1f + viewportMargin;
        }
    }
}
