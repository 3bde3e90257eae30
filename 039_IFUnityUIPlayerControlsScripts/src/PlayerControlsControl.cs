/*
 * Shows a play/pause toggle whose state lives in IsPlaying and is mirrored onto two UI buttons.
 * Awake wires the button clicks and an optional input action to Play, Pause and the OnPause
 * toggle. Start captures each button's normal and pressed sprites, then calls Play without a
 * notification to set the starting look. Play and Pause disable the button for the current state
 * and give it its pressed sprite. By default they also post a growl message.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.UI.Growl.Scripts;


namespace IF.Unity.UI.PlayerControls.Scripts
{
    public class PlayerControlsControl : StrictMonoBehaviour
    {
        public GameObject PlayButton;

        public GameObject PauseButton;

        /// <summary>
        /// Starts true, so OnPause pauses on its first press even before Start has run.
        /// </summary>
        public bool IsPlaying { get; private set; } = true;

        private Sprite _playSprite;

        private Sprite _playingSprite;

        private Sprite _pauseSprite;

        private Sprite _pausedSprite;

        public InputActionReference PauseAction;

        protected override void Awake ()
        {
            if (this.PauseAction)
            {
                this.PauseAction.action.Enable ();
                this.PauseAction.action.performed += this.OnPause;
            }

            if (this.PlayButton != null)
            {
                // Subscriptions are tied to this component's lifetime through DisposeWith.
                this.PlayButton.GetComponent <Button> ().onClick.Subscribe (() => this.Play ())
                    .DisposeWith (this);
            }

            if (this.PauseButton != null)
            {
                this.PauseButton.GetComponent <Button> ().onClick.Subscribe (() => this.Pause ())
                    .DisposeWith (this);
            }
        }

        protected override void Start ()
        {
            // Both buttons are needed for the sprite swap, so with either missing the sprites stay
            // null and no initial Play runs.
            if (this.PlayButton == null || this.PauseButton == null)
            {
                return;
            }

            // Read before Play below, which overwrites Image.sprite; reading afterwards would
            // store the playing sprite as the idle one.
            this._playSprite      = this.PlayButton.GetComponent <Image> ().sprite;
            this._playingSprite   = this.PlayButton.GetComponent <Button> ().spriteState.pressedSprite;
            this._pauseSprite     = this.PauseButton.GetComponent <Image> ().sprite;
            this._pausedSprite    = this.PauseButton.GetComponent <Button> ().spriteState.pressedSprite;

            // Passes false so the starting state shows no growl message.
            this.Play (false);
        }

        public void Play (bool showNotification = true)
        {
            this.IsPlaying = true;

            if (this.PlayButton != null && this.PauseButton != null)
            {
                // The current-state button is made non-interactive and keeps the pressed look, so
                // only the opposite action can be clicked.
                this.PlayButton.GetComponent <Button> ().interactable   = false;
                this.PlayButton.GetComponent <Image> ().sprite          = this._playingSprite;

                this.PauseButton.GetComponent <Button> ().interactable  = true;
                this.PauseButton.GetComponent <Image> ().sprite         = this._pauseSprite;
            }

            if (!showNotification)
            {
                return;
            }

            var gm = this.GetSingleInstanceComponent <GrowlManagerControl> (false, true);
            gm.AddWarning ("Time has resumed.");
        }

        public void Pause (bool showNotification = true)
        {
            this.IsPlaying = false;

            if (this.PlayButton != null && this.PauseButton != null)
            {
                this.PlayButton.GetComponent <Button> ().interactable   = true;
                this.PlayButton.GetComponent <Image> ().sprite          = this._playSprite;

                this.PauseButton.GetComponent <Button> ().interactable  = false;
                this.PauseButton.GetComponent <Image> ().sprite         = this._pausedSprite;
            }

            if (!showNotification)
            {
                return;
            }

            var gm = this.GetSingleInstanceComponent <GrowlManagerControl> (false, true);
            gm.AddNotification ("Time has stopped.");
        }

        protected override void Update ()
        {
        }

        private void OnPause (InputAction.CallbackContext obj)
        {
            // Each performed event flips the state: playing goes to Pause, paused goes to Play.
            if (this.IsPlaying)
            {
                this.Pause ();
            }
            else
            {
                this.Play ();
            }
        }

        protected override void OnDestroy ()
        {
            if (this.PauseAction)
            {
                // Detaches the handler added in Awake so the action no longer calls into this
                // destroyed component.
                this.PauseAction.action.performed -= this.OnPause;
            }

            base.OnDestroy ();
        }
    }
}
