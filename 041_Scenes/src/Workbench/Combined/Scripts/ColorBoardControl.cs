/*
 * At Start, builds a blank texture of TextureSize, with fractions truncated, and makes it the main
 * texture of Board's material, replacing whatever Texture held.
 */
using IF.Unity.Engine.Scripts;
using UnityEngine;
namespace Workbench.Combined.Scripts
{
    public class ColorBoardControl : StrictMonoBehaviour
    {
        public Texture2D Texture;
        public Transform Board;
        public Vector2 TextureSize = new Vector2(2048, 2048);
        protected override void Start()
        {
            var renderer = Board.GetComponent<Renderer>();
            Texture = new Texture2D((int)TextureSize.x, (int)TextureSize.y);
            // renderer.material gives this renderer its own material instance, so other objects
            // sharing the material are unchanged.
            renderer.material.mainTexture = Texture;
        }
    }
}
