/*
 * Freezes a Cinemachine camera while the player controls report they are not playing. At the
 * Finalize stage it compares the pause flag with the one from the previous call: entering pause
 * saves the camera state and disables the group framing component, leaving pause re-enables it,
 * and every paused call overwrites the state with the saved one.
 */
using IF.Unity.UI.PlayerControls.Scripts;
using Unity.Cinemachine;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    [RequireComponent(typeof(CinemachineGroupFraming))]
    public class CameraFramingPauseControl : CinemachineExtension
    {
        private CinemachineGroupFraming _groupFraming;
        private PlayerControlsControl _playerControls;
        private bool _isPaused;
        private CameraState _savedState;

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Finalize)
            {
                return;
            }

            // Until a PlayerControlsControl exists, the search repeats on every Finalize call and
            // the camera passes through unchanged.
            if (_playerControls == null)
            {
                _playerControls = FindFirstObjectByType<PlayerControlsControl>();
                if (_playerControls == null)
                {
                    return;
                }
            }

            if (_groupFraming == null)
            {
                _groupFraming = GetComponent<CinemachineGroupFraming>();
            }

            bool isPaused = !_playerControls.IsPlaying;

            if (isPaused && !_isPaused)
            {
                _savedState = state;
                // To completely freeze the camera during pause, we disable the internal group framing logic
                if (_groupFraming != null)
                {
                    _groupFraming.enabled = false;
                }
            }
            else if (!isPaused && _isPaused)
            {
                if (_groupFraming != null)
                {
                    _groupFraming.enabled = true;
                }
            }

            if (isPaused)
            {
                state = _savedState;
            }

            _isPaused = isPaused;
        }
    }
}
