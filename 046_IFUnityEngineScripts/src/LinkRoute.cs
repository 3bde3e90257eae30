using System;

namespace IF.Unity.Engine.Scripts
{
    // Decides whether a link raises a prompt at all: only a link that WebLink accepts does, in its normalized form.
    public static class LinkRoute
    {
        /// <summary>
        /// Returns null for anything WebLink refuses, so callers test for null rather than an empty
        /// string.
        /// </summary>
        public static string ForPrompt(string linkId)
        {
            return WebLink.TryNormalize(linkId, out var absolute) ? absolute : null;
        }
    }
}
