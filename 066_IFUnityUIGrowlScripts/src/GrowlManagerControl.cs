using IF.Unity.Engine.Scripts;
using TMPro;
using UnityEngine;

namespace IF.Unity.UI.Growl.Scripts
{
    /// <summary>
    /// Short notices ("toasts") shown under this object for <see cref="SecondsShown"/> seconds, newest last.
    /// </summary>
    public class GrowlManagerControl : StrictMonoBehaviour
    {
        [Tooltip("One per notice. Left empty, a plain TextMeshPro label is made.")]
        public TMP_Text ToastPrefab;

        public float SecondsShown = 5f;

        public Color NotificationColor = Color.white;
        public Color WarningColor = Color.yellow;

        public void AddNotification(string text)
        {
            Debug.Log("[Growl] " + text);
            Show(text, NotificationColor);
        }

        /// <summary>A notice whose text comes from outside (service names, telemetry): clipped and made rich-text safe.</summary>
        public void AddNotificationSafe(string text) => AddNotification(RichTextSafe.Text(text, SafeLength));

        public void AddWarningSafe(string text) => AddWarning(RichTextSafe.Text(text, SafeLength));

        private const int SafeLength = 200;

        public void AddWarning(string text)
        {
            Debug.LogWarning("[Growl] " + text);
            Show(text, WarningColor);
        }

        private void Show(string text, Color color)
        {
            var toast = ToastPrefab != null
                ? Instantiate(ToastPrefab, transform)
                : new GameObject("Toast", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            toast.transform.SetParent(transform, false);
            toast.name = "Toast";
            // Shown as plain text, so markup in a service or file name is never drawn.
            toast.richText = false;
            toast.color = color;
            toast.text = text;
            Destroy(toast.gameObject, SecondsShown);
        }
    }
}
