using IF.Unity.UI.Dialog.Scripts;
using UnityEngine;
using UnityEngine.StandIn;

namespace Program.Scenes.Shared
{
    /// <summary>
    /// The licence gate: the agreement dialog, which nothing gets past but its Accept button. The scene wires
    /// <see cref="EulaAcceptanceModalControl.OnAccepted"/> to what may go on once the agreement is accepted.
    /// </summary>
    public static class EulaGateBuilder
    {
        /// <summary>The agreement shipped with the build: Resources/EULA.md under the data folder.</summary>
        public const string AgreementResource = "EULA";

        public static EulaAcceptanceModalControl Build(Transform parent) => Build(parent, Resources.Load<TextAsset>(AgreementResource));

        public static EulaAcceptanceModalControl Build(Transform parent, TextAsset agreement)
        {
            // Wired before the dialog wakes, as a scene's fields are.
            using var wiring = Engine.Deferred();
            var dialog = DialogParts.Child(parent, "EulaDialog", typeof(EulaAcceptanceModalControl)).GetComponent<EulaAcceptanceModalControl>();
            var panel = DialogParts.Panel(dialog.transform, out var title);
            dialog.DefaultTitle = "Licence agreement";
            dialog.Exclusive = true;
            dialog.Title = title;
            dialog.DialogPanel = panel;
            dialog.EulaText = agreement;
            dialog.VersionLabel = DialogParts.Label(panel.transform, "Version");
            dialog.Scroll = DialogParts.Scroll(panel.transform, out var content);
            dialog.BodyTemplate = DialogParts.Label(content, "Body");
            dialog.AcceptButton = DialogParts.Button(panel.transform, "Accept", "Accept", dialog.Accept);
            DialogParts.Button(panel.transform, "Decline", "Decline", dialog.Decline);
            return dialog;
        }
    }
}
