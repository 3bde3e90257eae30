using System;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Encoding helper for the shared-context image thumbnail: downscale to fit the longest
    /// edge, re-encode as PNG, base64, wrap as a data-URI.
    /// </summary>
    public static class ImageThumbnail
    {
        /// <summary>Longest edge of the attached thumbnail, in pixels.</summary>
        public const int MaxEdge = 120;

        /// <summary>
        /// Downscales a captured image to fit <see cref="MaxEdge"/> on its longest edge, re-encodes
        /// it as PNG, and wraps the result as a base64 data-URI the shared context expects.
        /// Returns null when the input bytes could not be decoded, when downscaling fails, or
        /// when encoding yields no bytes.
        /// </summary>
        /// <param name="pngBytes">PNG-encoded bytes captured from the device (e.g. <c>Camera.Render → EncodeToPNG</c>).</param>
        public static string ToDataUri(byte[] pngBytes)
        {
            if (pngBytes == null || pngBytes.Length == 0)
            {
                return null;
            }

            Texture2D source = null;
            Texture2D thumb = null;
            try
            {
                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                source = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                // False when the bytes cannot be decoded.
                if (!source.LoadImage(pngBytes))
                {
                    return null;
                }

                // A 480x240 source gives scale min(0.25, 0.5) = 0.25, so the thumbnail is 120x60.
                float scale = Mathf.Min(MaxEdge / (float)source.width, MaxEdge / (float)source.height);
                // When the image already fits, the input bytes are returned unchanged without
                // re-encoding.
                if (scale >= 1f)
                {
                    // Already at or below the cap; pass the original bytes through.
                    return "data:image/png;base64," + Convert.ToBase64String(pngBytes);
                }

                // The floor of 1 keeps extreme aspect ratios from rounding to zero: 1200x4 scales
                // by 0.1, and 0.4 rounds to 0, so the height becomes 1.
                int width = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
                int height = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));

                thumb = Downscale(source, width, height);
                byte[] encoded = thumb.EncodeToPNG();
                if (encoded == null)
                {
                    return null;
                }

                return "data:image/png;base64," + Convert.ToBase64String(encoded);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (source != null)
                {
                    // Both textures are destroyed on every path, including the early returns.
                    UnityEngine.Object.Destroy(source);
                }
                if (thumb != null)
                {
                    UnityEngine.Object.Destroy(thumb);
                }
            }
        }

        private static Texture2D Downscale(Texture2D source, int width, int height)
        {
            Texture2D result = new(width, height, TextureFormat.RGBA32, mipChain: false);
            Color[] pixels = new Color[width * height];

            for (int y = 0; y < height; y++)
            {
                // Samples at pixel centres. v and SetPixels both count rows from the bottom, so
                // orientation is preserved.
                float v = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width;
                    pixels[y * width + x] = source.GetPixelBilinear(u, v);
                }
            }

            result.SetPixels(pixels);
            result.Apply(updateMipmaps: false);
            return result;
        }
    }
}
