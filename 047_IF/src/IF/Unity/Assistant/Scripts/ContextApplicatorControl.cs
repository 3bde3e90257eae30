using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Context;
using IF.AI.Assistant.Client.Unity;
using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Tasks.Scripts;
using IF.Unity.UI.Growl.Scripts;
using Microsoft.Extensions.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IF.Unity.Assistant.Scripts;

/// <summary>
/// Scene-level orchestrator for on-demand context providers.
/// Finds the AssistantBootstrapper's shell and applies all registered context to the conversation.
///
/// Usage:
/// - Place once in scene
/// - Providers auto-register with this applicator when enabled
/// - Call Apply() when provider state changes
/// - Provider enable/disable triggers auto-registration
///
/// Context uses named scopes - each provider gets a unique key,
/// and its context is dynamic (provider can change content without re-registration).
/// </summary>
public class ContextApplicatorControl : StrictMonoBehaviour, IContextApplicator
{
    /// <summary>
    /// Debounce time in milliseconds for rapid Apply() calls.
    /// Coalesces multiple changes within this window into a single reset.
    /// </summary>
    [SerializeField]
    [Tooltip("Debounce time in milliseconds for rapid Apply() calls")]
    private int _debounceMs = 500;

    /// <summary>
    /// Maximum seconds to wait for the assistant shell before giving up.
    /// </summary>
    [SerializeField]
    [Tooltip("Maximum seconds to wait for the assistant shell before giving up")]
    private int _maxWaitForShellSeconds = 30;

    [Header("Diagnostics Overlay")]
    [Tooltip("Input action to toggle the diagnostics overlay")]
    public InputActionReference DiagnosticsToggleAction;
    private bool _showDiagnostics;


    private readonly StringBuilder _diagnosticsBuilder = new();

    private readonly Subject<Unit> _applyTrigger = new();
    private readonly HashSet<IContextProvider> _providers = new();
    private readonly Dictionary<string, IContextScope> _activeContextScopes = new();
    private readonly HashSet<string> _previousActiveKeys = new();
    private ILogger? _logger;
    private UnityShell? _assistant;
    private IAssistant? _conversation;
    private IDisposable? _debounceSubscription;
    private Coroutine? _findAssistantCoroutine;

    /// <summary>
    /// Fires after each application of context to the conversation.
    /// </summary>
    public event Action? OnActiveProvidersChanged;

    protected override void Awake()
    {
        base.Awake();
        _logger = this.GetLogger<ContextApplicatorControl>();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        _logger?.LogDebug("OnEnable called");

        // Set up debounced apply - coalesces rapid changes into single application
        _debounceSubscription = _applyTrigger
            .Throttle(TimeSpan.FromMilliseconds(_debounceMs))
            .Subscribe(_ => this.RunUiSafe(() =>
            {
                _logger?.LogDebug("Throttle fired, starting ApplyInternalAsync");
                StartCoroutine(this.RunAsyncInCoroutine(ApplyInternalAsync()));
            }))
            .DisposeWith(this);

        (_assistant, _conversation) = FindAssistant();

        if (_assistant == null)
        {
            _logger?.LogDebug("Shell not ready, starting coroutine to wait...");
            _findAssistantCoroutine = StartCoroutine(FindAssistantCoroutine());
            _logger?.LogDebug("Coroutine started: {Started}", _findAssistantCoroutine != null);
        }
        else
        {
            _logger?.LogDebug("Ready immediately");
            _logger?.LogDebug("ContextApplicator ready");
        }

        // Bind diagnostics toggle action
        if (DiagnosticsToggleAction != null)
        {
            DiagnosticsToggleAction.action.performed += OnDiagnosticsToggle;
            DiagnosticsToggleAction.action.Enable();
        }
    }

    private IEnumerator FindAssistantCoroutine()
    {
        _logger?.LogDebug("FindAssistantCoroutine started");

        // One attempt is made per second, so the wait-seconds setting doubles as the attempt
        // count. A value of zero or less skips the loop and goes straight to the warning.
        var maxAttempts = _maxWaitForShellSeconds;
        var attempts = 0;

        while (_assistant == null && attempts < maxAttempts)
        {
            attempts++;
            yield return new WaitForSeconds(1f);

            var b = GetComponentInParent<AssistantBootstrapper>();
            if (b == null) b = FindFirstObjectByType<AssistantBootstrapper>();

            var hasShell = b?.Shell != null;
            // Logs the first five attempts and then every tenth, so a 30-attempt wait gives
            // attempts 1–5, 10, 20 and 30.
            if (attempts <= 5 || attempts % 10 == 0)
                _logger?.LogDebug("Attempt {Attempts}/{MaxAttempts}: bootstrapper={HasBootstrapper}, shell={HasShell}",
                    attempts, maxAttempts, b != null, hasShell);
            if (hasShell)
            {
                // b is non-null here because hasShell can only be true when b?.Shell was non-null.
                _assistant = b!.Shell;
                _conversation = b.ShellAssistant;
            }
        }

        if (_assistant != null)
        {
            _logger?.LogDebug("Shell found after {Attempts} attempts! Applying {Count} queued providers",
                attempts, _providers.Count);
            _logger?.LogDebug("ContextApplicator ready (after waiting for shell)");
            // Providers registered while waiting were ignored by ApplyInternalAsync, so a fresh
            // Apply() is needed to push them now that the shell exists.
            Apply();
        }
        else
        {
            _logger?.LogWarning("Assistant shell not available after {Seconds}s. Context applicator will not be active.", maxAttempts);
            var growlManager = this.GetSingleInstanceComponent<GrowlManagerControl>();
            growlManager?.AddWarning("Assistant is not available.");
        }

        // Cleared so OnDisable does not try to stop a coroutine that has already finished.
        _findAssistantCoroutine = null;
    }

    protected override void OnDisable()
    {
        // Stopping the wait keeps a disabled component from binding a shell or calling Apply()
        // later.
        if (_findAssistantCoroutine != null)
        {
            StopCoroutine(_findAssistantCoroutine);
            _findAssistantCoroutine = null;
        }

        // Disposed before Clear() so that no queued throttle tick can start a new apply after the
        // providers are gone.
        _debounceSubscription?.Dispose();
        _debounceSubscription = null;

        if (DiagnosticsToggleAction != null)
        {
            DiagnosticsToggleAction.action.performed -= OnDiagnosticsToggle;
        }

        // Clear all contexts on disable
        Clear();

        // Clear() runs the disposal directly while this behaviour is being disabled.
        base.OnDisable();
    }

    private void OnDiagnosticsToggle(InputAction.CallbackContext ctx)
    {
        _showDiagnostics = !_showDiagnostics;
    }

    private void OnGUI()
    {
        if (!_showDiagnostics) return;

        // Built on every OnGUI pass, which can run several times a frame, but only while the
        // overlay is shown.
        var style = new GUIStyle(GUI.skin.box)
        {
            fontSize = 14,
            alignment = TextAnchor.UpperLeft,
            richText = true
        };
        style.normal.textColor = Color.white;

        _diagnosticsBuilder.Clear();
        _diagnosticsBuilder.Append("<b>Active Contexts</b>");

        // Per-category listing of active providers, with the innermost one marked.
        AppendDiagCategory(_diagnosticsBuilder, "Environmental", ContextCategory.Environmental);
        AppendDiagCategory(_diagnosticsBuilder, "Situational", ContextCategory.Situational);
        AppendDiagCategory(_diagnosticsBuilder, "Behavioral", ContextCategory.Behavioral);

        var text = _diagnosticsBuilder.ToString();
        // Counts newline characters plus one. With three category headers and one provider each,
        // that gives 7 lines and a height of 30 + 7 × 22 = 184 pixels.
        var lines = 1;
        for (var i = 0; i < text.Length; i++)
            if (text[i] == '\n') lines++;
        var height = 30 + lines * 22;

        // Anchored 600 pixels from the right edge (520 wide plus an 80 margin) and 140 from the
        // top.
        GUI.Box(new Rect(Screen.width - 520 - 80, 140, 520, height), text, style);
    }

    /// <summary>
    /// Appends one category's active providers — the innermost one flagged ►, with priority,
    /// menu option count and flags — or a "(none active)" line when the category has none.
    /// </summary>
    private void AppendDiagCategory(StringBuilder sb, string title, ContextCategory category)
    {
        sb.Append('\n').Append(title).Append(':');

        var winner = GetInnermostActiveProvider(category);
        var any = false;
        foreach (var provider in _providers)
        {
            // Only ContextProviderBase exposes Category, Priority and the flags, so any other
            // IContextProvider never appears in the overlay.
            if (provider is not ContextProviderBase cp) continue;
            if (cp.Category != category || !cp.isActiveAndEnabled) continue;
            any = true;
            var marker = cp == winner ? "►" : " ";
            var optionCount = cp.GetMenuOptions()?.Count ?? 0;
            sb.Append('\n').Append("  ").Append(marker).Append(' ').Append(cp.FriendlyName)
              .Append("  pri=").Append(cp.Priority)
              .Append("  opts=").Append(optionCount);
            if (cp.IsExclusiveLocation) sb.Append("  excl");
            if (!cp.ContributesMenuOptions) sb.Append("  noMenu");
        }

        if (!any)
            sb.Append('\n').Append("  (none active)");
    }

    /// <summary>
    /// Register a context provider.
    /// Context is applied automatically on next Apply().
    /// </summary>
    public void Register(IContextProvider provider)
    {
        // HashSet.Add returns false for a provider already present, so registering twice neither
        // logs nor triggers a reapply.
        if (_providers.Add(provider))
        {
            _logger?.LogDebug("Registered: {Key}", provider.Key);
            _logger?.LogInformation("Context registered: {Key} (Category={Category}, Priority={Priority})",
                provider.Key, provider.Category, provider.Priority);
            Apply();
        }
    }

    /// <summary>
    /// Unregister a context provider.
    /// </summary>
    public void Unregister(IContextProvider provider)
    {
        if (_providers.Remove(provider))
        {
            _logger?.LogInformation("Context unregistered: {Key}", provider.Key);
            Apply();
        }
    }

    /// <summary>
    /// Apply all registered context to the conversation.
    /// Safe to call repeatedly - will dispose and recreate scopes as needed.
    /// Debounced: rapid calls within <see cref="_debounceMs"/> ms coalesce into one.
    /// </summary>
    public void Apply()
    {
        _applyTrigger.OnNext(Unit.Default);
    }

    /// <summary>
    /// Drops the old context scopes and rebinds to a new shell and conversation after
    /// a workspace switch. Re-applies existing providers to the fresh conversation.
    /// </summary>
    public void RebindShell(UnityShell newShell, IAssistant conversation)
    {
        if (newShell == null) throw new ArgumentNullException(nameof(newShell));
        if (conversation == null) throw new ArgumentNullException(nameof(conversation));

        // The old scopes belong to the previous conversation, so they are dropped without being
        // disposed. Clearing the previous keys also prevents the first apply on the new shell from
        // being counted as a major change and resetting the new session.
        _activeContextScopes.Clear();
        _previousActiveKeys.Clear();
        _assistant = newShell;
        _conversation = conversation;

        _logger?.LogInformation("ContextApplicator rebound to new shell after workspace switch. Re-applying {Count} providers.", _providers.Count);

        // Runs immediately rather than through the throttle, so the new conversation receives
        // context without the debounce delay.
        StartCoroutine(this.RunAsyncInCoroutine(ApplyInternalAsync()));
    }

    /// <summary>
    /// Remove all registered contexts and dispose all scopes.
    /// </summary>
    public void Clear()
    {
        // Providers are removed at once, but the scopes are disposed later inside the coroutine.
        // An apply that is already running may still see the old scopes.
        _providers.Clear();
        if (isActiveAndEnabled)
            StartCoroutine(this.RunAsyncInCoroutine(ClearAsync()));
        else
            _ = ClearAsync();
    }

    /// <summary>
    /// Get the innermost (highest priority within category) provider.
    /// Useful for determining current location context.
    /// </summary>
    public ContextProviderBase? GetInnermostActiveProvider(ContextCategory? category = default)
    {
        // Non-ContextProviderBase providers cannot be ranked and are excluded.
        var active = _providers
            .OfType<ContextProviderBase>()
            .Where(IsProviderActive);

        // If category specified, filter by it; otherwise use exclusive location filter
        active = category.HasValue
            ? active.Where(p => p.Category == category.Value)
            : active.Where(p => p.IsExclusiveLocation);

        // Higher enum value means more inner. Among several exclusive-location providers, a higher
        // category beats any priority in a lower one. This matches the winner rule in
        // ApplyInternalAsync.
        return active
            .OrderByDescending(p => (int)p.Category)
            .ThenByDescending(p => p.Priority)
            .FirstOrDefault();
    }

    /// <summary>
    /// Get all active providers in a given category, sorted by priority descending.
    /// </summary>
    public IEnumerable<ContextProviderBase> GetActiveProviders(ContextCategory category)
    {
        return _providers
            .OfType<ContextProviderBase>()
            .Where(IsProviderActive)
            .Where(p => p.Category == category)
            .OrderByDescending(p => p.Priority);
    }

    private async Task ClearAsync()
    {
        foreach (var scope in _activeContextScopes.Values)
        {
            await scope.DisposeAsync();
        }
        _activeContextScopes.Clear();
    }

    private async Task ApplyInternalAsync()
    {
        if (_assistant == null || _conversation == null)
        {
            _logger?.LogDebug("ApplyInternal skipped - shell is null, {Count} providers waiting", _providers.Count);
            return;
        }

        _logger?.LogDebug("ApplyInternal running with {Count} providers", _providers.Count);

        // Ascending order makes higher categories and priorities apply last, which the Priority
        // docs treat as giving them more weight.
        var orderedProviders = _providers
            .Where(IsProviderActive)
            .OrderBy(p => (int)p.Category)
            .ThenBy(p => p.Priority)
            .ToList();

        // Filter exclusive-location providers: only the one that wins gets applied.
        // If multiple location providers are enabled, the highest-priority one in the
        // innermost category wins.
        var winningLocation = orderedProviders
            .OfType<ContextProviderBase>()
            .Where(p => p.IsExclusiveLocation)
            .OrderByDescending(p => (int)p.Category)
            .ThenByDescending(p => p.Priority)
            .FirstOrDefault();

        // Track which keys are still active
        var currentKeys = new HashSet<string>();

        foreach (var provider in orderedProviders)
        {
            // When there is no exclusive-location winner, nothing is suppressed.
            if (provider is ContextProviderBase cp
                && cp.IsExclusiveLocation
                && winningLocation != null
                && cp != winningLocation)
            {
                _logger?.LogDebug("Location suppressed: {Key} (winner: {Winner})",
                    provider.Key, winningLocation.Key);
                continue;
            }

            var context = provider.GetContext();

            // An empty or null context is skipped. Its key stays out of currentKeys, so any
            // earlier scope for that key is removed below.
            if (!string.IsNullOrEmpty(context))
            {
                try
                {
                    // If scope already exists for this key, dispose it first
                    if (_activeContextScopes.TryGetValue(provider.Key, out var existingScope))
                    {
                        // The old scope is disposed before the new one is created, so the same key
                        // never holds two scopes at once.
                        await existingScope.DisposeAsync();
                        _activeContextScopes.Remove(provider.Key);
                    }

                    // Set new context scope
                    var contextScope = ProviderContext.Apply(_conversation, provider, context);

                    _activeContextScopes[provider.Key] = contextScope;
                    currentKeys.Add(provider.Key);
                    // Only reached when the scope was created without throwing, so a failed
                    // provider keeps its changed flag.
                    provider.ResetChangeTracking(); // Clear the hasChanged flag

                    _logger?.LogDebug("Context applied: {Key} = \"{Preview}...\"",
                        provider.Key, context[..Math.Min(50, context.Length)]);
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException is caught; any other exception ends the whole
                    // apply. The failed key is missing from currentKeys, so its old scope is
                    // removed.
                    _logger?.LogWarning("Failed to set context '{Key}': {Message}", provider.Key, ex.Message);
                }
            }
        }

        // Remove scopes for contexts that are no longer active (provider removed, disabled, GameObject inactive, or empty context)
        var keysToRemove = _activeContextScopes.Keys.Except(currentKeys).ToList();
        foreach (var key in keysToRemove)
        {
            if (_activeContextScopes.TryGetValue(key, out var scope))
            {
                await scope.DisposeAsync();
                _activeContextScopes.Remove(key);
                _logger?.LogDebug("Context removed: {Key}", key);
                _logger?.LogInformation("Context removed: {Key}", key);
            }
        }

        // Detect major context changes (zone transition, datastore switch)
        // Significant change = any difference between current and previous active provider sets
        if (_previousActiveKeys.Count > 0 && !currentKeys.SetEquals(_previousActiveKeys))
        {
            _logger?.LogInformation("Major context change detected (previous: {PreviousCount} keys, current: {CurrentCount} keys). Starting new session to prevent history pollution.",
                _previousActiveKeys.Count, currentKeys.Count);

            // Reset conversation history and session
            if (_assistant.IsSessionPersistenceAvailable)
            {
                try
                {
                    // History is cleared before the new session starts. A failure in either step
                    // is only logged, and context application still completes.
                    _assistant.ClearHistory();
                    await _assistant.StartNewSessionAsync();
                    _logger?.LogInformation("Session reset complete due to context change");
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Failed to reset session on context change: {Message}", ex.Message);
                }
            }
        }

        // Update previous active keys for next comparison
        _previousActiveKeys.Clear();
        foreach (var key in currentKeys)
        {
            _previousActiveKeys.Add(key);
        }

        _logger?.LogDebug("ApplyInternal complete: {Count} active contexts", _activeContextScopes.Count);
        OnActiveProvidersChanged?.Invoke();
    }

    /// <summary>
    /// Check if a provider is active (GameObject active + component enabled).
    /// </summary>
    private bool IsProviderActive(IContextProvider provider)
    {
        // If it's a MonoBehaviour, check both GameObject and component active state
        if (provider is MonoBehaviour mb)
        {
            // activeInHierarchy also catches a provider whose parent object is inactive.
            return mb.enabled && mb.gameObject.activeInHierarchy;
        }

        // Non-MonoBehaviour providers are always considered active
        return true;
    }

    /// <summary>
    /// Asks the <see cref="AssistantBootstrapper"/> (in the parents first, then anywhere in the
    /// scene) for the live <see cref="UnityShell"/> and conversation.
    /// </summary>
    private (UnityShell? Assistant, IAssistant? Conversation) FindAssistant()
    {
        // The parent bootstrapper is preferred over any other bootstrapper in the scene.
        var bootstrapper = GetComponentInParent<AssistantBootstrapper>();
        if (bootstrapper != null)
        {
            _logger?.LogDebug("FindAssistant: found bootstrapper in parent, Shell={HasShell}", bootstrapper.Shell != null);
            return (bootstrapper.Shell, bootstrapper.ShellAssistant);
        }

        bootstrapper = FindFirstObjectByType<AssistantBootstrapper>();
        _logger?.LogDebug("FindAssistant: scene search, bootstrapper={HasBootstrapper}, Shell={HasShell}", bootstrapper != null, bootstrapper?.Shell != null);
        return (bootstrapper?.Shell, bootstrapper?.ShellAssistant);
    }
}
