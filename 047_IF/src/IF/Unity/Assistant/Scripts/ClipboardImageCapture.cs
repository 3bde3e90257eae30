/*
 * Reads an image from the Windows clipboard and returns it as PNG bytes, using user32 and kernel32
 * calls through P/Invoke. A registered clipboard format named "PNG" is preferred and its bytes are
 * returned unchanged. Otherwise a DIBV5 or DIB block is parsed by hand: header, colour table and
 * padded rows are decoded into a Unity Texture2D, which is then encoded to PNG. The registered
 * format id is cached in a static field shared by HasImage and GetImageAsPng. Format names can
 * only be enumerated while the clipboard is open, so one lookup opens its own session and the
 * other runs inside the session GetImageAsPng already holds.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Retrieves bitmap images from the system clipboard (e.g., after a screenshot).
    /// </summary>
    public static class ClipboardImageCapture
    {
        /// <summary>
        /// Returns true if the clipboard contains an image.
        /// </summary>
        public static bool HasImage() => WindowsClipboard.HasImage();

        /// <summary>
        /// Gets the clipboard image as PNG bytes. Returns null if no image or on failure.
        /// </summary>
        public static byte[] GetImageAsPng() => WindowsClipboard.GetImageAsPng();

        /// <summary>
        /// Every member calls Win32 clipboard and global-memory functions, so this path only works
        /// on Windows.
        /// </summary>
        private static class WindowsClipboard
        {
            // Standard clipboard formats
            private const uint CF_BITMAP = 2;   // GDI bitmap handle
            /// <summary>
            /// The numeric ids are the standard Win32 clipboard format constants.
            /// </summary>
            private const uint CF_DIB = 8;      // Device-independent bitmap (raw pixel data)
            private const uint CF_DIBV5 = 17;   // DIB with alpha channel

            /// <summary>
            /// Zero means "not found yet". Callers retry the lookup whenever it is still zero, and
            /// once set it is never looked up again.
            /// </summary>
            private static uint _cfPng;  // Registered format (if any app placed PNG on clipboard)

            [DllImport("user32.dll")]
            private static extern bool OpenClipboard(IntPtr hWndNewOwner);

            [DllImport("user32.dll")]
            private static extern bool CloseClipboard();

            [DllImport("user32.dll")]
            private static extern bool IsClipboardFormatAvailable(uint format);

            [DllImport("user32.dll")]
            private static extern IntPtr GetClipboardData(uint uFormat);

            [DllImport("user32.dll")]
            private static extern uint EnumClipboardFormats(uint format);

            [DllImport("user32.dll")]
            private static extern int GetClipboardFormatNameA(uint format, byte[] lpszFormatName, int cchMaxCount);

            [DllImport("kernel32.dll")]
            private static extern IntPtr GlobalLock(IntPtr hMem);

            [DllImport("kernel32.dll")]
            private static extern bool GlobalUnlock(IntPtr hMem);

            [DllImport("kernel32.dll")]
            private static extern int GlobalSize(IntPtr hMem);

            public static bool HasImage()
            {
                // The standard formats are checked first. The PNG check comes last because, while
                // _cfPng is still unknown, it opens the clipboard and enumerates every format.
                return IsClipboardFormatAvailable(CF_DIB) ||
                       IsClipboardFormatAvailable(CF_DIBV5) ||
                       IsClipboardFormatAvailable(CF_BITMAP) ||
                       HasPngFormat();
            }

            private static bool HasPngFormat()
            {
                if (_cfPng == 0)
                {
                    // If the lookup fails, for example because the clipboard is busy, _cfPng stays
                    // zero and the next call searches again.
                    _cfPng = FindRegisteredFormat("PNG");
                }

                return _cfPng != 0 && IsClipboardFormatAvailable(_cfPng);
            }

            private static uint FindRegisteredFormat(string name)
            {
                // When another window holds the clipboard, the method reports "no such format"
                // rather than waiting.
                if (!OpenClipboard(IntPtr.Zero))
                {
                    return 0;
                }

                try
                {
                    uint format = 0;
                    byte[] buf = new byte[256];
                    // EnumClipboardFormats starts at 0, returns the format after the one given,
                    // and returns 0 when the list ends. That 0 ends the loop.
                    while ((format = EnumClipboardFormats(format)) != 0)
                    {
                        // Predefined formats have no name, so len is 0 and they are skipped. The
                        // match ignores case, so "png" and "PNG" both count.
                        int len = GetClipboardFormatNameA(format, buf, buf.Length);
                        if (len > 0 && string.Equals(System.Text.Encoding.ASCII.GetString(buf, 0, len), name, StringComparison.OrdinalIgnoreCase))
                        {
                            return format;
                        }
                    }

                    return 0;
                }
                finally
                {
                    // The finally block closes the clipboard on every exit, including the early
                    // return of a match.
                    CloseClipboard();
                }
            }

            public static byte[] GetImageAsPng()
            {
                // Null is also returned when the clipboard cannot be opened, for example while
                // another window holds it.
                if (!OpenClipboard(IntPtr.Zero))
                {
                    return null;
                }

                try
                {
                    // Try registered PNG format first
                    if (_cfPng == 0)
                    {
                        // The clipboard is already open here, so the variant that skips
                        // OpenClipboard/CloseClipboard is used.
                        _cfPng = FindRegisteredFormatNoOpen("PNG");
                    }

                    if (_cfPng != 0 && IsClipboardFormatAvailable(_cfPng))
                    {
                        // An empty or missing PNG block falls through to the DIB path instead of
                        // being returned.
                        byte[] pngData = GetRawClipboardBytes(_cfPng);
                        if (pngData != null && pngData.Length > 0)
                        {
                            return pngData;
                        }
                    }

                    // Try DIBV5 first (has alpha), then DIB
                    uint format = 0;
                    // DIBV5 is checked before DIB because it can carry alpha. CF_BITMAP is not
                    // read here.
                    if (IsClipboardFormatAvailable(CF_DIBV5))
                    {
                        format = CF_DIBV5;
                    }
                    else if (IsClipboardFormatAvailable(CF_DIB))
                    {
                        format = CF_DIB;
                    }

                    if (format == 0)
                    {
                        return null;
                    }

                    // The handle belongs to the clipboard and is only locked and unlocked, never
                    // freed, by this code.
                    IntPtr hGlobal = GetClipboardData(format);
                    if (hGlobal == IntPtr.Zero)
                    {
                        return null;
                    }

                    IntPtr pData = GlobalLock(hGlobal);
                    if (pData == IntPtr.Zero)
                    {
                        return null;
                    }

                    try
                    {
                        int size = GlobalSize(hGlobal);
                        // 0x28 is 40 bytes, the BITMAPINFOHEADER size, so a block this small has
                        // no room for pixels.
                        if (size <= 0x28) // Must be larger than BITMAPINFOHEADER
                        {
                            return null;
                        }

                        byte[] dib = new byte[size];
                        Marshal.Copy(pData, dib, 0, size);

                        // Parse the BITMAPINFOHEADER to read dimensions and bit depth
                        int headerSize = BitConverter.ToInt32(dib, 0);
                        int width = BitConverter.ToInt32(dib, 4);
                        int rawHeight = BitConverter.ToInt32(dib, 8);
                        short bitCount = BitConverter.ToInt16(dib, 14);
                        int compression = BitConverter.ToInt32(dib, 16);
                        int clrUsed = BitConverter.ToInt32(dib, 32);

                        // Color table size (for 8-bit or less)
                        int colorTableSize = 0;
                        // For example, an 8-bit DIB with clrUsed 0 would get (1 << 8) * 4 = 1024
                        // bytes of table. Such depths are still rejected further down.
                        if (clrUsed > 0)
                        {
                            colorTableSize = clrUsed * 4;
                        }
                        else if (bitCount <= 8)
                        {
                            colorTableSize = (1 << bitCount) * 4;
                        }

                        // Compression 3 (BI_BITFIELDS) with older header format may have
                        // 3 color masks after the BITMAPINFOHEADER in the main data block
                        if (compression == 3 && headerSize < 52)
                        {
                            // For example, a 32-bit BI_BITFIELDS image with a 40-byte header has
                            // its pixels start at 40 + 12 = 52.
                            colorTableSize += 12;
                        }

                        int pixelOffset = headerSize + colorTableSize;

                        // Height: positive = bottom-up, negative = top-down
                        bool topDown = rawHeight < 0;
                        int height = Math.Abs(rawHeight);

                        // Pixel stride (rows are padded to DWORD boundaries)
                        int bytesPerPixel = bitCount / 8;
                        // Only 24-bit and 32-bit pixels hold direct colour; other depths are not converted.
                        if (bytesPerPixel < 3)
                        {
                            return null;
                        }
                        // Each row is rounded up to a multiple of 4 bytes. With width 3 at 24
                        // bits, (72 + 31) / 32 = 3 DWORDs gives a 12-byte row for 9 bytes of
                        // pixels.
                        int rowStride = ((width * bitCount + 31) / 32) * 4;

                        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                        Color32[] pixels = new Color32[width * height];
                        bool anyAlpha = false;

                        for (int y = 0; y < height; y++)
                        {
                            // DIB rows are stored bottom-to-top unless topDown
                            int dibRow = topDown ? y : (height - 1 - y);
                            int rowStart = pixelOffset + (dibRow * rowStride);

                            for (int x = 0; x < width; x++)
                            {
                                int pixelIdx = (y * width) + x;
                                int offset = rowStart + (x * bytesPerPixel);

                                // A pixel that would read past the copied block is skipped and
                                // keeps the default Color32 of all zeros.
                                if (offset + bytesPerPixel <= dib.Length)
                                {
                                    byte b = dib[offset];
                                    byte g = dib[offset + 1];
                                    byte r = dib[offset + 2];
                                    // DIB pixels are stored blue, green, red, then an optional
                                    // fourth byte. 24-bit pixels get alpha 255.
                                    byte a = bytesPerPixel >= 4 ? dib[offset + 3] : (byte)255;
                                    anyAlpha |= a != 0;

                                    pixels[pixelIdx] = new Color32(r, g, b, a);
                                }
                            }
                        }

                        // A fourth byte that is zero everywhere is reserved rather than alpha.
                        if (!anyAlpha)
                        {
                            // For example, a 32-bit screenshot whose fourth byte is 0 everywhere
                            // would otherwise encode as fully transparent. Here every pixel is
                            // made opaque.
                            for (int i = 0; i < pixels.Length; i++)
                            {
                                pixels[i].a = 255;
                            }
                        }

                        tex.SetPixels32(pixels);
                        tex.Apply();

                        byte[] png = tex.EncodeToPNG();
                        // The temporary texture is destroyed as soon as the PNG bytes exist, so
                        // each call leaves no texture behind.
                        UnityEngine.Object.Destroy(tex);

                        return png;
                    }
                    finally
                    {
                        // The memory is unlocked before the outer finally closes the clipboard.
                        GlobalUnlock(hGlobal);
                    }
                }
                finally
                {
                    CloseClipboard();
                }
            }

            /// <summary>
            /// Must run while the clipboard is open, because GetClipboardData only returns data
            /// inside a session. The whole block, as GlobalSize reports it, is copied into a new
            /// array.
            /// </summary>
            private static byte[] GetRawClipboardBytes(uint format)
            {
                IntPtr hGlobal = GetClipboardData(format);
                if (hGlobal == IntPtr.Zero)
                {
                    return null;
                }

                IntPtr pData = GlobalLock(hGlobal);
                if (pData == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    int size = GlobalSize(hGlobal);
                    if (size <= 0)
                    {
                        return null;
                    }

                    var data = new byte[size];
                    Marshal.Copy(pData, data, 0, size);
                    return data;
                }
                finally
                {
                    GlobalUnlock(hGlobal);
                }
            }

            /// <summary>
            /// Same search as FindRegisteredFormat, but without opening or closing the clipboard.
            /// That lets GetImageAsPng run it inside its own session.
            /// </summary>
            private static uint FindRegisteredFormatNoOpen(string name)
            {
                // Must be called within an already-open clipboard session
                uint format = 0;
                byte[] buf = new byte[256];
                while ((format = EnumClipboardFormats(format)) != 0)
                {
                    int len = GetClipboardFormatNameA(format, buf, buf.Length);
                    if (len > 0 && string.Equals(System.Text.Encoding.ASCII.GetString(buf, 0, len), name, StringComparison.OrdinalIgnoreCase))
                    {
                        return format;
                    }
                }

                return 0;
            }
        }
    }
}
