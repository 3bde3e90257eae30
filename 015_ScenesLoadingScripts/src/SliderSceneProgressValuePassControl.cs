/*
 * Mirrors the scene manager's loading progress onto the Slider on this GameObject every frame;
 * OnEnable looks up both references, so Update relies on it having run first.
 */
using IF.Unity.Engine.Scripts;
using IF.Unity.SceneManager.Scripts;
using UnityEngine;
using UnityEngine.UI;

namespace Scenes.Loading.Scripts
{
    public class SliderSceneProgressValuePassControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        Slider _sliderValuePass;

        BasicSceneManagerControl _sceneManager;

        protected override void OnEnable()
        {
            _sceneManager = this.GetSingleInstanceComponent<BasicSceneManagerControl>(true, true);
            _sliderValuePass = GetComponent<Slider>();
        }

        public void Update()
        {
            // The Slider clamps the value it is given to its own minimum and maximum.
            _sliderValuePass.value = GetCurrentProgress();
        }

        private float GetCurrentProgress()
        {
            return _sceneManager.Progress;
        }
    }
}
