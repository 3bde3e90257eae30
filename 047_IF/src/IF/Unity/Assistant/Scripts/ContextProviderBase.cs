using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Context;
using IF.Unity.Engine.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts;

/// <summary>
/// Base class for on-demand context providers.
/// Auto-registers with applicator when enabled, unregisters on disable.
///
/// Unlike Skills (AIFunction with parameters), Context Providers inject
/// structured state that the LLM follows passively without invoking.
///
/// Context uses named scopes - each provider gets a unique key.
/// Subclasses determine which category they belong to by overriding Category.
///
/// CHANGE DETECTION:
/// Subclasses can mark state changes using MarkChanged() to notify of
/// significant updates and trigger re-application of context.
///
/// Companion menu options:
/// Providers surface per-instance radial options by overriding <see cref="GetMenuOptions"/>
/// or by assigning the serialized <c>_menuOptions</c> list in the Inspector. The base
/// returns the serialized list verbatim; override to return options computed at runtime.
/// Providers that shouldn't surface any Companion menu options set
/// <see cref="_contributesMenuOptions"/> = false in the Inspector.
/// </summary>
public abstract class ContextProviderBase : StrictMonoBehaviour, IContextProvider
{
    /// <summary>
    /// Friendly display name for this provider. Base defaults to <see cref="Key"/>;
    /// subclasses may override it.
    /// </summary>
    public virtual string FriendlyName => Key;

    /// <summary>
    /// Exclusive-location marker. When true, only the winning active exclusive-location
    /// provider (innermost category, then highest priority) contributes to the assistant
    /// context; the other active exclusive-location providers are suppressed. Used for
    /// location-style context where multiple sources could compete. Default is false.
    /// </summary>
    public virtual bool IsExclusiveLocation => false;

    /// <summary>
    /// Whether this provider carries community-authored third-party text (e.g., a node
    /// description sourced from the registry) that should pass through a hostile-text
    /// scanner before reaching the Companion's context. False by default.
    /// </summary>
    public virtual bool CarriesThirdPartyText => false;

    private ContextApplicatorControl? _applicator;
    private Coroutine? _findApplicatorCoroutine;
    private ILogger? _logger;
    /// <summary>
    /// Starts true so that a provider is treated as changed until its first successful apply.
    /// </summary>
    private bool _hasChanged = true; // Initially true to force first application
    private readonly Subject<Unit> _contextChanged = new();

    /// <summary>
    /// Menu options surfaced by the Companion radial for this provider.
    /// Serialized so Inspector users get a static authoring surface; subclasses
    /// that populate options at runtime can still override <see cref="GetMenuOptions"/>.
    /// </summary>
    [Header("Companion Menu")]
    [Tooltip("Options surfaced by the Companion's radial menu when this provider is the innermost active provider for its category. Empty list means this provider does not contribute menu options.")]
    [SerializeField]
    private List<MenuOptionDescriptor> _menuOptions = new();

    /// <summary>
    /// When false, the Companion menu suppresses this provider's options entirely.
    /// Behavioral providers default this to false; Environmental + Situational default true.
    /// </summary>
    [Tooltip("When false, the Companion menu suppresses this provider's options entirely. Behavioral providers default this to false; Environmental + Situational default true.")]
    [SerializeField]
    private bool _contributesMenuOptions = true;

    /// <summary>
    /// Unique key for this context scope (e.g., "room.name", "proximity.items").
    /// </summary>
    public abstract string Key { get; }

    /// <summary>
    /// Priority for ordering contexts. Higher priority = injected later,
    /// giving it more weight in the LLM's attention window.
    /// </summary>
    public abstract int Priority { get; }

    /// <summary>
    /// Which category this provider belongs to (Environmental, Situational, or Behavioral).
    /// </summary>
    public abstract ContextCategory Category { get; }

    /// <summary>
    /// Whether this provider has changed since last registration.
    /// Subclasses should call MarkChanged() when state updates significantly.
    /// </summary>
    public bool HasChanged => _hasChanged;

    /// <summary>
    /// Notifies when this provider's context content has changed and needs re-application.
    /// Implements <c>IContextProvider.OnContextChanged</c>. Emits Unit on MarkChanged().
    /// </summary>
    public IObservable<Unit> OnContextChanged => _contextChanged;

    protected override void Awake()
    {
        base.Awake();
        _logger = this.GetLogger<ContextProviderBase>();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        _logger?.LogDebug("OnEnable: {Key}", Key);

        // Registers with the first applicator found in the scene, so a scene with several
        // applicators sends each provider to only one of them.
        _applicator = FindFirstObjectByType<ContextApplicatorControl>();
        if (_applicator != null)
        {
            _logger?.LogDebug("Found applicator, registering: {Key}", Key);
            _applicator.Register(this);
        }
        else
        {
            _logger?.LogDebug("Applicator not found, waiting: {Key}", Key);
            // When no applicator exists yet, polling continues until one appears or this component
            // is disabled.
            _findApplicatorCoroutine = StartCoroutine(FindApplicatorCoroutine());
        }
    }

    private IEnumerator FindApplicatorCoroutine()
    {
        while (_applicator == null)
        {
            // One search every half second; there is no limit on how long it keeps waiting.
            yield return new WaitForSeconds(0.5f);
            _applicator = FindFirstObjectByType<ContextApplicatorControl>();
        }
        _logger?.LogDebug("Found applicator (after waiting), registering: {Key}", Key);
        // Register adds the provider only once, so a duplicate call here would not reapply.
        _applicator.Register(this);
        _findApplicatorCoroutine = null;
    }

    protected override void OnDisable()
    {
        if (_findApplicatorCoroutine != null)
        {
            StopCoroutine(_findApplicatorCoroutine);
            _findApplicatorCoroutine = null;
        }
        // The stored applicator is kept after unregistering, and OnEnable looks it up again
        // anyway.
        _applicator?.Unregister(this);
        base.OnDisable();
    }

    /// <summary>
    /// IContextProvider implementation - returns the subclass's current context content.
    /// </summary>
    public string GetContext()
    {
        return GetContextContent();
    }

    /// <inheritdoc />
    public virtual IReadOnlyList<MenuOptionDescriptor> GetMenuOptions()
    {
        // When the flag is off, this returns an empty array rather than the serialized list, even
        // if that list has entries.
        if (!_contributesMenuOptions) return Array.Empty<MenuOptionDescriptor>();
        // The serialized list itself is returned, not a copy, so changes to it show up in later
        // calls.
        return _menuOptions;
    }

    /// <summary>
    /// Whether this provider contributes options to the Companion menu. Mirrors the
    /// Inspector flag so callers can short-circuit without walking the options list.
    /// </summary>
    public bool ContributesMenuOptions => _contributesMenuOptions;

    /// <summary>
    /// Reset the change tracking flag after context is applied.
    /// Called by the applicator after successful context update.
    /// </summary>
    public void ResetChangeTracking()
    {
        _hasChanged = false;
    }

    /// <summary>
    /// Mark this provider as changed when state updates significantly.
    /// Subclasses should call this when their context content changes.
    /// </summary>
    protected void MarkChanged()
    {
        _hasChanged = true;
        // The event fires first and Apply() follows. Apply() is debounced, so many MarkChanged
        // calls in quick succession lead to a single reapply.
        _contextChanged.OnNext(Unit.Default);
        _applicator?.Apply();
    }

    /// <summary>
    /// Generate the current context content.
    /// Return null or empty string to skip injection.
    /// </summary>
    protected abstract string GetContextContent();
}
