/*
 * Lets the player toggle trace highlighting for a consumable type while standing at a publisher or
 * consumer terminal. Entering a trigger whose object name starts with Publisher or Consumer copies
 * the tracked consumable type from that block's Message and sets the at-console flag. Leaving such
 * a trigger clears only that flag. Update then toggles the type on the shared TraceHighlighter
 * when H is released.
 */
using UnityEngine;
using Scenes.Grid.Scenes.Trace.Scripts;
namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ConsumableBlockHighlightingControl : MonoBehaviour
    {
        public SpanHighlighterControl TraceHighlighter;

        private bool _atConsole;
        private bool _followingConsumable;
        private string _consumableType;

        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
            // A null type comes from an attribute whose value is null, and an empty one from a
            // missing key; both leave nothing to toggle.
            if (string.IsNullOrEmpty(_consumableType))
                return;

            if (Input.GetKeyUp(KeyCode.H) && _atConsole)
            {
                // The current state is read from the highlighter on each press, so no separate
                // copy of it is kept here.
                var isHighlighted = !TraceHighlighter.IsHighlighted(_consumableType);
                TraceHighlighter.SetHighlight(_consumableType, isHighlighted);
                Debug.Log($"Toggling highlighting for {_consumableType} to {isHighlighted}");
                // The highlighter object is shown once a toggle turns highlighting on; turning one
                // type off leaves other types' highlighting visible.
                if (isHighlighted)
                    TraceHighlighter.gameObject.SetActive(true);
            }
        }

        void OnTriggerEnter(Collider other)
        {
            var n = other.gameObject.name;
            if (n.StartsWith("Publisher"))
            {
                var publisher = other.GetComponent<PublisherBlockControl>();
                // A block with no Message yet leaves both the previous type and the console flag
                // unchanged.
                if (publisher.Message == null)
                    return;

                _consumableType = publisher.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var q) == true
                    ? q?.ToString()
                    : string.Empty;

                _atConsole = true;
            }
            else if (n.StartsWith("Consumer"))
            {
                var consumer = other.GetComponent<ConsumerBlockControl>();
                if (consumer.Message == null)
                    return;

                _consumableType = consumer.Message.Attributes?.TryGetValue("immersive.tracked-consumable-type", out var q) == true
                    ? q?.ToString()
                    : string.Empty;

                _atConsole = true;
            }
        }
        void OnTriggerExit(Collider other)
        {
            var n = other.gameObject.name;
            if (n.StartsWith("Publisher") || n.StartsWith("Consumer"))
            {
                // The last consumable type is kept, but with the flag false H is ignored until
                // entering another terminal replaces it.
                _atConsole = false;
                Debug.Log("Leaving terminal");
            }
        }
    }
}
