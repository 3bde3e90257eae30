/*
 * Places content screens on a circle around the ring and keeps them by title. OnEnable builds the
 * circle layout from the inspector values, so it must run before AddScreen. Each AddScreen asks
 * the layout for the next position, creates a child screen there facing the ring centre, shows the
 * title and stores the screen. OnDestroy destroys the stored screens.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IF.Unity.Engine.Scripts;
using IF.Unity.Spatial.Scripts.Map;
using IF.Unity.UI.Binding.Scripts;
using IF.Unity.UI.Binding.Scripts.OneWay;
using IF.Unity.UI.ContentScreen.Scripts;
using IF.Unity.UI.Input.Scripts;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.ScreenRing.Scripts
{
    [RequireComponent(typeof(ScreenRingControl))]
    public class ScreenRingContentManagerControl : StrictMonoBehaviour
    {
        public Vector3 ContentScreenLocalScale = Vector3.one;

        public GameObject ContentScreen;

        // how far from the center of the ring will the Content Screens appear
        [Range(1f, 500f)]
        public float DistanceFromCenter = 5f;

        // the turn degrees between all content screens
        [Range(-90, 90)]
        public int TurnDegree = -15;

        public Vector3 Offset = Vector3.zero;

        private readonly ConcurrentDictionary<string, GameObject> _screens
            = new ConcurrentDictionary<string, GameObject>();

        private IMapProvider _screenMapProvider;

        /// <summary>In the order they were added (their order under the ring), which the dictionary does not keep.</summary>
        public IEnumerable<GameObject> Screens => _screens.Values.OrderBy(s => s.transform.GetSiblingIndex());

        protected override void OnEnable()
        {
            _screenMapProvider = new CircleMapProvider(DistanceFromCenter, TurnDegree, 0, Offset);
        }

        public GameObject AddScreen(string title)
        {
            var screenPos = _screenMapProvider.GetNextAvailablePosition();
            // The ring is the parent, so the screen turns with the ring. The next line's local
            // position replaces this spawn position.
            var screen = Instantiate(ContentScreen, transform.position, Quaternion.identity, transform);
            screen.transform.localScale = ContentScreenLocalScale;
            screen.transform.localPosition = screenPos;
            // Turns the screen to face the ring centre, so every screen faces inward.
            screen.transform.LookAt(transform);
            ((OneWayBinding<string, TMP_Text>)screen.GetComponent<PanelContentControl>().Title.Bind()).Next(title);
            // For a duplicate title, a screen is still created and returned, but TryAdd keeps the
            // first one, so TryGetScreen returns the first.
            _screens.TryAdd(title, screen);
            return screen;
        }

        public bool TryGetScreen(string title, out GameObject screen)
        {
            return _screens.TryGetValue(title, out screen);
        }

        protected override void OnDestroy()
        {
            // Destroys only the screens held in the dictionary.
            foreach (var c in _screens.Values) Destroy(c);

            base.OnDestroy();
        }
    }
}
