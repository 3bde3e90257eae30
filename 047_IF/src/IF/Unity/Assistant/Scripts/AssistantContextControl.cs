using System;
using System.Collections.Generic;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Context;
using IF.AI.Assistant.Client.Unity;
using IF.Unity.Engine.Scripts;
using UnityEngine;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Base control for pushing Unity context to the AI assistant.
    /// Knows only about <see cref="IAssistant"/>; never touches <c>Core.*</c> types.
    /// Subclasses provide their own <see cref="IContextProvider"/>.
    /// </summary>
    public abstract class AssistantContextControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        /// <summary>
        /// Measured against Time.time, so it follows scaled game time.
        /// </summary>
        [SerializeField]
        [Tooltip("How often to check for dynamic context changes (seconds). 0 = every frame.")]
        private float _contextRefreshInterval = 0.5f;

        private UnityShell _assistant;
        private IAssistant _conversation;
        private readonly List<IContextProvider> _providers = new();
        /// <summary>
        /// Keys applied at least once; RemoveProvider and OnDisable clear entries.
        /// </summary>
        private readonly HashSet<string> _activeContextKeys = new();
        private float _lastRefreshTime;

        /// <summary>Creates the context provider(s) for this control.</summary>
        protected abstract IEnumerable<IContextProvider> CreateProviders();

        /// <summary>
        /// Prefix for messages and metadata keys (e.g. "StrangeIoC", "Chat").
        /// Defaults to the class name.
        /// </summary>
        protected virtual string ContextKeyPrefix => GetType().Name;

        /// <summary>
        /// Adds a context provider at runtime so its context is pushed like any other (registry entries,
        /// interceptor decisions, console errors). Safe to call from provider construction.
        /// </summary>
        protected void AddProvider(IContextProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            if (!_providers.Contains(provider))
            {
                _providers.Add(provider);
                // Before OnEnable finds a shell, the provider is only queued and is applied by
                // SetAllContexts.
                if (enabled && _assistant != null)
                {
                    SetProviderContext(provider);
                }
            }
        }

        /// <summary>
        /// Removes a context provider at runtime, e.g. when its registry entry is unregistered, so its stale
        /// context is no longer sent.
        /// </summary>
        protected void RemoveProvider(IContextProvider provider)
        {
            if (provider == null)
            {
                return;
            }

            if (_providers.Remove(provider))
            {
                // Only the key bookkeeping is dropped; the previously applied context is not
                // withdrawn here.
                _activeContextKeys.Remove(provider.Key);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            _assistant = FindAssistant();
            _conversation = FindConversation();

            // With no shell, no providers are created, so Update returns early until the next
            // enable.
            if (_assistant == null || _conversation == null)
            {
                Debug.LogWarning(
                    $"[{ContextKeyPrefix}] No assistant shell found. Context will not be set.",
                    this);
                return;
            }

            // Create providers and set initial context
            _providers.Clear();
            foreach (var provider in CreateProviders())
            {
                if (provider != null)
                {
                    _providers.Add(provider);
                }
            }

            SetAllContexts();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _activeContextKeys.Clear();
            // Providers are rebuilt from CreateProviders on the next enable.
            _providers.Clear();
        }

        public void Update()
        {
            if (_assistant == null || _providers.Count == 0)
            {
                return;
            }

            // Only check for changes at the specified interval
            if (_contextRefreshInterval > 0 && Time.time - _lastRefreshTime < _contextRefreshInterval)
            {
                return;
            }

            _lastRefreshTime = Time.time;
            RefreshChangedContexts();
        }

        private void SetAllContexts()
        {
            foreach (var provider in _providers)
            {
                SetProviderContext(provider);
            }
        }

        private void SetProviderContext(IContextProvider provider)
        {
            var context = provider.GetContext();
            // Empty context is skipped, so the previous value stays applied and change tracking is
            // not reset; the provider is retried next check.
            if (string.IsNullOrEmpty(context))
            {
                return;
            }

            try
            {
                ProviderContext.Apply(_conversation, provider, context);
                _activeContextKeys.Add(provider.Key);
                // Reset only after a successful apply so a failed one is retried while HasChanged
                // stays true.
                provider.ResetChangeTracking();
            }
            catch (InvalidOperationException e)
            {
                Debug.LogWarning(
                    $"[{ContextKeyPrefix}] Failed to set context '{provider.Key}': {e.Message}",
                    this);
            }
        }

        /// <summary>
        /// Checks each provider for changes and updates context as needed.
        /// </summary>
        private void RefreshChangedContexts()
        {
            foreach (var provider in _providers)
            {
                // A provider added or removed during this loop would invalidate the enumeration.
                if (provider.HasChanged)
                {
                    SetProviderContext(provider);
                }
            }
        }

        /// <summary>
        /// Finds the assistant shell for this control.
        /// Override to customize discovery (e.g. prefer parent hierarchy).
        /// </summary>
        protected virtual UnityShell FindAssistant()
        {
            // A bootstrapper in the parent chain wins over any other in the scene.
            var bootstrapper = GetComponentInParent<AssistantBootstrapper>();
            if (bootstrapper != null)
            {
                return bootstrapper.Shell;
            }

            bootstrapper = FindFirstObjectByType<AssistantBootstrapper>();
            return bootstrapper?.Shell;
        }

        /// <summary>
        /// Finds the conversation for this control.
        /// Override to customize discovery and lifecycle management.
        /// </summary>
        protected virtual IAssistant FindConversation()
        {
            var bootstrapper = GetComponentInParent<AssistantBootstrapper>();
            if (bootstrapper != null)
            {
                return bootstrapper.ShellAssistant;
            }

            bootstrapper = FindFirstObjectByType<AssistantBootstrapper>();
            return bootstrapper?.ShellAssistant;
        }

        /// <summary>
        /// Manually re-check and update all context.
        /// </summary>
        protected void RefreshAllContexts()
        {
            // Does nothing before a shell is found, even if providers were queued.
            if (_assistant == null)
            {
                return;
            }

            foreach (var provider in _providers)
            {
                SetProviderContext(provider);
            }
        }
    }
}
