using DynamicPanels;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.VuplexBridge.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.Windows.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Program.Scenes.Shared
{
    /// <summary>The chat window: a panels canvas hosting the chat tab for the assistant, its zoom keys, a Chat button and
    /// the prompt a chat link opens through.</summary>
    public static class ChatWindowBuilder
    {
        public static ChatWindowHost Build(Transform canvas, AssistantController controller)
        {
            var panels = DialogParts.Child(canvas, "ChatPanels", typeof(DynamicPanelsCanvas), typeof(ChatWindowManager));
            ((RectTransform)panels.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            var host = panels.AddComponent<ChatWindowHost>();
            host.WindowManager = panels.GetComponent<ChatWindowManager>();
            host.Controller = controller;
            var zoom = panels.AddComponent<ChatZoomControl>();
            zoom.ZoomInAction = InputActionReference.Create(new InputAction("Chat zoom in", binding: "<Keyboard>/equals"));
            zoom.ZoomOutAction = InputActionReference.Create(new InputAction("Chat zoom out", binding: "<Keyboard>/minus"));
            DialogParts.Button(canvas, "Chat", "Chat", host.OpenChatTab);

            // The prompt the host finds when the chat page asks to open a link: the address, then Open or Cancel.
            var prompt = DialogParts.Dialog<OpenUrlModalControl>(canvas, "OpenUrl", "Open this link in your browser?", out var panel);
            prompt.UrlValueLabel = DialogParts.Label(panel, "Url");
            DialogParts.Button(panel, "Open", "Open", () => { prompt.OpenPromptedUrl(); prompt.Close(); });
            DialogParts.Button(panel, "Cancel", "Cancel", prompt.Close);
            return host;
        }
    }
}
