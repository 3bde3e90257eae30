/*
 * Builds the file URL of the chat UI's entry page inside Unity's StreamingAssets folder.
 */
using UnityEngine;

namespace IF.Unity.Chat.Scripts
{
    public static class ChatUiLocation
    {
        public const string FolderName = "ChatUI";
        public const string EntryFile = "index.html";

        public static string GetUrl()
        {
            var absolute = Application.streamingAssetsPath + "/" + FolderName + "/" + EntryFile;
            return ToFileUrl(absolute);
        }

        public static string ToFileUrl(string absolutePath)
        {
            var normalized = (absolutePath ?? string.Empty).Replace('\\', '/');
            return normalized.StartsWith("/")
                ? "file://" + normalized
                : "file:///" + normalized;
        }
    }
}
