using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.Avatar.Scripts.Interaction
{
    /// <summary>
    /// Centered on-screen reticle for the gamepad pointer. Disabled while the mouse path is
    /// active. When the gamepad pointer is active, tints based on what
    /// <see cref="PhysicsRayCastInteractableControlLink"/> found on this frame's centered
    /// screen ray.
    /// </summary>
    public class CenterScreenReticle : StrictMonoBehaviour, IUpdateBehaviour
    {
        [Tooltip("Image component this script drives. Usually a sibling on the same GameObject.")]
        public Image ReticleImage;

        [Tooltip("Color when the centered ray is hitting nothing.")]
        public Color IdleColor = Color.white;

        [Tooltip("Color when the centered ray is hitting an InteractableControl.")]
        public Color InteractableColor = Color.blue;

        [Tooltip("Color when the centered ray is hitting a collider with no InteractableControl.")]
        public Color NonInteractableColor = new Color(1f, 0.6f, 0f, 1f);

        private PhysicsRayCastInteractableControlLink _link;

        public void Update()
        {
            if (ReticleImage == null)
            {
                return;
            }

            bool gamepadActive = PhysicsRayCastInteractableControlLink.IsGamepadActive;
            // The reticle is shown only while the gamepad was touched last. The mouse path hides
            // it.
            ReticleImage.enabled = gamepadActive;
            if (!gamepadActive)
            {
                return;
            }

            // The link is looked up lazily and cached. While none exists, the lookup repeats every
            // frame.
            if (_link == null)
            {
                _link = this.GetSingleInstanceComponent<PhysicsRayCastInteractableControlLink>();
            }

            var hits = _link != null ? _link.LastHits : null;
            // A missing link and an empty hit set both show the idle colour.
            if (hits == null || hits.Count == 0)
            {
                ReticleImage.color = IdleColor;
                return;
            }

            // LastHits is already ordered nearest-first, so scanning for the first interactable
            // finds the nearest one.
            bool hitsInteractable = false;
            for (int i = 0; i < hits.Count; i++)
            {
                var collider = hits[i].collider;
                var hitGo = collider.gameObject;

                // The collider's own object is checked first, then its parents, matching how the
                // link resolves controls.
                var control = hitGo.GetComponent<IF.Unity.UI.Input.Scripts.InteractableControl>()
                              ?? hitGo.GetComponentInParent<IF.Unity.UI.Input.Scripts.InteractableControl>();
                if (control != null)
                {
                    hitsInteractable = true;
                    break;
                }
            }

            // Hits that contain no interactable at all get the non-interactable colour.
            ReticleImage.color = hitsInteractable ? InteractableColor : NonInteractableColor;
        }
    }
}
