/*
 * These are unit-level tests of the input and UX components. Each test builds its components by
 * hand in an empty scene, setting their fields inside Engine.Deferred blocks before any frame
 * runs. Components are driven by pointer events sent straight to objects, console key commands,
 * and direct device state such as mouse delta and scroll. The cases cover outlines and tooltips,
 * idle detection, counted action-set suppression, toasts, camera-facing labels, the quality
 * slider, play and pause, persisted pro tips, headset activity and screen-ring layout. The
 * constructor and Dispose set and restore shared engine and input state, because keys, mouse delta
 * and frame delta otherwise carry over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPOOutline;
using IF.Unity.Interpolation.Scripts;
using IF.Unity.UI.ContentScreen.Scripts;
using IF.Unity.UI.Growl.Scripts;
using IF.Unity.UI.Input.Scripts;
using IF.Unity.UI.PlayerControls.Scripts;
using IF.Unity.UI.ProTip.Scripts;
using IF.Unity.UI.ScreenRing.Scripts;
using IF.Unity.UI.Tooltip.Scripts;
using IF.Unity.UX.Scripts;
using IF.Unity.XR.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Program.Tests
{
    public class InputUxTests : EngineTest
    {
        /// <summary>
        /// The frame delta is captured at construction, so Dispose can restore it after tests that
        /// change it to 1 or 0.5.
        /// </summary>
        private readonly float _frameDelta = Engine.FrameDelta;

        public InputUxTests()
        {
            // Quality level 0 is the starting point the slider test traces from.
            QualitySettings.SetQualityLevel(0);
            // The EventSystem makes EventSystem.current available for the PointerEventData that
            // Pointer builds.
            new GameObject("EventSystem", typeof(EventSystem));
        }

        public override void Dispose()
        {
            Engine.FrameDelta = _frameDelta;
            // Console key commands leave keys held, so every key still pressed is released here.
            foreach (var key in Keyboard.current.allKeys.Where(k => k.isPressed)) key.Release();
            Mouse.current.delta.Set(Vector2.zero);
            base.Dispose();
        }

        /// <summary>
        /// Key makes a single action bound to one keyboard key and wraps it in a reference that
        /// components can take.
        /// </summary>
        private static InputActionReference Key(string key) => InputActionReference.Create(new InputAction(key, binding: "<Keyboard>/" + key));

        /// <summary>
        /// Pointer sends the event straight to the target's GameObject, with no raycast or pointer
        /// position involved.
        /// </summary>
        private static void Pointer<T>(Component target, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
            => ExecuteEvents.Execute(target.gameObject, new PointerEventData(EventSystem.current), handler);

        /// <summary>
        /// Toasts collects the texts of every growl manager's TMP children, in hierarchy order.
        /// </summary>
        private static string[] Toasts() => Object.FindObjectsByType<GrowlManagerControl>(FindObjectsSortMode.None)
            .SelectMany(g => g.GetComponentsInChildren<TMP_Text>()).Select(t => t.text).ToArray();

        /// <summary>
        /// CrateTip is a tooltip provider with fixed simple and detailed texts, so the test can
        /// check the exact tooltip shown.
        /// </summary>
        private sealed class CrateTip : MouseToolTipProviderControl
        {
            public override bool HasSimpleToolTip => true;
            public override bool HasDetailedToolTip => true;
            public override string GetSimpleToolTip() => "Crate";
            public override string GetDetailedToolTip() => "Crate: 3 items";
        }

        /// <summary>
        /// Tooltips builds a manager whose copy action is the C key, with simple and detailed tip
        /// children wired in before it starts.
        /// </summary>
        private static MouseToolTipManagerControl Tooltips()
        {
            using (Engine.Deferred())
            {
                var manager = Make<MouseToolTipManagerControl>("Tooltips");
                manager.CopyAction = Key("c");
                manager.SimpleMouseToolTip = Tip(manager, "Simple");
                manager.DetailedMouseToolTip = Tip(manager, "Detailed");
                return manager;
            }
        }

        /// <summary>
        /// Tip makes a UI child whose TooltipValue is its own text component.
        /// </summary>
        private static MouseToolTipControl Tip(Component parent, string name)
        {
            var tip = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(MouseToolTipControl)).GetComponent<MouseToolTipControl>();
            tip.transform.SetParent(parent.transform, false);
            tip.TooltipValue = tip.GetComponent<TMP_Text>();
            return tip;
        }

        /// <summary>
        /// The crate has outlines on itself and on a Lid child, and all start disabled. Pointer
        /// enter and down enable every outline, show the hover and select objects, and show the
        /// detailed tooltip. Exit undoes the hover effects, while the select object stays until
        /// FireUnselect.
        /// </summary>
        [Fact]
        public void InteractableOutlinesAndShowsItsTooltipOnHover_AndRunsTapAndSelect()
        {
            var tooltips = Tooltips();
            InteractableControl crate;
            GameObject onHover = new GameObject("HoverPanel"), onSelect = new GameObject("SelectPanel");
            var taps = 0;
            using (Engine.Deferred())
            {
                crate = Make<InteractableControl>("Crate");
                crate.EnablePointerEvents = crate.HasTooltip = true;
                crate.gameObject.AddComponent<Outlinable>();
                new GameObject("Lid", typeof(Outlinable)).transform.SetParent(crate.transform, false);
                crate.gameObject.AddComponent<CrateTip>();
                crate.ObjectsToEnableOnHover.Add(onHover);
                crate.ObjectsToEnableOnSelect.Add(onSelect);
                crate.ActionsOnTap.Add(new UnityEvent());
                crate.ActionsOnTap[0].AddListener(() => taps++);
            }
            Engine.Run(1);
            Assert.DoesNotContain(crate.GetComponentsInChildren<Outlinable>(), o => o.enabled);

            Pointer(crate, ExecuteEvents.pointerEnterHandler);
            Pointer(crate, ExecuteEvents.pointerDownHandler);
            Assert.All(crate.GetComponentsInChildren<Outlinable>(), o => Assert.True(o.enabled));
            Assert.True(onHover.activeSelf && onSelect.activeSelf);
            Assert.True(tooltips.DetailedMouseToolTip.gameObject.activeSelf);
            Assert.Equal("Crate: 3 items", tooltips.DetailedMouseToolTip.Tooltip);
            // FireTap runs the listener added above exactly once.
            crate.FireTap();
            Assert.Equal(1, taps);

            Pointer(crate, ExecuteEvents.pointerExitHandler);
            Assert.False(crate.GetComponent<Outlinable>().enabled || onHover.activeSelf || tooltips.DetailedMouseToolTip.gameObject.activeSelf);
            crate.FireUnselect();
            Assert.False(onSelect.activeSelf);
        }

        [Fact]
        public void IdleIsReportedAfterQuietTimeAndEndsOnInputOrPointerMovement()
        {
            // With a frame delta of 1, each frame advances time by one unit, so the IdleTime of 5
            // is reached after five quiet frames.
            Engine.FrameDelta = 1f;
            IdleProviderControl idle;
            var hud = new GameObject("Hud");
            using (Engine.Deferred())
            {
                idle = Make<IdleProviderControl>();
                idle.IdleTime = 5;
                // Only the Move action on W counts as input, so the later W press ends idle.
                idle.Actions.Add(InputActionReference.Create(new InputActionMap("Player").AddAction("Move", binding: "<Keyboard>/w")));
                Make<IdleToggleControl>().ObjectsToToggle.Add(hud);
            }
            var seen = new List<bool>();
            // seen records every value the Idle stream emits. The final assert expects five
            // values, alternating and starting with true.
            idle.Idle.Subscribe(seen.Add);
            Engine.Run(1);
            Assert.True(hud.activeSelf);
            Engine.Run(5);
            Assert.False(hud.activeSelf);

            ConsoleInput.Execute("key w");
            Engine.Run(1);
            Assert.True(hud.activeSelf);
            // A mouse delta kept non-zero for 8 frames holds the hud on longer than IdleTime.
            // After the delta is zeroed, 6 quiet frames hide it again.
            Mouse.current.delta.Set(new Vector2(3, 0));
            Engine.Run(8);
            Assert.True(hud.activeSelf);
            Mouse.current.delta.Set(Vector2.zero);
            Engine.Run(6);
            Assert.Equal(new[] { true, false, true, false, true }, seen);
        }

        [Fact]
        public void InputActionSetsAreSuppressedByCountAndActionsSwitchObjects()
        {
            // The asset holds only the Player map. Fire lives in a separate Menu map, so the
            // toggles' suppression doesn't reach it.
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.AddActionMap("Player").AddAction("Look", binding: "<Mouse>/delta");
            var fire = new InputActionMap("Menu").AddAction("Fire", binding: "<Keyboard>/space");
            asset.Enable();
            InputActionSetToggleControl first, second;
            var panel = new GameObject("Panel");
            var crosshair = new GameObject("Crosshair");
            using (Engine.Deferred())
            {
                first = Make<InputActionSetToggleControl>();
                second = Make<InputActionSetToggleControl>();
                first.InputActionAssets = second.InputActionAssets = new[] { asset };
                var handler = Make<ActionHandlerControl>();
                handler.Actions.Add(InputActionReference.Create(fire));
                handler.ObjectsToDisableOnAction.Add(panel);
                var held = Make<InputFiredToggleInputControl>();
                held.action = Key("tab");
                held.ObjectsToToggleWhenFired.Add(crosshair);
            }
            Engine.Run(1);
            // Two toggles share the asset, and it stays disabled while either is enabled.
            // Disabling the first leaves it off, and only disabling the second re-enables it.
            Assert.False(asset.enabled);
            first.enabled = false;
            Assert.False(asset.enabled);
            second.enabled = false;
            Assert.True(asset.enabled);

            // Space fires the handler, which disables the panel. Holding Tab hides the crosshair,
            // and releasing Tab shows it again.
            ConsoleInput.Execute("key space");
            Assert.False(panel.activeSelf);
            ConsoleInput.Execute("key tab");
            Assert.False(crosshair.activeSelf);
            Keyboard.current.tabKey.Release();
            Assert.True(crosshair.activeSelf);
        }

        [Fact]
        public void MouseTooltipsFollowThePointerAndCopyToTheClipboard()
        {
            var tooltips = Tooltips();
            // The simple tip follows the pointer, so it must land exactly at the mouse position
            // (300, 200) with z 0.
            tooltips.SimpleMouseToolTip.UseMousePosition = true;
            new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            var button = Make<ButtonTooltip>("PauseButton");
            button.Tooltip = "Pause time";
            Engine.Run(1);

            Pointer(button, ExecuteEvents.pointerEnterHandler);
            Mouse.current.position.Set(new Vector2(300, 200));
            Engine.Run(1);
            Assert.Equal("Pause time", tooltips.SimpleMouseToolTip.Tooltip);
            Assert.Equal(new Vector3(300, 200, 0), tooltips.SimpleMouseToolTip.transform.position);

            // C copies the shown tooltip text into the system clipboard and raises a confirmation
            // toast.
            ConsoleInput.Execute("key c");
            Assert.Equal("Pause time", GUIUtility.systemCopyBuffer);
            Assert.Contains("Copied tooltip content to clipboard.", Toasts());

            Pointer(button, ExecuteEvents.pointerExitHandler);
            Assert.False(tooltips.SimpleMouseToolTip.gameObject.activeSelf);
        }

        [Fact]
        public void GrowlToastsShowForAWhileAsPlainText()
        {
            var growl = Make<GrowlManagerControl>();
            // Both toasts are shown with their exact text. The warning gets WarningColor, and rich
            // text is off, so the bold tags stay literal. With 0.5 seconds shown, all toasts are
            // removed within 60 frames.
            growl.SecondsShown = 0.5f;
            growl.AddNotification("Time has stopped.");
            growl.AddWarning("<b>orders</b> removed");
            var toasts = growl.GetComponentsInChildren<TMP_Text>();
            Assert.Equal(new[] { "Time has stopped.", "<b>orders</b> removed" }, toasts.Select(t => t.text));
            Assert.Equal(growl.WarningColor, toasts[1].color);
            Assert.False(toasts[1].richText);
            Assert.True(Engine.RunUntil(() => growl.transform.childCount == 0, 60));
        }

        [Fact]
        public void LabelsFaceTheCameraAndStepAsideWhenLookedDownOn_AndTheQualitySliderApplies()
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.transform;
            // With the camera at (10, 0, 0), the label's forward turns to +x after one frame,
            // facing the camera.
            camera.position = new Vector3(10, 0, 0);
            ActiveCameraLookatControl label;
            LabelRingOffsetControl name;
            using (Engine.Deferred())
            {
                label = Make<ActiveCameraLookatControl>();
                name = Make<LabelRingOffsetControl>();
                name.Distance = 2f;
                name.Speed = 100f;
            }
            Engine.Run(1);
            Assert.True(Vector3.Distance(new Vector3(1, 0, 0), label.transform.forward) < 0.01f);

            // The camera moves above the objects and pitches down 80 degrees. With a fast rotation
            // speed, within 3 frames the label returns to identity rotation, and the name label
            // offsets to x = 2, its Distance.
            camera.position = new Vector3(5, 20, 0);
            camera.rotation = Quaternion.Euler(80, 0, 0);
            label.RotationSpeed = 1000f;
            Engine.Run(3);
            Assert.True(Quaternion.Angle(Quaternion.identity, label.transform.rotation) < 0.1f);
            Assert.True(Vector3.Distance(new Vector3(2, 0, 0), name.transform.localPosition) < 0.01f);

            PlayerQualityControl quality;
            using (Engine.Deferred())
            {
                quality = Make<PlayerQualityControl>();
                quality.Slider = Make<Slider>();
                quality.CurrentQualityLabel = Make<TextMeshProUGUI>();
            }
            // The slider runs opposite to the level, so level = 2 − value. Level 0 shows as 2, and
            // setting 0 gives level 2, labelled "Low", once 40 frames have passed.
            Assert.Equal(2f, quality.Slider.value); // the slider's left end is the most expensive level
            quality.Slider.value = 0;
            Engine.Run(40);
            Assert.Equal(2, QualitySettings.GetQualityLevel());
            Assert.Equal("Low", quality.CurrentQualityLabel.text);
        }

        /// <summary>
        /// PlayerButton makes a button with a normal sprite and a separate pressed sprite, so the
        /// tests can tell which state a button shows.
        /// </summary>
        private static GameObject PlayerButton(string name, Sprite sprite, Sprite pressed)
        {
            var button = new GameObject(name, typeof(Image), typeof(Button));
            button.GetComponent<Image>().sprite = sprite;
            button.GetComponent<Button>().spriteState = new SpriteState { pressedSprite = pressed };
            return button;
        }

        [Fact]
        public void PlayAndPauseFromButtonsOrTheKeySwapTheButtonsAndSayWhatHappened()
        {
            var sprites = Enumerable.Range(0, 4).Select(_ => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero)).ToArray();
            PlayerControlsControl controls;
            using (Engine.Deferred())
            {
                controls = Make<PlayerControlsControl>();
                controls.PlayButton = PlayerButton("Play", sprites[0], sprites[1]);
                controls.PauseButton = PlayerButton("Pause", sprites[2], sprites[3]);
                controls.PauseAction = Key("p");
            }
            // At start the controls are playing, so Play is not clickable, shows its pressed
            // sprite, and no toast has appeared.
            Engine.Run(1);
            Assert.False(controls.PlayButton.GetComponent<Button>().interactable);
            Assert.Same(sprites[1], controls.PlayButton.GetComponent<Image>().sprite);
            Assert.Empty(Toasts());

            // Clicking Pause stops play, shows Pause's pressed sprite and makes Play clickable.
            // The P key then resumes, and each change adds a toast in order.
            ConsoleInput.Execute("click Pause");
            Assert.False(controls.IsPlaying);
            Assert.Same(sprites[3], controls.PauseButton.GetComponent<Image>().sprite);
            Assert.True(controls.PlayButton.GetComponent<Button>().interactable);
            ConsoleInput.Execute("key p");
            Assert.True(controls.IsPlaying);
            Assert.Equal(new[] { "Time has stopped.", "Time has resumed." }, Toasts());
        }

        /// <summary>
        /// ProTips builds a manager and a tip named WelcomeTip, with its text fields and its show
        /// and dismiss scalers. The dismiss scaler shrinks to 0.
        /// </summary>
        private static (ProTipManagerControl, ProTipControl) ProTips()
        {
            using (Engine.Deferred())
            {
                var manager = Make<ProTipManagerControl>("ProTips");
                var tip = Make<ProTipControl>("WelcomeTip");
                tip.TitleValue = Make<TextMeshPro>();
                tip.ContentValue = Make<TextMeshPro>();
                tip.ShowScaler = Make<InterpolatedScaleControl>();
                tip.DismissScaler = Make<InterpolatedScaleControl>();
                tip.DismissScaler.TargetScale = 0f;
                return (manager, tip);
            }
        }

        [Fact]
        public void DismissedProTipsStayHiddenOnTheNextRunAndTheSwitchHidesThemAll()
        {
            // A tip counts as shown while it still faces the camera and its dismiss scaler hasn't
            // started.
            static bool Shown(ProTipControl t) => t.GetComponent<ActiveCameraLookatControl>().enabled && !t.DismissScaler.enabled;
            var (manager, tip) = ProTips();
            Engine.Run(1);
            Assert.True(Shown(tip));
            Assert.Equal("Sample Protip", tip.ContentValue.text);

            // Dismissing hides the tip. After Engine.Reset the rebuilt manager lists WelcomeTip as
            // dismissed, so the rebuilt tip starts hidden.
            tip.Dismiss();
            Assert.False(Shown(tip));
            Engine.Reset();
            (manager, tip) = ProTips();
            Engine.Run(1);
            Assert.Contains("WelcomeTip", manager.Value.DismissedTips);
            Assert.False(Shown(tip));

            // Toggle turns ShowProTips off, and the value survives a reset and rebuild.
            manager.Toggle();
            Assert.False(manager.ShowProTips);
            Engine.Reset();
            (manager, _) = ProTips();
            Engine.Run(1);
            Assert.False(manager.ShowProTips);
        }

        [Fact]
        public void HeadsetCountsAsActiveWhileItsPoseKeepsChanging()
        {
            // With a frame delta of 0.5, two frames are one second. The pose key's press reports
            // the headset active, and six more frames, three seconds, pass MaxIdleTimeSeconds of
            // 2, reporting it inactive.
            Engine.FrameDelta = 0.5f;
            XrToggleControl xr;
            using (Engine.Deferred())
            {
                xr = Make<XrToggleControl>();
                xr.HmdPositionChanged = Key("h");
                xr.MaxIdleTimeSeconds = 2f;
            }
            var seen = new List<bool>();
            xr.HmdUpdated.Subscribe(seen.Add);
            Engine.Run(2);
            ConsoleInput.Execute("key h");
            Engine.Run(2);
            Assert.Equal(new[] { false, true }, seen);
            Engine.Run(6);
            Assert.Equal(new[] { false, true, false }, seen);
        }

        [Fact]
        public void ScreenRingPlacesTitledScreensOnACircleAndTurnsOnTheAlternateKeys()
        {
            GameObject prefab;
            // The screen prefab is built inside Engine.Assets with a Title text, and each added
            // screen copies that text from its name.
            using (Engine.Assets())
            {
                prefab = new GameObject("Screen", typeof(PanelContentControl));
                var title = new GameObject("Title", typeof(TextMeshPro));
                title.transform.SetParent(prefab.transform, false);
                prefab.GetComponent<PanelContentControl>().Title = title.GetComponent<TMP_Text>();
            }
            ScreenRingContentManagerControl ring;
            using (Engine.Deferred())
            {
                ring = Make<ScreenRingContentManagerControl>("Ring");
                ring.ContentScreen = prefab;
                ring.DistanceFromCenter = 10f;
                ring.TurnDegree = 15;
                ring.GetComponent<ScreenRingControl>().NextAction = Key("rightArrow");
            }
            Engine.Run(1);

            // The first screen sits 10 units out at 15 degrees, at (10 cos 15°, 0, 10 sin 15°) =
            // (9.659, 0, 2.588). Its forward points back toward the centre.
            var orders = ring.AddScreen("Orders");
            ring.AddScreen("Payments");
            Assert.True(Vector3.Distance(new Vector3(9.659f, 0, 2.588f), orders.transform.localPosition) < 0.01f);
            Assert.True(Vector3.Distance(new Vector3(-0.966f, 0, -0.259f), orders.transform.forward) < 0.01f);
            Assert.Equal("Orders", orders.GetComponentInChildren<TMP_Text>().text);
            Assert.True(ring.TryGetScreen("Payments", out _));

            var rotation = ring.GetComponent<InterpolatedRotationControl>();
            // The unshifted next key leaves the target at 0. With Shift held, the same key sets it
            // to -45.
            ConsoleInput.Execute("key rightArrow");
            Assert.Equal(0f, rotation.TargetYRotation);
            ConsoleInput.Execute("key leftShift");
            ConsoleInput.Execute("key rightArrow");
            Assert.Equal(-45f, rotation.TargetYRotation);
        }
    }
}
