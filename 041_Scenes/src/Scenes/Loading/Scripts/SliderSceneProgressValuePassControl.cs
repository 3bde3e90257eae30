/*
 * Copies the loading progress of the single scene manager instance into the Slider on the same
 * game object every frame, so the bar follows scene loading without other code pushing values.
 */
#nullable enable
namespace Scenes.Loading.Scripts
{
    using IF.Unity.Engine.Scripts;
    using IF.Unity.SceneManager.Scripts;
    using UnityEngine.UI;

    public class SliderSceneProgressValuePassControl : StrictMonoBehaviour
    {
        private Slider? _sliderValuePass;
        private BasicSceneManagerControl? _sceneManager;

        protected override void OnEnable()
        {
            this._sceneManager = this.GetSingleInstanceComponent<BasicSceneManagerControl>();
            this._sliderValuePass = this.GetComponent<Slider>();
        }

        protected override void Update()
        {
            // Both references are filled in OnEnable, which Unity runs before any Update on an
            // enabled component.
            this._sliderValuePass!.value = this.GetCurrentProgress();
        }

        private float GetCurrentProgress()
        {
            return this._sceneManager!.Progress;
        }
    }
}
