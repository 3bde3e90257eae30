/*
 * Sets Unity's developer console visibility once, at Start, from ShowDeveloperConsole.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    public class DevelopmentConsoleControl : StrictMonoBehaviour
    {
        public bool ShowDeveloperConsole = true;

        protected override void Start()
        {
            Debug.developerConsoleVisible = ShowDeveloperConsole;
        }
    }
}
