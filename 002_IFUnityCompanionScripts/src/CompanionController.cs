using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions.Context;
using IF.Unity.Assistant.Scripts;
using IF.Unity.Chat.Scripts;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Canvas.Scripts;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IF.Unity.Companion.Scripts;

/// <summary>
///   Model attached to the Open Space component.
/// </summary>
public class CompanionController : InteractableControl, ILateUpdateBehaviour
{
    /// <summary>
    ///   When enabled, pitch and roll are zeroed every LateUpdate on
    ///   the Companion root and the animator's child transform. Defends
    ///   against clips with baked root rotation curves that would
    ///   leave Boop tilted.
    /// </summary>
    [Header("Body Integrity")]
    [Tooltip("When enabled, pitch and roll are zeroed every LateUpdate on the Companion root and the animator's child transform. Defends against clips with baked root rotation curves that would leave Boop tilted.")]
    [SerializeField]
    private bool _keepUpright = true;

    /// <summary>
    ///   When enabled, the animator is force-reset to the Motions idle
    ///   state if it drifts elsewhere outside an active skit. Throttled
    ///   internally so it doesn't fight legitimate transitions.
    /// </summary>
    [Tooltip("When enabled, the animator is force-reset to the Motions idle state if it drifts elsewhere outside an active skit. Throttled internally so it doesn't fight legitimate transitions.")]
    [SerializeField]
    private bool _autoRecoverIdleState = true;
    /// <summary>
    ///   A prop Boop summons into his anchor — a held phone, a book, a small
    ///   thing rendered in front of him. Lives only while the radial menu is
    ///   open (or whatever lifetime the caller chooses); the parent
    ///   Companion / Boop model is never touched.
    /// </summary>
    [System.Serializable]
    public struct CompanionProp
    {
        /// <summary>Prefab Boop summons. Instantiated next to him; despawned when the skit ends.</summary>
        [Tooltip("Prefab Boop summons. Instantiated next to him; despawned when the skit ends.")]
        public GameObject Prefab;
        /// <summary>Uniform scale applied to the spawned instance.</summary>
        [Tooltip("Uniform scale applied to the spawned instance.")]
        public float Scale;
        /// <summary>Face Boop wears while the prop is in front of him.</summary>
        [Tooltip("Face Boop wears while the prop is in front of him.")]
        public CompanionEmotion Face;
        /// <summary>Animator trigger Boop plays on spawn (e.g. LookingFor, Pointing, Win, Talk). Leave blank for no clip.</summary>
        [Tooltip("Animator trigger Boop plays on spawn (e.g. LookingFor, Pointing, Win, Talk). Leave blank for no clip.")]
        public string AnimatorTrigger;
        /// <summary>How long the prop stays before despawning, in seconds.</summary>
        [Tooltip("How long the prop stays before despawning, in seconds.")]
        public float Lifetime;
        /// <summary>Where to place the prop relative to Boop. Forward+up looks like 'in his hands'.</summary>
        [Tooltip("Where to place the prop relative to Boop. Forward+up looks like 'in his hands'.")]
        public Vector3 LocalOffset;
        /// <summary>
        ///   Initial local rotation (Euler degrees) applied to the prop at
        ///   spawn — useful for orienting wireframe models or iconic
        ///   "three-quarter view" angles. Leave (0,0,0) to inherit
        ///   Boop's facing.
        /// </summary>
        [Tooltip("Initial local rotation (Euler degrees) applied to the prop at spawn — useful for orienting wireframe models or iconic 'three-quarter view' angles. Leave (0,0,0) to inherit Boop's facing.")]
        public Vector3 InitialRotationEuler;
    }

    [Header("Prop Warp Animation")]
    [Tooltip("Duration (seconds) of the prop warp-in/out scale animation. Mirrors PortalTesseractControl.animationDuration so the visual feels consistent with portal tesseracts.")]
    [SerializeField]
    private float _propWarpDuration = 0.4f;

    [Tooltip("Position offset (relative to the prop's anchor local space) the prop warps from on spawn and to on despawn. Mirrors PortalTesseractControl.warpOffset.")]
    [SerializeField]
    private Vector3 _propWarpOffset = new(0f, 0f, -0.3f);

    [Tooltip("Curve for warp-in (spawn) — value should go from 0 to 1 over normalized time. Default is EaseInOut, matching the portal effect.")]
    [SerializeField]
    private AnimationCurve _propWarpInCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Tooltip("Curve for warp-out (despawn) — value should go from 1 to 0 over normalized time. Default is EaseInOut reversed, matching the portal effect.")]
    [SerializeField]
    private AnimationCurve _propWarpOutCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);

    /// <summary>
    ///   Maximum top-level slices on the radial menu. Two slots are reserved
    ///   for system/fallback options, so effective max for category content
    ///   is (this - reservedSystemSlots).
    /// </summary>
    [Tooltip("Maximum top-level slices on the radial menu. Two slots are reserved for system/fallback options, so effective max for category content is (this - reservedSystemSlots).")]
    [SerializeField]
    private int _topLevelMax = 6;

    /// <summary>
    ///   Maximum sub-options per parent. Excess options are dropped in
    ///   author order.
    /// </summary>
    [Tooltip("Maximum sub-options per parent. Excess options are dropped in author order with an Editor warning.")]
    [SerializeField]
    private int _perParentMax = 8;

    /// <summary>
    ///   Top-level slots reserved for system options (e.g. the empty-state
    ///   fallback). Subtracted from _topLevelMax to get the effective
    ///   category budget.
    /// </summary>
    [Tooltip("Top-level slots reserved for system options (e.g. the empty-state fallback). Subtracted from _topLevelMax to get the effective category budget.")]
    [SerializeField]
    private int _reservedSystemSlots = 2;

    /// <summary>
    ///   Active context provider source. Auto-discovered via
    ///   FindFirstObjectByType if left null.
    /// </summary>
    [Header("Context Menu Composition")]
    [Tooltip("Active context provider source. Auto-discovered via FindFirstObjectByType if left null.")]
    [SerializeField]
    private ContextApplicatorControl _contextApplicator;

    [Header("Menu")]
    /// <summary>
    ///    Reference to the radial menu provider.
    /// </summary>
    [SerializeField]
    private MonoBehaviour _menuComponent;

    [Header("Speech")]
    /// <summary>
    ///   Reference to the Game Object dedicated to an emote mouth.
    /// </summary>
    [SerializeField]
    private GameObject _mouthEmo;

    /// <summary>
    ///   Reference to the Game Object dedicated to the speaking mouth.
    /// </summary>
    [SerializeField]
    private GameObject _mouthSpeech;

    /// <summary>
    ///   Console preprocessor receiver for menu utterances (Alternative D
    ///   pre-fill flow). Auto-discovered via FindFirstObjectByType if left
    ///   null.
    /// </summary>
    [Tooltip("Console preprocessor receiver for menu utterances (Alternative D pre-fill flow). Auto-discovered via FindFirstObjectByType if left null.")]
    [SerializeField]
    private AssistantConsoleInputPreprocessorControl _consolePreprocessor;

    [Header("Chat")]
    /// <summary>
    ///   Chat surface opened when a menu option is selected.
    /// </summary>
    [Tooltip("Chat surface opened when a menu option is selected.")]
    [SerializeField]
    private ChatSurfaceLauncher _chatSurface;

    /// <summary>
    ///   Assistant the selected utterance is sent to.
    /// </summary>
    [Tooltip("Assistant the selected utterance is sent to.")]
    [SerializeField]
    private AssistantController _assistant;

    private EmotionChanger _emotionChanger;
    private CompanionColorManager _colorManager;
    private Animator _animator;
    private IMenu _menu;
    private bool _isSpeaking;
    private float _nextIdleRecoveryCheck;
    private GameObject _activeProp;
    private GameObject _propWarpingOut;
    private Coroutine _propWarpRoutine;

    protected override void Start()
    {
        base.Start();
        _emotionChanger = GetComponentInChildren<EmotionChanger>();
        _colorManager = GetComponentInChildren<CompanionColorManager>();
        _animator = GetComponentInChildren<Animator>();

        // Root-motion was historically a major source of "Boop is tilted"
        // reports — clips with baked position/rotation deltas (LookingFor,
        // Angry, Win in the stock KayKit clips) tug the whole animator off
        // its parent frame every play. Defense in depth:
        //   1. Disable root-motion at the Animator level.
        //   2. Every frame, LateUpdate zeroes pitch/roll in case something
        //      else (custom controllers, imported clips) reintroduces tilt.
        if (_animator != null)
        {
            _animator.applyRootMotion = false;
        }

        // If _menuComponent is assigned but does not implement IMenu, the cast yields null and no
        // scene search follows. The companion then runs with no menu.
        _menu = _menuComponent != null
            ? _menuComponent as IMenu
            : Object.FindFirstObjectByType<RadialMenuControl>();

        if (_menu != null)
        {
            // Hidden at startup so the menu starts closed whatever its scene state. OnClosed is
            // subscribed only here.
            _menu.Hide();
            _menu.OnClosed += OnMenuClosed;
        }

        if (_contextApplicator == null)
        {
            // ComposeMenu searches again when none was found here.
            _contextApplicator = Object.FindFirstObjectByType<ContextApplicatorControl>();
        }
    }

    public override void OnTap()
    {
        base.OnTap();
        ToggleMenu();
    }

    public override void OnSelect()
    {
        base.OnSelect();
        ToggleMenu();
    }

    // ---- context menu composition --------------------------------------

    /// <summary>
    ///   Adds a top-level option to the menu owned by this companion.
    /// </summary>
    /// <param name="key">Stable option key.</param>
    /// <param name="label">User-facing label.</param>
    /// <param name="icon">Option icon.</param>
    /// <param name="onSelected">Selection callback.</param>
    /// <returns>Added menu response.</returns>
    public IMenuOption AddOption(string key, string label, Sprite icon, System.Action onSelected)
    {
        // Like the other menu wrappers, this returns null or does nothing when no menu was found
        // at Start.
        return _menu?.AddOption(key, label, icon, onSelected);
    }

    /// <summary>
    ///   Adds a submenu under an existing option.
    /// </summary>
    /// <param name="parentKey">Key of the parent top-level option.</param>
    /// <param name="key">Stable submenu key.</param>
    /// <param name="label">User-facing label.</param>
    /// <param name="icon">Optional icon.</param>
    /// <param name="onSelected">Selection callback.</param>
    /// <returns>Added submenu response.</returns>
    public IMenuOption AddSubOption(string parentKey, string key, string label, Sprite icon,
        System.Action onSelected)
    {
        return _menu?.AddSubOption(parentKey, key, label, icon, onSelected);
    }

    /// <summary>
    ///   Removes a top-level menu option by key.
    /// </summary>
    /// <param name="key">Option key.</param>
    public void RemoveOption(string key)
    {
        _menu?.RemoveOption(key);
    }

    /// <summary>
    ///   Clears all menu options.
    /// </summary>
    public void ClearOptions()
    {
        _menu?.ClearOptions();
    }

    /// <summary>
    ///   Starts the speaking animation.
    /// </summary>
    public void StartSpeaking()
    {
        // The guard makes repeated calls a no-op, so the mouth objects are toggled only on a real
        // state change.
        if (_isSpeaking)
        {
            return;
        }

        _isSpeaking = true;

        if (_mouthEmo != null)
        {
            _mouthEmo.SetActive(false);
        }

        if (_mouthSpeech != null)
        {
            _mouthSpeech.SetActive(true);
        }
    }

    /// <summary>
    ///   Stops the speaking animation.
    /// </summary>
    public void StopSpeaking()
    {
        if (!_isSpeaking)
        {
            return;
        }

        // The flag flips before the null checks, so a missing mouth object cannot leave the
        // speaking state stuck.
        _isSpeaking = false;

        if (_mouthSpeech != null)
        {
            _mouthSpeech.SetActive(false);
        }

        if (_mouthEmo != null)
        {
            _mouthEmo.SetActive(true);
        }
    }

    /// <summary>
    ///   Sets the emotion of the avatar.
    /// </summary>
    /// <param name="emotion">
    ///   Emotion to apply.
    /// </param>
    public void SetEmotion(CompanionEmotion emotion)
    {
        // The enum's numeric value is the index for eyes, mouth and body colour alike. All three
        // must stay in CompanionEmotion order.
        var index = (int)emotion;
        _emotionChanger?.SetEmotionEyes(index);
        _emotionChanger?.SetEmotionMouth(index);
        _colorManager?.ChangeBodyColor(index);
    }

    /// <summary>Parallel array to CompanionEmotion mapping each emotion to its Animator trigger.</summary>
    private static readonly string[] EmotionTriggers =
    {
        "reset", "Laught", "Cry", "DontKnow", "LookingFor",
        "FallFront", "No", "Angry", "Cry", "Win"
    };

    /// <summary>
    ///   Sets the emotion AND plays the matching Animator trigger so the face
    ///   swap is accompanied by a body reaction (head nod for Laught, head
    ///   shake for Angry, etc.) instead of just an expression change.
    /// </summary>
    /// <param name="emotion">Emotion to apply + animate.</param>
    public void SetEmotionAndPlay(CompanionEmotion emotion)
    {
        SetEmotion(emotion);

        var index = (int)emotion;
        // The index follows enum order, so value 2 fires "Cry". Values from SetEmotion(int) or
        // enum entries past the tenth have no trigger and change only the face.
        if (_animator != null && index >= 0 && index < EmotionTriggers.Length)
        {
            _animator.SetTrigger(EmotionTriggers[index]);
        }
    }

    /// <summary>
    ///   Plays an arbitrary Animator trigger by name.
    /// </summary>
    /// <param name="trigger">Trigger name.</param>
    public void PlayAnimation(string trigger)
    {
        _animator?.SetTrigger(trigger);
    }

    /// <summary>
    ///   Clears any in-flight one-shot triggers and returns Boop to his idle
    ///   standing pose. Useful for canceling a stuck or stacked animation
    ///   (e.g. rapid toggling) and snapping back to a clean default.
    ///
    ///   Triggers in the controller's parameter list are cleared first
    ///   (otherwise a stale queued trigger spends the next CrossFade),
    ///   then the "Motions" state is forced via CrossFade so the body lands
    ///   in a deterministic neutral pose regardless of what was previously
    ///   interrupted.
    /// </summary>
    public void ResetAnimation()
    {
        if (_animator == null)
        {
            return;
        }

        foreach (var param in _animator.parameters)
        {
            if (param.type == AnimatorControllerParameterType.Trigger)
            {
                _animator.ResetTrigger(param.name);
            }
        }

        // The second argument is a normalized duration. On a 2-second current state, 0.15 blends
        // over 0.3 seconds.
        _animator.CrossFade("Motions", 0.15f);
    }

    /// <summary>
    ///   Sets the emotion of the avatar as an enumeration value.
    /// </summary>
    /// <param name="emotionIndex">Emotion of the UI.</param>
    public void SetEmotion(int emotionIndex)
    {
        // Any int is cast without a range check and passed on.
        SetEmotion((CompanionEmotion)emotionIndex);
    }

    /// <summary>
    ///   Defensive per-frame normalization that runs after every animator
    ///   write and physics step. Without this, clips with baked root-rotation
    ///   curves leave Boop visibly tilted after the clip ends because the
    ///   Animator keeps writing the final-frame rotation back to the parent.
    /// </summary>
    public void LateUpdate()
    {
        if (_keepUpright)
        {
            EnforceUprightPose();
        }

        if (_autoRecoverIdleState)
        {
            MaybeRecoverIdleState();
        }
    }

    /// <summary>
    ///   Zero out pitch and roll on this transform and the animator's child
    ///   transform. Yaw is preserved so conversation facing still works.
    /// </summary>
    public void EnforceUprightPose()
    {
        // Zero pitch (X) and roll (Z) on the controller root. Yaw is left so
        // emote rotations like "Laught" can still orient Boop toward the user.
        var euler = transform.eulerAngles;
        // World euler angles are used, so the root ends with zero world pitch and roll even under
        // a tilted parent.
        transform.eulerAngles = new Vector3(0f, euler.y, 0f);

        // The animator sits on a child "Boop" object via GetComponentInChildren.
        // Clips occasionally bake rotation curves onto that child, leaving the
        // mesh sideways even after the root is normalized. Zero those axes too.
        if (_animator != null && _animator.transform != transform)
        {
            var child = _animator.transform;
            var childEuler = child.localEulerAngles;
            child.localEulerAngles = new Vector3(0f, childEuler.y, 0f);
        }
    }

    /// <summary>
    ///   If the animator has drifted out of the expected idle state without
    ///   the companion controller knowing about it (e.g. a stuck transition,
    ///   a custom-item-handed-off skit whose never-returned), reset the trigger
    ///   and CrossFade back to "Motions". Throttled by _nextIdleRecoveryCheck
    ///   so the recovery doesn't fight the animator just as it settles.
    /// </summary>
    public void MaybeRecoverIdleState()
    {
        if (Time.time < _nextIdleRecoveryCheck)
        {
            return;
        }
        // The next check is scheduled before the null and state tests. Every call inside the
        // window returns early, so recovery runs at most once per 1.5 seconds of game time, even
        // when a check finds nothing to do.
        _nextIdleRecoveryCheck = Time.time + 1.5f;

        if (_animator == null)
        {
            return;
        }

        // Already at idle — nothing to do.
        var current = _animator.GetCurrentAnimatorStateInfo(0);
        // Only the short name is compared, so a state called "Motions" inside any sub-state
        // machine of layer 0 also counts as idle.
        if (current.shortNameHash == IdleStateHash)
        {
            return;
        }

        // Mid-transition is normal; let it finish on its own.
        if (_animator.IsInTransition(0))
        {
            return;
        }

        // A one-shot clip still playing is legitimate; let it finish.
        if (!current.loop && current.normalizedTime < 1f)
        {
            return;
        }

        // Reached only when layer 0 is outside "Motions", not in a transition, and either looping
        // or a one-shot whose normalizedTime has reached 1. Any looping state other than "Motions"
        // is therefore treated as drift.
        ResetAnimation();
    }

    private static readonly int IdleStateHash = Animator.StringToHash("Motions");

    // ---- prop warp-in / warp-out ---------------------------------------

    /// <summary>
    ///   Currently spawned phone-prop instance, if any. Mirrors
    ///   PortalTesseractControl.activeTesseract — null while no prop is in
    ///   view.
    /// </summary>
    public GameObject ActiveProp => _activeProp;

    /// <summary>
    ///   Spawns a prop next to Boop with a scale-from-zero "warp-in" motion
    ///   matching the portal tesseract visual. Replaces any existing prop
    ///   (and destroys it without animation, since its parent is being
    ///   torn down anyway).
    /// </summary>
    /// <param name="def">Prop definition (prefab, scale, etc.).</param>
    /// <param name="anchor">Transform to parent the prop to (typically the avatar's anchor child).</param>
    /// <param name="defaultOffset">Local offset to use when the def's <c>LocalOffset</c> is zero.</param>
    public void SpawnProp(CompanionProp def, Transform anchor, Vector3 defaultOffset)
    {
        if (anchor == null)
        {
            anchor = transform;
        }

        // Destroy any prior prop without warping. The parent is going away
        // (the looping clip is restarting), so a destroy-animation here
        // would just orphan it on the wrong parent.
        DespawnPropImmediate();

        // This check comes after the earlier prop is cleared, so a call with a null Prefab still
        // removes whatever prop was showing.
        if (def.Prefab == null)
        {
            Debug.LogWarning("[CompanionController] SpawnProp called with a null Prefab.");
            return;
        }

        // Offsets whose squared length is under 0.0001 (length under 0.01) count as unset. A
        // deliberately tiny offset such as (0, 0, 0.005) also falls back to defaultOffset.
        var offset = def.LocalOffset.sqrMagnitude < 0.0001f ? defaultOffset : def.LocalOffset;
        // The offset is rotated into the anchor's frame. An offset of (0, 0, 0.2) on an anchor
        // yawed 90° about Y lands 0.2 units along world +X.
        var targetWorldPos = anchor.position + (anchor.rotation * offset);
        // InitialRotationEuler is applied after the anchor rotation, so it acts in the anchor's
        // local frame. (0, 0, 0) gives exactly the anchor's facing.
        var targetWorldRot = anchor.rotation * Quaternion.Euler(def.InitialRotationEuler);

        // Spawn at the final position; WarpPropIn will start the scale at zero
        // and animate it up to def.Scale over _propWarpDuration.
        _activeProp = Instantiate(def.Prefab, targetWorldPos, targetWorldRot);

        // Fall back to unit scale when the def leaves Scale unset.
        var targetScale = def.Scale > 0f ? def.Scale : 1f;

        var propTransform = _activeProp.transform;
        // Read straight after Instantiate, this equals targetWorldPos. WarpPropIn uses it as the
        // end point and derives the start point from it.
        var startWorldPos = propTransform.position;

        if (_propWarpRoutine != null)
        {
            StopCoroutine(_propWarpRoutine);
        }
        // The anchor rotation is captured now. If the anchor turns during the warp, the start
        // offset does not follow it.
        _propWarpRoutine = StartCoroutine(WarpPropIn(propTransform, targetScale, startWorldPos, anchor.rotation));
    }

    /// <summary>
    ///   Despawns the active prop with a scale-to-zero "warp-out". The
    ///   warp-out uses _propWarpOutCurve evaluated through whatever duration
    ///   _propWarpDuration is set to — same as the portal tesseract's exit
    ///   animation.
    /// </summary>
    /// <param name="animated">If false, skips the warp-out and destroys immediately.</param>
    public void DespawnProp(bool animated = true)
    {
        if (_activeProp == null)
        {
            return;
        }

        if (!animated)
        {
            DespawnPropImmediate();
            return;
        }

        // Replace any other warp routines (warp-in still running) so the
        // destroy-animation isn't cancelled by a stale Coroutine reference.
        var prop = _activeProp;
        // The field is cleared before the warp starts, so ActiveProp reads null at once. From here
        // this instance is tracked only through _propWarpingOut.
        _activeProp = null;

        if (_propWarpRoutine != null)
        {
            StopCoroutine(_propWarpRoutine);
            _propWarpRoutine = null;
        }
        if (_propWarpingOut != null)
        {
            // Only one warp-out is tracked. If a prop is still shrinking from an earlier despawn,
            // its routine was just stopped above, so it is destroyed now rather than left frozen
            // in place.
            Destroy(_propWarpingOut);
            _propWarpingOut = null;
        }

        // A coroutine cannot be started on an inactive object, so an inactive or disabled
        // companion destroys the prop at once.
        if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
        {
            Destroy(prop);
            return;
        }

        _propWarpingOut = prop;
        _propWarpRoutine = StartCoroutine(WarpPropOutAndDestroy(prop));
    }

    /// <summary>
    ///   Destroys the active prop without animating. Used by SpawnProp when
    ///   replacing an existing prop, and as a fallback when ActiveProp is
    ///   asked to despawn while its parent is being torn down.
    /// </summary>
    private void DespawnPropImmediate()
    {
        if (_propWarpRoutine != null)
        {
            StopCoroutine(_propWarpRoutine);
            _propWarpRoutine = null;
        }

        if (_activeProp != null)
        {
            Destroy(_activeProp);
            _activeProp = null;
        }

        // Also drain any prop currently warping out so it doesn't outlive
        // the avatar it was parented to.
        if (_propWarpingOut != null)
        {
            Destroy(_propWarpingOut);
            _propWarpingOut = null;
        }
    }

    private IEnumerator WarpPropIn(Transform propTransform, float targetScale, Vector3 targetWorldPos, Quaternion anchorRotation)
    {
        // Start just behind the target along the anchor's backward axis, at
        // zero scale. The portal effect uses (0, 0, -0.3) as the warp offset;
        // we apply it in world space here so it works regardless of what
        // random-facing rotation the prop's spawn target has.
        var worldOffset = anchorRotation * _propWarpOffset;
        // With the default offset (0, 0, -0.3) and an anchor facing world +Z, the prop starts 0.3
        // units behind its target and slides forward as the curve rises.
        var startWorldPos = targetWorldPos + worldOffset;

        // Scale is zeroed before the first yield, so the prefab never renders a frame at full
        // size.
        propTransform.localScale = Vector3.zero;
        propTransform.position = startWorldPos;

        var elapsed = 0f;
        while (elapsed < _propWarpDuration)
        {
            // A destroyed Transform compares equal to null under Unity's equality. A prop
            // destroyed mid-warp ends the routine instead of throwing.
            if (propTransform == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;
            // The clamp keeps t at 1 when the last frame overshoots the duration. A zero or
            // negative _propWarpDuration skips the loop and jumps straight to the final pose.
            var t = Mathf.Clamp01(elapsed / _propWarpDuration);

            var u = _propWarpInCurve.Evaluate(t);
            // Vector3.Lerp clamps u to [0, 1] but the scale multiply does not. A curve that
            // overshoots 1 briefly grows the prop past targetScale while its position stays
            // clamped at the target.
            propTransform.localScale = Vector3.one * (targetScale * u);
            propTransform.position = Vector3.Lerp(startWorldPos, targetWorldPos, u);

            yield return null;
        }

        // Snaps to the exact end values, because the curve's last sample need not be exactly 1.
        if (propTransform != null)
        {
            propTransform.localScale = Vector3.one * targetScale;
            propTransform.position = targetWorldPos;
        }

        _propWarpRoutine = null;
    }

    private IEnumerator WarpPropOutAndDestroy(GameObject prop)
    {
        if (prop == null)
        {
            yield break;
        }

        var propTransform = prop.transform;
        var startWorldPos = propTransform.position;
        // The exit direction uses the prop's own rotation, not the anchor's, so
        // InitialRotationEuler changes where it leaves. With (0, 180, 0) and the default offset,
        // the prop came in from behind the anchor but leaves toward its front.
        var endWorldPos = startWorldPos + (propTransform.rotation * _propWarpOffset);
        // The current scale is the starting point. Despawning during a warp-in shrinks from the
        // partial size instead of jumping to full size.
        var startScale = propTransform.localScale;

        var elapsed = 0f;
        while (elapsed < _propWarpDuration)
        {
            if (prop == null)
            {
                yield break;
            }

            elapsed += Time.deltaTime;
            var t = Mathf.Clamp01(elapsed / _propWarpDuration);
            var u = _propWarpOutCurve.Evaluate(t);

            propTransform.localScale = startScale * u;
            propTransform.position = Vector3.Lerp(startWorldPos, endWorldPos, u);

            yield return null;
        }

        if (prop != null)
        {
            Destroy(prop);
        }

        // The field is cleared only if it still refers to this prop.
        if (_propWarpingOut == prop)
        {
            _propWarpingOut = null;
        }

        _propWarpRoutine = null;
    }

    private void ToggleMenu()
    {
        if (_menu == null)
        {
            return;
        }

        if (_menu.IsOpen)
        {
            _menu.Hide();
            return;
        }

        // The menu is rebuilt on every open, so it reflects the providers active at that moment.
        ComposeMenu();
        _menu.Show(transform.position);
        SetEmotion(CompanionEmotion.Happy);
        PlayAnimation("Hello");
    }

    /// <summary>
    ///   Enumerates every active provider that chose to contribute, then
    ///   renders the flat-with-submenus menu:
    ///     - 1 contributor in a given bucket → top-level slice.
    ///     - 2+ contributors → parent slice (category label) with children.
    ///
    ///   Options without an explicit <c>ParentKey</c> go to the Help
    ///   bucket. Within each bucket options appear in provider order, then
    ///   in option author order. Each bucket is trimmed to _perParentMax.
    /// </summary>
    private void ComposeMenu()
    {
        var menuPopulated = false;

        // This wipes every entry, including ones added through the public AddOption and
        // AddSubOption. Such entries do not survive the next open.
        _menu.ClearOptions();

        if (_contextApplicator == null)
        {
            _contextApplicator = Object.FindFirstObjectByType<ContextApplicatorControl>();
        }

        var helpBucket = new List<(MenuOptionDescriptor option, string providerKey)>();
        var quickBucket = new List<(MenuOptionDescriptor option, string providerKey)>();
        var deepBucket = new List<(MenuOptionDescriptor option, string providerKey)>();
        // One key set spans both passes. A provider active in Help and Quick contributes each
        // option once, and the Help pass wins.
        var seenKeys = new HashSet<string>();

        // Help first, then Quick — preserves provider order within each
        // bucket.
        CollectOptions(ContextCategory.Help, helpBucket, quickBucket, deepBucket, seenKeys);
        // Deep is never collected as a category. deepBucket fills only from options whose
        // ParentKey is "deep".
        CollectOptions(ContextCategory.Quick, helpBucket, quickBucket, deepBucket, seenKeys);

        // Cap each bucket at _perParentMax.
        TrimToCap(helpBucket, "cat:Help");
        TrimToCap(quickBucket, "cat:Quick");
        TrimToCap(deepBucket, "cat:Deep");

        // Register buckets as top-level parents (auto-bundle if 2+ entries)
        // in Help → Quick → Deep order. Empty-state fallback fires only
        // when every category is empty, so a Deep-only session doesn't
        // lie about having nothing to do.
        foreach (var seg in new[] {
            (helpBucket, "cat:Help", "Help"),
            (quickBucket, "cat:Quick", "Quick Read"),
            (deepBucket, "cat:Deep", "Deep Analysis")
        })
        {
            // Item1 is the bucket, Item2 the category key, Item3 the category label.
            if (TryRegisterParent(seg.Item2, seg.Item3, seg.Item1))
            {
                menuPopulated = true;
            }
        }

        // Added only when all three buckets are empty.
        if (!menuPopulated)
        {
            _menu.AddOption(
                key: "cat:fallback",
                label: "Ask Tessa about this view",
                icon: null,
                onSelected: () => Invoke("What am I looking at right now?"));
        }
    }

    private void CollectOptions(
        ContextCategory category,
        List<(MenuOptionDescriptor option, string providerKey)> helpBucket,
        List<(MenuOptionDescriptor option, string providerKey)> quickBucket,
        List<(MenuOptionDescriptor option, string providerKey)> deepBucket,
        HashSet<string> seenKeys)
    {
        if (_contextApplicator == null)
        {
            return;
        }

        // Providers that return no menu options drop out here.
        var providers = _contextApplicator.GetActiveProviders(category);

        foreach (var provider in providers)
        {
            if (provider == null || !provider.ContributesMenuOptions)
            {
                continue;
            }

            var options = provider.GetMenuOptions();
            if (options == null || options.Count == 0)
            {
                continue;
            }

            // Key namespace is per-provider so two providers both
            // surfacing "just-this" don't collide in the menu registry.
            var providerKey = $"{provider.GetType().Name}#{provider.GetInstanceID()}";

            foreach (var option in options)
            {
                if (option == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(option.Label) && string.IsNullOrWhiteSpace(option.Utterance))
                {
                    continue;
                }

                // A blank key falls back to the slug of the label, e.g. "Explain This View!"
                // becomes "explain-this-view". An option with a blank label and blank key gets an
                // empty local key, so only the first such option per provider survives the
                // duplicate check.
                var localKey = string.IsNullOrWhiteSpace(option.Key)
                    ? Slugify(option.Label)
                    : option.Key;

                var namespacedKey = $"{providerKey}:{localKey}";
                // The same key from the same provider is kept once, in first-seen order.
                if (!seenKeys.Add(namespacedKey))
                {
                    continue;
                }

                // ParentKey override is honored — provider authors who want
                // a submenu under a specific bucket can set it.
                var bucket = ResolveBucket(option.ParentKey, helpBucket, quickBucket, deepBucket);
                // Buckets fill in provider order, then in each provider's option order. This is
                // the order the trim and the menu follow.
                bucket.Add((option, namespacedKey));
            }
        }
    }

    private static List<(MenuOptionDescriptor, string)> ResolveBucket(
        string parentKey,
        List<(MenuOptionDescriptor option, string providerKey)> helpBucket,
        List<(MenuOptionDescriptor option, string providerKey)> quickBucket,
        List<(MenuOptionDescriptor option, string providerKey)> deepBucket)
    {
        if (string.IsNullOrWhiteSpace(parentKey))
        {
            return helpBucket;
        }

        // Matching ignores case, so "Quick" and "QUICK" both work. Any other non-blank value,
        // including "help", falls to Help.
        if (string.Equals(parentKey, "quick", System.StringComparison.OrdinalIgnoreCase))
        {
            return quickBucket;
        }

        if (string.Equals(parentKey, "deep", System.StringComparison.OrdinalIgnoreCase))
        {
            return deepBucket;
        }

        return helpBucket;
    }

    private void TrimToCap(
        List<(MenuOptionDescriptor option, string providerKey)> bucket,
        string parentLabel)
    {
        if (bucket.Count <= _perParentMax)
        {
            return;
        }

        // With a cap of 8, eleven options keep the first 8 and drop the last 3. A cap of 0 empties
        // every bucket and leads to the fallback option. A negative cap makes RemoveRange throw.
        bucket.RemoveRange(_perParentMax, bucket.Count - _perParentMax);
    }

    /// <summary>
    ///   Registers a bucket as a top-level menu entry, picking the right
    ///   shape: empty bucket → skip (returns <c>false</c>); one entry →
    ///   adds a leaf top-level option that invokes its utterance directly;
    ///   2+ entries → auto-bundles into a parent with children. Returns
    ///   <c>true</c> iff a top-level entry was added so the caller can
    ///   tell whether the menu is empty (e.g. for the fallback prompt).
    /// </summary>
    private bool TryRegisterParent(
        string parentKey,
        string parentLabel,
        List<(MenuOptionDescriptor option, string providerKey)> bucket)
    {
        if (bucket.Count == 0)
        {
            return false;
        }

        if (bucket.Count == 1)
        {
            // Single contributor — no point bundling. Promote it to a
            // top-level leaf option so the player doesn't need to dive a
            // layer just to reach the one thing on offer.
            var (leafOption, _) = bucket[0];
            // A lone entry is keyed by its namespaced provider key, not the category key. It shows
            // its own label rather than the category label.
            _menu.AddOption(
                key: bucket[0].providerKey,
                label: leafOption.Label,
                icon: leafOption.Icon,
                onSelected: () => Invoke(leafOption.Utterance));
            return true;
        }

        // The parent has no action of its own. Its children are registered under the same
        // parentKey.
        _menu.AddOption(parentKey, parentLabel, icon: null, onSelected: null);

        foreach (var (option, providerKey) in bucket)
        {
            var captured = option;
            _menu.AddSubOption(
                parentKey,
                key: providerKey,
                label: captured.Label,
                icon: captured.Icon,
                onSelected: () => Invoke(captured.Utterance));
        }

        return true;
    }

    /// <summary>
    ///   Hands a composed utterance off to the chat pipeline: opens the
    ///   chat surface and sends it to the assigned <c>AssistantController</c>.
    /// </summary>
    /// <param name="utterance">Utterance to dispatch into the chat pipeline.</param>
    private void Invoke(string utterance)
    {
        // The menu hides before the checks below, so even an ignored selection closes it.
        _menu?.Hide();

        if (string.IsNullOrWhiteSpace(utterance))
        {
            Debug.LogWarning("[CompanionController] Invoke called with empty utterance; ignoring.");
            return;
        }

        if (_assistant == null)
        {
            Debug.LogWarning("[CompanionController] No AssistantController assigned; cannot route utterance.");
            return;
        }

        // Not awaited, so Invoke returns before the chat tab opens. Failures surface only through
        // the log inside InvokeAsync.
        InvokeAsync(utterance);
    }

    private async Task InvokeAsync(string utterance)
    {
        try
        {
            // Open the chat surface first so the user sees the reply arrive.
            if (_chatSurface != null)
            {
                // Process runs only after the tab finishes opening. If opening throws, the
                // utterance is not sent.
                await _chatSurface.OpenChatTabAsync();
            }

            _assistant.Process(utterance);
        }
        catch (System.Exception e)
        {
            Debug.LogException(e, this);
        }
    }

    private static readonly Regex SlugifyPattern = new("[^a-z0-9]+", RegexOptions.Compiled);

    private static string Slugify(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }

        var lower = s.ToLowerInvariant();
        // The text is lowercased first, so the pattern only needs [a-z0-9]. "What's  Up?" becomes
        // "what-s-up", and letters outside a–z such as "é" become separators.
        return SlugifyPattern.Replace(lower, "-").Trim('-');
    }

    private void OnMenuClosed()
    {
        StopSpeaking();
        // Closing always returns the mouth to its emotive form and the face to Happy.
        SetEmotion(CompanionEmotion.Happy);
    }

    protected override void OnDisable()
    {
        if (_menu != null)
        {
            // Pairs with the subscription made in Start.
            _menu.OnClosed -= OnMenuClosed;
        }

        // Props are destroyed without animation on disable, including one still warping out, so
        // none outlives the disabled companion.
        DespawnPropImmediate();
        base.OnDisable();
    }

    private void Speech3End()
    {
    }

    private void Speech2End()
    {
    }

    private void Speech1End()
    {
    }
}
