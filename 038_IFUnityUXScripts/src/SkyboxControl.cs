/*
 * Fills the attached Dropdown with the quality level names and selects the current level at Start;
 * ChangeQuality sets the level by index, which matches the dropdown order directly without
 * inversion.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IF.Unity.UX.Scripts
{
    public class SkyboxControl : MonoBehaviour
    {
        private Dropdown _options;

        public Material[] Materials;

        private void Start()
        {
            _options = GetComponent<Dropdown>();
            _options.options = QualitySettings.names.Select(n => new Dropdown.OptionData(n)).ToList();
            _options.value = QualitySettings.GetQualityLevel();
        }
        
        public void ChangeQuality(int level)
        {
            QualitySettings.SetQualityLevel(level);
        }

        // Update is called once per frame
        void Update()
        {
            
        }
    }
}
