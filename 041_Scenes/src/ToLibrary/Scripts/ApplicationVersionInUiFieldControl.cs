/*
 * Shows Application.version in the TMP_Text on this same object once at Start, or 1.0 when the
 * string won't parse.
 */
using System;
using TMPro;
using UnityEngine;
namespace ToLibrary.Scripts
{
    public class ApplicationVersionInUiFieldControl : MonoBehaviour
    {
        private TMP_Text _text;
        void Start()
        {
            _text = GetComponent<TMP_Text>();
            // Version.TryParse needs two to four numeric parts, so "7" or "1.2b" both end up shown
            // as "1.0".
            if(!Version.TryParse(Application.version, out var version))
            {
                version = new Version(1, 0);
            }
            _text.text = version.ToString();
        }
        // Update is called once per frame
        void Update()
        {
        }
    }
}
