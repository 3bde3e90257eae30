/*
 * Fills the TMP_Dropdown on the same object with four screen mode names and selects the current
 * mode at Start. ChangeMode takes a dropdown index and applies the matching FullScreenMode. The
 * order of the list in Start, GetMode and SetMode must stay the same, since each index means one
 * mode in all three.
 */
using System.Linq;
using TMPro;
using UnityEngine;
namespace Workbench.Quality.Scripts
{
    public class PlayerScreenModeControl : MonoBehaviour
    {
        private TMP_Dropdown _options;
        void Start()
        {
            _options = GetComponent<TMP_Dropdown>();
            var options = new[] { "fullscreen-exclusive", "fullscreen-window", "windowed-maximized", "windowed-resizable" };
            _options.options = options.Select(n => new TMP_Dropdown.OptionData(n)).ToList();
            // GetMode returns -1 when Screen.fullScreenMode matches none of the four cases.
            _options.value = GetMode();
        }
        public void ChangeMode(int mode)
        {
            // Public so that a dropdown's value-changed event can call it with the chosen index.
            SetMode(mode);
        }
        private int GetMode()
        {
            switch (Screen.fullScreenMode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    return 0;
                case FullScreenMode.FullScreenWindow:
                    return 1;
                case FullScreenMode.MaximizedWindow:
                    return 2;
                case FullScreenMode.Windowed:
                    return 3;
                default:
                    return -1;
            }
        }
        private void SetMode(int mode)
        {
            // Indexes outside 0 to 3 match no case and leave the screen mode as it is.
            switch (mode)
            {
                case 0:
                    Screen.fullScreenMode = FullScreenMode.ExclusiveFullScreen;
                    break;
                case 1:
                    Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                    break;
                case 2:
                    Screen.fullScreenMode = FullScreenMode.MaximizedWindow;
                    break;
                case 3:
                    Screen.fullScreenMode = FullScreenMode.Windowed;
                    break;
            }
        }
        void Update()
        {
        }
    }
}
