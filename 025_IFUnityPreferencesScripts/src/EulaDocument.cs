using System;
using System.Text.RegularExpressions;

namespace IF.Unity.Preferences.Scripts
{
    /// <summary>
    /// One legal document as this package sees it: which document it is,
    /// what its version line says, and the text as read.
    /// </summary>
    /// <remarks>
    /// Paths are deliberately absent: where a document comes from is
    /// configuration; what the person agreed to is this document's
    /// identity and text.
    /// </remarks>
    public sealed class EulaDocument
    {
        /// <summary>
        /// Names the document this preferences package presents.
        /// </summary>
        public const string DesktopClientDocumentId = "desktop-client-eula";

        /// <summary>
        /// Multiline lets ^ and $ match per line; \r? tolerates Windows line endings. The version
        /// is the first run of non-space characters, so "**Template Version:** 2.1 draft" fails to
        /// match rather than storing "2.1".
        /// </summary>
        private static readonly Regex VersionLine = new Regex(
            @"^\*\*Template Version:\*\*[ \t]*(?<version>\S+)[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        private EulaDocument(string documentId, string version, string text)
        {
            DocumentId = documentId;
            Version = version;
            Text = text;
        }

        public string DocumentId { get; }
        public string Version { get; }
        public string Text { get; }

        /// <summary>
        /// Reads the document's version from its own text rather than
        /// from a filename: the <c>**Template Version:**</c> line. Fails
        /// when the identity or text is missing or no such line exists.
        /// </summary>
        public static bool TryParse(string documentId, string text, out EulaDocument document)
        {
            document = null;

            // Whitespace-only text is allowed through here but cannot contain the version line, so
            // it still fails.
            if (string.IsNullOrWhiteSpace(documentId) || string.IsNullOrEmpty(text)) return false;

            // Only the first matching line counts when the text holds several.
            Match match = VersionLine.Match(text);
            if (!match.Success) return false;

            document = new EulaDocument(documentId, match.Groups["version"].Value, text);
            return true;
        }

        public override string ToString()
        {
            return DocumentId + " " + Version;
        }
    }
}
