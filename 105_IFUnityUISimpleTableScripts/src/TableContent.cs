using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace IF.Unity.UI.SimpleTable.Scripts
{
    /// <summary>The text of one table cell and the colour it is drawn in.</summary>
    public class TableContent
    {
        public TableContent(string text) : this(Color.white, text)
        {
        }

        public TableContent(Color color, string text)
        {
            Color = color;
            Text = text ?? string.Empty;
        }

        public Color Color { get; }

        public string Text { get; }

        /// <summary>A bright colour of its own for any text (a GUID, a shard key, a service name); the same text always gives the same colour.</summary>
        public static Color GetColorFromGuid(string value)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
            return Color.HSVToRGB(hash[0] / 256f, 0.45f + hash[1] / 1024f, 1f);
        }
    }
}
