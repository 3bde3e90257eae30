using System;

namespace IF.Unity.Engine.Scripts
{
    // One decision on what may be opened as a link: http(s), absolute, bounded, nothing else.
    public static class WebLink
    {
        public const int MaxLength = 4096;

        /// <summary>
        /// Returns the absolute URI only for http and https. `mailto:`, `file://`, `javascript:`-shaped hrefs,
        /// relative paths and padded text are all refused; a tag carrying one should be treated as no tag.
        /// </summary>
        public static bool TryNormalize(string url, out string absolute)
        {
            absolute = null;
            // The length check comes before parsing so an oversized string is never handed to Uri.
            if (string.IsNullOrWhiteSpace(url) || url.Length > MaxLength) return false;

            // Leading or trailing space is not an address and must not be handed back as one.
            if (!string.Equals(url, url.Trim(), StringComparison.Ordinal)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return false;

            // AbsoluteUri is the normalized form, which may differ from the input in case and
            // escaping.
            absolute = parsed.AbsoluteUri;
            return true;
        }

        public static bool IsWeb(string url) => TryNormalize(url, out _);

        /// <summary>
        /// The normalized web link as a single-line label that is safe to draw, or empty when it is not a web link.
        /// </summary>
        public static string Display(string url)
        {
            if (!TryNormalize(url, out var absolute)) return string.Empty;
            // Line breaks are dropped so the label stays on one line.
            return UntrustedText.ForPlainLabel(absolute, keepLineBreaks: false);
        }
    }
}
