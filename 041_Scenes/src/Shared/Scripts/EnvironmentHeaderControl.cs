/*
 * Writes an environment name into the assigned text label, if there is one, and shows an empty
 * string when the name is null.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Shared.Scripts
{
    /// <summary>
    /// Header showing the selected environment name.
    /// </summary>
    public class EnvironmentHeaderControl : MonoBehaviour
    {
        public Text EnvironmentNameLabel;

        public void Configure(string environmentName)
        {
            if (EnvironmentNameLabel != null)
            {
                EnvironmentNameLabel.text = environmentName ?? "";
            }
        }
    }
}
