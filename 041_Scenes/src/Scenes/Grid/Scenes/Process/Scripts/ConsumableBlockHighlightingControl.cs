/*
 * Lets the player switch highlighting on or off for one consumable type by pressing H while inside
 * a Publisher or Consumer console trigger. Entering a console reads the type from its message's
 * "immersive.tracked-consumable-type" attribute and sets _atConsole; leaving clears the flag but
 * keeps the type. Update asks TraceHighlighter for the current state of that type and writes back
 * its inverse.
 */
using Scenes.Grid.Scenes.Trace.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumableBlockHighlightingControl : MonoBehaviour
    {
        /// <summary>
        /// Holds highlight state per type; this class calls only IsHighlighted and SetHighlight on
        /// it and activates its GameObject.
        /// </summary>
        public SpanHighlighterControl TraceHighlighter;

        private bool _atConsole;
        private bool _followingConsumable;
        private string _consumableType;

        private void Start()
        {
        }

        private void Update()
        {
            // With no type from the last console, or a console whose message lacked the attribute,
            // H is ignored entirely.
            if (string.IsNullOrEmpty(_consumableType))
            {
                return;
            }

            if (Input.GetKeyUp(KeyCode.H))
            {
                if (_atConsole)
                {
                    // The state is read back from the highlighter on each press instead of being
                    // cached here, so the toggle starts from whatever state other code left.
                    var newState = !this.TraceHighlighter.IsHighlighted(_consumableType);
                    this.TraceHighlighter.SetHighlight(_consumableType, newState);
                    Debug.Log($"Toggling highlighting for {_consumableType} to {newState}");

                    // The highlighter object is shown once a toggle turns highlighting on; turning
                    // one type off leaves other types' highlighting visible.
                    if (newState)
                    {
                        this.TraceHighlighter.gameObject.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Same parsing as in ConsumableBlockFocusControl, minus the pose snapshot.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            var collidedWithGameObjectName = other.gameObject.name;

            if (collidedWithGameObjectName.StartsWith("Publisher"))
            {
                var publisherBlock = other.GetComponent<PublisherBlockControl>();
                // A console without a message is ignored and leaves the previous type and
                // _atConsole unchanged.
                if (publisherBlock.Message == null)
                {
                    return;
                }

                // Null Attributes or a missing attribute gives an empty type, which the guard in
                // Update treats as nothing to toggle.
                if (publisherBlock.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var consumableType) == true)
                {
                    this._consumableType = consumableType?.ToString();
                }
                else
                {
                    this._consumableType = string.Empty;
                }

                this._atConsole = true;
            }
            else if (collidedWithGameObjectName.StartsWith("Consumer"))
            {
                var consumerBlock = other.GetComponent<ConsumerBlockControl>();
                if (consumerBlock.Message == null)
                {
                    return;
                }

                if (consumerBlock.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var consumableType) == true)
                {
                    this._consumableType = consumableType?.ToString();
                }
                else
                {
                    this._consumableType = string.Empty;
                }

                this._atConsole = true;
            }
        }

        /// <summary>
        /// The type outlives the exit, but H also requires _atConsole, so it stays inactive until
        /// another console is entered.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            var collidedWithGameObjectName = other.gameObject.name;

            if (collidedWithGameObjectName.StartsWith("Publisher") || collidedWithGameObjectName.StartsWith("Consumer"))
            {
                this._atConsole = false;
                Debug.Log("Leaving terminal");
            }
        }
    }
}
