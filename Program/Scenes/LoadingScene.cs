/*
 * Builds the loading screen: a main camera, an event system, a version reporter, and a canvas
 * holding a progress slider and a fixed "Loading..." label, with the progress control placed on
 * the same object as the slider.
 */
using IF.Unity.Engine.Scripts.Logging;
using Scenes.Loading.Scripts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Program.Scenes
{
    /// <summary>Scenes/Loading: a progress bar fed by the scene manager while the next scene loads.</summary>
    public static class LoadingScene
    {
        public static void Build()
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            new GameObject("Version", typeof(VersionReporterControl));
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var bar = new GameObject("Progress", typeof(RectTransform), typeof(Slider), typeof(SliderSceneProgressValuePassControl));
            // SetParent with false keeps the local values, so the bar and the label keep their
            // default RectTransform placement inside the canvas.
            bar.transform.SetParent(canvas.transform, false);
            var label = new GameObject("Label", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            label.transform.SetParent(canvas.transform, false);
            label.GetComponent<TMPro.TextMeshProUGUI>().text = "Loading...";
        }
    }
}
