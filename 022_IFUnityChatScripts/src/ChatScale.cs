/*
 * Keeps a display scale between 0.75 and 3.0 at two decimals, stepping by 0.1 for zooming in and
 * out.
 */
using System;

namespace IF.Unity.Chat.Scripts
{
    public sealed class ChatScale
    {
        public const float Default = 1.35f;
        public const float Minimum = 0.75f;
        public const float Maximum = 3.0f;
        public const float Step = 0.1f;

        /// <summary>
        /// NaN falls back to Default. For example, 5 becomes 3.0 and 1.237 becomes 1.24.
        /// </summary>
        public float Clamp(float scale)
        {
            if (float.IsNaN(scale)) return Default;
            return (float)Math.Round(Math.Min(Maximum, Math.Max(Minimum, scale)), 2, MidpointRounding.AwayFromZero);
        }

        public float In(float current)
        {
            return Clamp(Clamp(current) + Step);
        }

        public float Out(float current)
        {
            return Clamp(Clamp(current) - Step);
        }
    }
}
