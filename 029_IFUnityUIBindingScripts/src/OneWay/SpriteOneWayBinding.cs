/*
 * Decodes image bytes into a new texture and sprite and shows the sprite on the bound
 * SpriteRenderer, replacing and destroying the previous sprite and its texture. Bind must run
 * before Next.
 */
using UnityEngine;

namespace IF.Unity.UI.Binding.Scripts.OneWay
{
    public class SpriteOneWayBinding : OneWayBinding<byte[], SpriteRenderer>
    {
        private SpriteRenderer _render;
        
        public int Width { get; }
        public int Height { get; }
        public override SpriteRenderer Target => _render;
        
        public SpriteOneWayBinding(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        public override void Bind(SpriteRenderer element)
        {
            this._render = element;
        }

        public override void Next(byte[] content)
        {
            // The object is hidden while its sprite is swapped and shown again at the end.
            _render.gameObject.SetActive(false);
            // The 1x1 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image.
            Texture2D texture = new Texture2D(1, 1);
            texture.LoadImage(content);
            // The rect covers the whole texture and the pivot is centred. At 300 pixels per unit,
            // a 600-pixel-wide image spans 2 world units.
            Sprite image = Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 300);
            // The old texture and sprite are destroyed before the swap, so repeated Next calls do
            // not pile up unreferenced textures.
            if (_render.sprite != null)
            {
                if (_render.sprite.texture != null)
                {
                    Object.DestroyImmediate(_render.sprite.texture, true);
                }
                Object.DestroyImmediate(_render.sprite, true);
            }
            _render.sprite = image;
            _render.gameObject.SetActive(true);
        }
    }
}
