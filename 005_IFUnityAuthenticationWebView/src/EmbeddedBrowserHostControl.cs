using UnityEngine;

using IF.Unity.Engine.Scripts;

namespace IF.Unity.Authentication.WebView
{
    /// <summary>Marks the RectTransform container the embedded sign-in browser is hosted in.</summary>
    public class EmbeddedBrowserHostControl : StrictMonoBehaviour
    {
        /// <summary>
        /// Container the sign-in browser is parented to and activated in; it can be left inactive
        /// until sign-in starts.
        /// </summary>
        public RectTransform Host;
    }
}
