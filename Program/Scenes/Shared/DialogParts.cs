/*
 * Builds the shared dialogs' UI hierarchies in code, as plain GameObjects rather than prefabs.
 * Child is the base: every other helper makes its objects through it, so each gets a RectTransform
 * and the given components and is parented under the caller's transform. Label and Button nest a
 * text label. Panel makes the hidden panel with its Title. Dialog hooks a ModalDialogControl up to
 * such a panel, and Scroll links a ScrollRect to its viewport and content.
 */
using System;
using System.Linq;
using IF.Unity.UI.Dialog.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Program.Scenes.Shared
{
    /// <summary>The UI pieces the shared dialogs are composed of, as a prefab would hold them.</summary>
    internal static class DialogParts
    {
        public static GameObject Child(Transform parent, string name, params Type[] components)
        {
            // RectTransform is prepended, so even a call with no components yields a UI element.
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            // Passing false keeps the local pose, so the child sits at its parent's origin instead
            // of keeping a world position; a null parent leaves it at the scene root.
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static TMP_Text Label(Transform parent, string name, string text = "")
        {
            var label = Child(parent, name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = text;
            return label;
        }

        public static Button Button(Transform parent, string name, string label, UnityAction onClick = null)
        {
            var button = Child(parent, name, typeof(Image), typeof(Button)).GetComponent<Button>();
            Label(button.transform, "Label", label);
            // Without onClick the button has no listener until the caller adds one.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>The dialog's panel with its title, inactive until the dialog opens.</summary>
        public static GameObject Panel(Transform dialog, out Text title)
        {
            var panel = Child(dialog, "Panel", typeof(Image), typeof(VerticalLayoutGroup));
            panel.SetActive(false);
            title = Child(panel.transform, "Title", typeof(Text)).GetComponent<Text>();
            return panel;
        }

        /// <summary>A modal dialog on <paramref name="canvas"/>: its control, title and panel (closed); its rows go under <paramref name="panel"/>.</summary>
        public static T Dialog<T>(Transform canvas, string name, string title, out Transform panel) where T : ModalDialogControl
        {
            var dialog = Child(canvas, name, typeof(T)).GetComponent<T>();
            dialog.DefaultTitle = title;
            // Panel fills titleText through its out parameter; the control needs both the panel
            // and its Title.
            dialog.DialogPanel = Panel(dialog.transform, out var titleText);
            dialog.Title = titleText;
            panel = dialog.DialogPanel.transform;
            return dialog;
        }

        /// <summary>A vertical scroll view; rows go under <paramref name="content"/>.</summary>
        public static ScrollRect Scroll(Transform parent, out RectTransform content)
        {
            var scroll = Child(parent, "Scroll", typeof(ScrollRect)).GetComponent<ScrollRect>();
            var viewport = Child(scroll.transform, "Viewport", typeof(RectMask2D));
            // Content sits under the viewport so the RectMask2D there clips the rows; the cast
            // holds because Child always adds a RectTransform.
            content = (RectTransform)Child(viewport.transform, "Content", typeof(VerticalLayoutGroup)).transform;
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = content;
            return scroll;
        }
    }
}
