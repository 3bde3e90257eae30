/*
 * Gives status blocks one cube mesh, built on first use and shared, and tiles their texture along
 * the block's local Y scale. Apply swaps in the shared mesh and sets the vertical tile count.
 * ApplyTexture loads a texture from Resources and assigns it only when it differs from the current
 * one. BuildCube gives each face its own four vertices, so every face carries a full 0–1 UV
 * square.
 */
using UnityEngine;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// The skin of a status block: one shared unit-cube mesh, its texture tiled along the block's
    /// height so a tall block repeats the far texture instead of stretching it.
    /// </summary>
    public static class StatusBlockMesh
    {
        private static Mesh _cube;

        public static void Apply(GameObject skin)
        {
            if (skin == null) return;
            if (skin.TryGetComponent<MeshFilter>(out var filter)) filter.sharedMesh = Cube;
            // renderer.material gives this renderer its own material instance. A block of height 3
            // tiles the texture three times; heights below 1 keep one tile.
            if (skin.TryGetComponent<Renderer>(out var renderer))
                renderer.material.mainTextureScale = new Vector2(1f, Mathf.Max(1f, skin.transform.localScale.y));
        }

        /// <summary>Puts the texture <paramref name="textureName"/> (from Resources) on the skin; unknown names leave it as is.</summary>
        public static void ApplyTexture(GameObject skin, string textureName)
        {
            if (skin == null || !skin.TryGetComponent<Renderer>(out var renderer)) return;
            var texture = Resources.Load<Texture>(textureName);
            if (texture != null && renderer.material.mainTexture != texture) renderer.material.mainTexture = texture;
        }

        /// <summary>
        /// Built once on first access, then reused by every skin.
        /// </summary>
        private static Mesh Cube => _cube ??= BuildCube();

        private static Mesh BuildCube()
        {
            var corners = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
            };
            int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 5, 6, 7, 4 }, new[] { 4, 7, 3, 0 }, new[] { 1, 2, 6, 5 }, new[] { 3, 7, 6, 2 }, new[] { 4, 0, 1, 5 } };
            // 6 faces × 4 unshared corners = 24 vertices; 6 faces × 2 triangles × 3 indices = 36.
            var vertices = new Vector3[24];
            var uv = new Vector2[24];
            var triangles = new int[36];
            Vector2[] quad = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            for (var f = 0; f < 6; f++)
            {
                for (var k = 0; k < 4; k++)
                {
                    vertices[f * 4 + k] = corners[faces[f][k]];
                    uv[f * 4 + k] = quad[k];
                }
                var b = f * 4;
                // Splits each quad into (b, b+1, b+2) and (b, b+2, b+3); face 2 has b = 8 and
                // fills triangles 12–17.
                new[] { b, b + 1, b + 2, b, b + 2, b + 3 }.CopyTo(triangles, f * 6);
            }
            var mesh = new Mesh { name = "StatusBlock", vertices = vertices, uv = uv, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
