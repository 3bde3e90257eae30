/*
 * Shows the application version in a TMP_Text on the same GameObject once at Start.
 */
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.Binding.Scripts
{
    public class ApplicationVersionInUiFieldControl : MonoBehaviour
    {
        private TMP_Text _text;
        
        void Start()
        {
            _text = GetComponent<TMP_Text>();
            if (!System.Version.TryParse(Application.version, out System.Version version))
            {
                // When Application.version does not parse as a System.Version, this shows "1.0"
                // instead.
                version = new System.Version(1, 0);
            }
            
            _text.text = version.ToString();
        }

        // Update is called once per frame
        void Update()
        {
        }
    }
}
