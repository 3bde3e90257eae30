/*
 * A single call creates a sprite binding with the given width and height and attaches it to the
 * renderer.
 */
using IF.Unity.UI.Binding.Scripts.OneWay;
using UnityEngine;

namespace IF.Unity.UI.Binding.Scripts
{
    public static class SpriteBindingExtensions
    {
        public static SpriteOneWayBinding Bind(this SpriteRenderer renderer, int width, int height)
        {
            SpriteOneWayBinding binding = new SpriteOneWayBinding(width, height);
            binding.Bind(renderer);
            return binding;
        }
    }
}
