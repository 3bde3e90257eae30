using DynamicPanels;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.VuplexBridge.Scripts;
using IF.Unity.UI.Windows.Scripts;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Program.Scenes.Shared
{
    /// <summary>The chat window: a panels canvas hosting the chat tab for the assistant, its zoom keys, and a Chat button.</summary>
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
            return host;
        }
    }
}
