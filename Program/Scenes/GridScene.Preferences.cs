using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.Dialog.Scripts;
using IF.Unity.UI.ProTip.Scripts;
using IF.Unity.UX.Scripts;
using Program.Scenes.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Program.Scenes
{
    public static partial class GridScene
    {
        /// <summary>
        /// What the preferences drive in the grid: the sky (the skybox), the prompt a sustained frame-rate drop raises
        /// (the frame-rate check; it reads the scene's frame-rate monitor), and the pro tip by the avatar's way in with
        /// the switch for all tips (the tips' own file).
        /// </summary>
        static partial void BuildPreferences(Parts grid)
        {
            using var wiring = Engine.Deferred();
            var canvas = grid.Canvas.transform;
            SkyBuilder.Build();

            var quality = DialogParts.Dialog<QualityDegradedModalControl>(canvas, "QualityPrompt", "Quality is degraded", out var panel);
            quality.MessageLabel = DialogParts.Label(panel, "Message");
            quality.LowerQualityButton = DialogParts.Button(panel, "LowerQuality", "Lower the quality", () => { quality.OnLowerQuality(); quality.Close(); }).gameObject;
            var never = DialogParts.Child(panel, "NeverAsk", typeof(Toggle)).GetComponent<Toggle>();
            DialogParts.Label(never.transform, "Label", "Don't ask again");
            never.onValueChanged.AddListener(_ => quality.OnNeverAskAgain());
            DialogParts.Button(panel, "Close", "Close", quality.Close);

            var show = DialogParts.Child(canvas, "ProTips", typeof(Toggle)).GetComponent<Toggle>();
            DialogParts.Label(show.transform, "Label", "Pro tips");
            CompanionBuilder.Wire(new GameObject("ProTipManager", typeof(ProTipManagerControl)).GetComponent<ProTipManagerControl>(), "_toggle", show);
            var tip = Child(grid.Root.transform, "GridTip", typeof(ActiveCameraLookatControl), typeof(ProTipControl)).GetComponent<ProTipControl>();
            tip.transform.position = AvatarSpawn + new Vector3(0f, 2f, 4f);
            (tip.Title, tip.Content) = ("Pro tip", "Tap a trace block to step into its trace in the diagnostics room. The Chat button asks Tessa about the grid.");
            // The panel grows in when the tip shows and shrinks away when it is dismissed or all tips are switched off.
            var tipPanel = Child(tip.transform, "Panel");
            tipPanel.transform.localScale = Vector3.zero;
            tip.ShowScaler = tipPanel.AddComponent<InterpolatedScaleControl>();
            tip.DismissScaler = tipPanel.AddComponent<InterpolatedScaleControl>();
            (tip.ShowScaler.ScaleRate, tip.DismissScaler.ScaleRate, tip.DismissScaler.TargetScale) = (4f, 4f, 0f);
            tip.TitleValue = Child(tipPanel.transform, "Title", typeof(TextMeshPro)).GetComponent<TMP_Text>();
            tip.ContentValue = Child(tipPanel.transform, "Content", typeof(TextMeshPro)).GetComponent<TMP_Text>();
            DialogParts.Button(tipPanel.transform, "Dismiss", "Got it", tip.Dismiss);
        }
    }
}
