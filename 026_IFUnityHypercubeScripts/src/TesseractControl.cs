using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Hypercube.Scripts
{
    /// <summary>
    /// Turns the hypercube while any of its renderers is on screen; off screen it rests. Each child renderer gets a
    /// <see cref="VisibilityNotifier"/> that reports back here.
    /// </summary>
    public class TesseractControl : StrictMonoBehaviour
    {
        public Vector3 DegreesPerSecond = new Vector3(0f, 20f, 0f);

        private int _visibleChildren;

        public bool IsVisible => _visibleChildren > 0;

        protected override void Start()
        {
            base.Start();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var notifier = r.GetComponent<VisibilityNotifier>();
                if (notifier == null) notifier = r.gameObject.AddComponent<VisibilityNotifier>();
                notifier.Initialize(this);
            }
        }

        public void OnChildBecameVisible() => _visibleChildren++;

        public void OnChildBecameInvisible() => _visibleChildren = Mathf.Max(0, _visibleChildren - 1);

        protected override void Update()
        {
            if (IsVisible) transform.Rotate(DegreesPerSecond * Time.deltaTime);
        }
    }
}
