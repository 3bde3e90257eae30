using IF.Unity.Engine.Scripts;
using IF.Unity.IO.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;

namespace IF.Unity.Camera.Scripts
{
    /// <summary>
    /// Sizes the camera's render target to the edge length configured for the current
    /// quality level, or to the user's preferred render resolution when one is set, and
    /// puts the target back to its authored size when disabled.
    /// </summary>
    [RequireComponent(typeof(UnityEngine.Camera))]
    public class ScreenResolutionControl : StrictMonoBehaviour, IUpdateBehaviour, IValidateBehaviour
    {
        [Tooltip("Render target edge length per quality level, indexed to match QualitySettings.names. " +
            "In this project index 0 is the MOST expensive level (Ray Tracing Realtime GI) and the " +
            "last is Minimum.")]
        public int[] ResolutionByQualityLevel = new int[] { 2048, 2048, 2048, 1024, 1024, 512 };

        [Tooltip("Edge length used when the quality level has no entry above.")]
        public int FallbackResolution = 1024;

        UnityEngine.Camera _camera;
        RenderTexture _target;
        int _authoredWidth;
        int _authoredHeight;
        bool _captured;

        /// <summary>
        /// -1 never matches a real quality level or preference, so the first Update after enabling
        /// always applies.
        /// </summary>
        int _appliedLevel = -1;
        int _appliedResolution = -1;

        public int CurrentResolution => _target != null ? _target.width : 0;


        PreferencesManagerControl _preferences;


        protected override void Awake()
        {
            base.Awake();

            _camera = GetComponent<UnityEngine.Camera>();
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(false, false);
        }


        protected override void OnEnable()
        {
            base.OnEnable();

            // The texture is read once per enable; a texture assigned to the camera later is not
            // picked up until the component is re-enabled.
            _target = _camera != null ? _camera.targetTexture : null;

            if (_target == null)
            {
                Debug.LogWarning("[ScreenResolutionControl] '" + name +
                                 "' has no targetTexture, so there is nothing to size. Standing down.");
                return;
            }

            // The authored size is what the asset ships at. The render target may be a
            // shared asset, so it is restored to this size when the component is disabled.
            _authoredWidth = _target.width;
            _authoredHeight = _target.height;
            _captured = true;

            // Force an apply even when the level and the override are both unchanged, because
            // OnDisable put the texture back to its authored size. Without this a console
            // that was shown, hidden and shown again would be left at authored size until the
            // quality level next moved.
            _appliedLevel = -1;
            _appliedResolution = -1;

            // Sizing is done on enable as well as in Update, so the texture has its new size
            // before the first render rather than one frame later.
            Apply(QualitySettings.GetQualityLevel(), Preferred());
        }


        protected override void OnDisable()
        {
            base.OnDisable();

            if (_captured && _target != null)
            {
                Resize(_authoredWidth, _authoredHeight);
            }

            // Clearing _captured stops Update from resizing while disabled and keeps a second
            // OnDisable from restoring again.
            _captured = false;
            _target = null;
        }


        public void Update()
        {
            if (!_captured)
            {
                return;
            }

            // Re-apply when the quality level or the preferred resolution changes.
            // A preference of 0 means the quality-level default.
            int level = QualitySettings.GetQualityLevel();
            int preferred = Preferred();

            if (level != _appliedLevel || preferred != _appliedResolution)
            {
                Apply(level, preferred);
            }
        }


        /// <summary>
        /// Returns 0 when there is no preferences component or no configuration, which makes Apply
        /// use the quality-level table.
        /// </summary>
        int Preferred()
        {
            PreferencesConfiguration configuration = _preferences != null
                ? _preferences.Value
                : null;

            return configuration != null ? configuration.RenderResolution : 0;
        }


        void Apply(int level, int preferred)
        {
            _appliedLevel = level;
            _appliedResolution = preferred;

            // The preference replaces the table value outright and is not clamped. A preference of
            // 1536 gives a 1536×1536 target, while the table holds only powers of two.
            int edge = preferred > 0 ? preferred : FromQualityLevel(level);

            // The target is always made square, whatever aspect the authored texture had; only
            // OnDisable restores the authored width and height.
            Resize(edge, edge);
        }


        int FromQualityLevel(int level)
        {
            if (ResolutionByQualityLevel != null &&
                level >= 0 &&
                level < ResolutionByQualityLevel.Length &&
                ResolutionByQualityLevel[level] > 0)
            {
                return ResolutionByQualityLevel[level];
            }

            return FallbackResolution;
        }


        void Resize(int width, int height)
        {
            // Returning early when the size already matches avoids releasing and reallocating GPU
            // memory on every apply.
            if (_target == null || (_target.width == width && _target.height == height))
            {
                return;
            }

            // A created RenderTexture cannot change size, so release it first.
            bool wasCreated = _target.IsCreated();

            _target.Release();
            _target.width = width;
            _target.height = height;

            // Re-create it right away when it was live, rather than leaving the allocation
            // to the next render.
            if (wasCreated)
            {
                // A texture that was never created is left uncreated; Unity allocates it at the
                // new size on first use.
                _target.Create();
            }
        }


        // Keeps every entry a power of two between 64 and 4096.
        public void OnValidate()
        {
            if (ResolutionByQualityLevel == null)
            {
                return;
            }


            for (int i = 0; i < ResolutionByQualityLevel.Length; i++)
            {
                // Max(1, …) keeps zero and negative values out of ClosestPowerOfTwo. 1500 becomes
                // 1024, 3000 becomes 2048, and 10 is raised to 64.
                ResolutionByQualityLevel[i] = Mathf.Clamp(Mathf.ClosestPowerOfTwo(
                    Mathf.Max(1, ResolutionByQualityLevel[i])), 64, 4096);
            }
        }
    }
}
