/*
 * Freezes a Cinemachine camera while the scene's PlayerControlsControl reports it is not playing,
 * and restores normal framing afterwards. In the Finalize stage it captures the camera state on
 * the first paused frame, disables the sibling CinemachineGroupFraming and overwrites each later
 * paused frame with that saved state. On the first playing frame it re-enables group framing.
 */
using IF.Unity.UI.PlayerControls.Scripts;
using Unity.Cinemachine;
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    [RequireComponent(typeof(CinemachineGroupFraming))]
    public class CameraFramingPauseControl : CinemachineExtension
    {
        CinemachineGroupFraming _groupFraming;
        PlayerControlsControl _playerControls;
        bool _isPaused;
        CameraState _savedState;

        protected override void PostPipelineStageCallback(
            CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage,
            ref CameraState state,
            float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Finalize)
                return;

            if (_playerControls == null)
            {
                // Looked up lazily and retried on every callback until found; until then the
                // camera is never paused.
                _playerControls = FindFirstObjectByType<PlayerControlsControl>();
                if (_playerControls == null) return;
            }

            if (_groupFraming == null)
                _groupFraming = GetComponent<CinemachineGroupFraming>();

            var shouldPause = !_playerControls.IsPlaying;

            if (shouldPause && !_isPaused)
            {
                _savedState = state;
                if (_groupFraming != null)
                    _groupFraming.enabled = false;
            }
            else if (!shouldPause && _isPaused)
            {
                if (_groupFraming != null)
                    _groupFraming.enabled = true;
            }

            // Applied on every paused callback, not just the first, because state arrives as a
            // fresh value each time.
            if (shouldPause)
                state = _savedState;

            _isPaused = shouldPause;
        }
    }
}
