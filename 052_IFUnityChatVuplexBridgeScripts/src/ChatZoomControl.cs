/*
 * Changes the chat page's zoom from two input actions and keeps it in step with the preferences. A
 * key press steps the current scale in or out through ChatScale. Apply then stores the new value
 * in the preferences, saves them, and sends a SetScale event over the host's bridge. The scale is
 * read from the preferences lazily on first use, and a newly opened tab is sent the current value.
 * A save made elsewhere is picked up and forwarded, and all handlers are attached in OnEnable and
 * removed in OnDisable.
 */
using System;
using IF.Unity.Chat.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.Preferences.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.Chat.VuplexBridge.Scripts
{
    /// <summary>
    /// Keyboard zoom for the chat window. The scale is stored in the
    /// preferences and sent to the chat page of the
    /// <see cref="ChatWindowHost"/> beside it.
    /// </summary>
    [RequireComponent(typeof(ChatWindowHost))]
    public class ChatZoomControl : StrictMonoBehaviour
    {
        [Tooltip("Zooms the chat window in. Bind to Ctrl+= (and Ctrl+numpad plus) in the Chat input actions asset.")]
        public InputActionReference ZoomInAction;

        [Tooltip("Zooms the chat window out. Bind to Ctrl+- (and Ctrl+numpad minus) in the Chat input actions asset.")]
        public InputActionReference ZoomOutAction;

        private readonly ChatScale _scale = new ChatScale();
        private ChatWindowHost _host;
        private PreferencesManagerControl _preferences;
        /// <summary>
        /// Cached scale, trusted only once _loaded is set; 1.35 is also the clamped fallback
        /// returned while no preferences are available.
        /// </summary>
        private float _current = 1.35f;
        private bool _loaded;

        private PreferencesConfiguration Configuration =>
            _preferences != null ? _preferences.Value : null;

        /// <summary>The current scale, read from the preferences on first use.</summary>
        private float Current
        {
            get
            {
                if (_loaded)
                {
                    return _current;
                }

                var configuration = Configuration;
                // With no preferences the fallback is returned but _loaded stays false, so a later
                // call reads the preferences again once they exist.
                if (configuration == null)
                {
                    return _scale.Clamp(1.35f);
                }

                _current = _scale.Clamp(configuration.ChatScale);
                _loaded = true;
                return _current;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            _host = GetComponent<ChatWindowHost>();
            // If no preferences manager is found, Configuration stays null, so zooming still
            // changes and sends the scale but never saves it.
            _preferences = this.GetSingleInstanceComponent<PreferencesManagerControl>(includeInactive: true);

            if (_host != null)
            {
                _host.TabOpened += OnTabOpened;
            }

            // Follows a scale saved elsewhere.
            if (_preferences != null)
            {
                _preferences.OnSaved.AddListener(OnPreferencesSaved);
            }

            Bind(ZoomInAction, nameof(ZoomInAction), OnZoomIn);
            Bind(ZoomOutAction, nameof(ZoomOutAction), OnZoomOut);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (_host != null)
            {
                _host.TabOpened -= OnTabOpened;
            }

            if (_preferences != null)
            {
                _preferences.OnSaved.RemoveListener(OnPreferencesSaved);
            }

            Unbind(ZoomInAction, OnZoomIn);
            Unbind(ZoomOutAction, OnZoomOut);
        }

        private void Bind(InputActionReference reference, string fieldName, Action<InputAction.CallbackContext> handler)
        {
            if (reference?.action == null)
            {
                // Say so rather than silently doing nothing.
                Debug.LogError(fieldName + " is not assigned on " + gameObject.name + "; that chat zoom key will do nothing.");
                return;
            }

            // The action is enabled before subscribing because an Input System action raises
            // performed only while enabled.
            reference.action.Enable();
            reference.action.performed += handler;
        }

        private void Unbind(InputActionReference reference, Action<InputAction.CallbackContext> handler)
        {
            if (reference?.action == null)
            {
                return;
            }

            reference.action.performed -= handler;
        }

        private void OnZoomIn(InputAction.CallbackContext _) => Apply(_scale.In(Current));

        private void OnZoomOut(InputAction.CallbackContext _) => Apply(_scale.Out(Current));

        /// <summary>A newly opened chat page gets the current scale.</summary>
        private void OnTabOpened() => Send(Current);

        /// <summary>Picks up a scale saved elsewhere and sends it to the page.</summary>
        private void OnPreferencesSaved(PreferencesConfiguration configuration)
        {
            if (configuration == null)
            {
                return;
            }

            // The saved value goes through the same Clamp as the first read in Current, so both
            // paths compare and store scales on one footing.
            var scale = _scale.Clamp(configuration.ChatScale);
            if (Mathf.Approximately(scale, Current))
            {
                return;
            }

            _current = scale;
            _loaded = true;
            Send(_current);
        }

        private void Apply(float scale)
        {
            if (Mathf.Approximately(scale, Current))
            {
                // Unchanged, for example at an end of the range.
                return;
            }

            // _current is set before Save, so if this save raises OnSaved, OnPreferencesSaved
            // finds an equal scale and does not send it a second time.
            _current = scale;
            _loaded = true;

            var configuration = Configuration;
            if (configuration != null)
            {
                configuration.ChatScale = _current;
                _preferences.Save();
            }
            else
            {
                Debug.LogWarning("[ChatZoomControl] No preferences available, so the chat scale was not saved.");
            }

            Send(_current);
        }

        private void Send(float scale)
        {
            var bridge = _host?.Bridge;
            // With no open tab the scale is simply dropped, not queued; the next tab receives it
            // through OnTabOpened instead.
            if (bridge == null)
            {
                return;
            }

            bridge.Send(ChatEvent.SetScale(scale));
        }
    }
}
