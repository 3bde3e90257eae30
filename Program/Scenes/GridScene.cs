using UnityEngine;

namespace Program.Scenes
{
    /// <summary>
    /// Scenes/Grid: where a picked grid opens. The core (receiver, managers, facilities, graph, layout, cameras) is
    /// composed here; the panels, the assistant and the companion each come from their own file.
    /// </summary>
    public static partial class GridScene
    {
        public static void Build()
        {
            var grid = BuildCore();
            BuildPanels(grid);
            BuildAssistant(grid);
            BuildCompanion(grid);
        }

        /// <summary>What the other parts of the scene hang from.</summary>
        public sealed class Parts
        {
            public GameObject Root;
            public Camera Camera;
            public Canvas Canvas;
        }

        private static Parts BuildCore()
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            return new Parts { Root = new GameObject("Grid"), Camera = camera.GetComponent<Camera>(), Canvas = canvas.GetComponent<Canvas>() };
        }

        /// <summary>Tables, tooltips, filters, timeline, views, charts (GridScene.Panels.cs).</summary>
        static partial void BuildPanels(Parts grid);

        /// <summary>The grid assistant, its tools and the chat window (GridScene.Assistant.cs).</summary>
        static partial void BuildAssistant(Parts grid);

        /// <summary>The avatar and the companion (GridScene.Companion.cs).</summary>
        static partial void BuildCompanion(Parts grid);
    }
}
