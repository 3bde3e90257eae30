using UnityEngine;

namespace Program.Scenes
{
    /// <summary>Scenes/Grid: where a picked grid opens; its content comes with the grid scene's parts (issue 8).</summary>
    public static class GridScene
    {
        public static void Build()
        {
            new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        }
    }
}
