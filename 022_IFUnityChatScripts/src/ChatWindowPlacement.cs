/*
 * Stores a chat window rectangle, keeps it partly over the canvas, and round-trips it through a
 * comma-separated string in invariant culture. ToString writes each value with the "R" format, and
 * TryParse reads back exactly four numbers. ClampTo and Matches both return results without
 * changing the instance.
 */
using System;
using System.Globalization;

namespace IF.Unity.Chat.Scripts
{
    public sealed class ChatWindowPlacement
    {
        public const float MinimumVisible = 80f;

        public ChatWindowPlacement()
        {
        }

        public ChatWindowPlacement(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        /// <summary>
        /// Width and height are held between 80 and the canvas size, or 80 if the canvas is
        /// smaller. X and Y are then bounded symmetrically around zero. Example: with a 1000x800
        /// canvas and a 400x300 window at X 900, maxX = 500 + 200 - 80 = 620, so X becomes 620.
        /// </summary>
        public ChatWindowPlacement ClampTo(float canvasWidth, float canvasHeight)
        {
            var width = Math.Min(Math.Max(Width, MinimumVisible), Math.Max(canvasWidth, MinimumVisible));
            var height = Math.Min(Math.Max(Height, MinimumVisible), Math.Max(canvasHeight, MinimumVisible));
            var overlapX = canvasWidth * 0.5f;
            var overlapY = canvasHeight * 0.5f;
            var maxX = overlapX + (width * 0.5f) - MinimumVisible;
            var maxY = overlapY + (height * 0.5f) - MinimumVisible;
            return new ChatWindowPlacement(
                Math.Min(Math.Max(X, -maxX), maxX),
                Math.Min(Math.Max(Y, -maxY), maxY),
                width,
                height);
        }

        public override string ToString()
        {
            return string.Join(",", new[]
            {
                X.ToString("R", CultureInfo.InvariantCulture),
                Y.ToString("R", CultureInfo.InvariantCulture),
                Width.ToString("R", CultureInfo.InvariantCulture),
                Height.ToString("R", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Fails unless there are exactly four finite numbers with positive width and height;
        /// placement stays null on failure. For example, "10,20,300,400" parses, while
        /// "10,20,0,400" and "10,20,300" do not.
        /// </summary>
        public static bool TryParse(string value, out ChatWindowPlacement placement)
        {
            placement = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            var parts = value.Split(',');
            if (parts.Length != 4) return false;
            var values = new float[4];
            for (var i = 0; i < 4; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
                if (float.IsNaN(values[i]) || float.IsInfinity(values[i])) return false;
            }

            if (values[2] <= 0f || values[3] <= 0f) return false;
            placement = new ChatWindowPlacement(values[0], values[1], values[2], values[3]);
            return true;
        }

        /// <summary>
        /// Counts placements as matching when every field differs by less than one unit, so small
        /// float differences do not register as a change.
        /// </summary>
        public bool Matches(ChatWindowPlacement other)
        {
            if (other == null) return false;
            return Math.Abs(X - other.X) < 1f &&
                   Math.Abs(Y - other.Y) < 1f &&
                   Math.Abs(Width - other.Width) < 1f &&
                   Math.Abs(Height - other.Height) < 1f;
        }
    }
}
