using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IF.AI.Assistant.Abstractions;
using IF.AI.Assistant.Abstractions.Directives;
using IF.AI.Assistant.Abstractions.FileSystem;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// Concrete <see cref="IShellDirective"/> for the Unity shell. Workspace
    /// switches are handed to a rebind callback; notifications and inline
    /// surfacing are routed to callbacks supplied by the shell.
    ///
    /// <para>
    /// <b>Workspace switch is deferred.</b>
    /// <see cref="OpenConversationAsync"/> and <see cref="FocusConversationAsync"/>
    /// validate the target, stash a <see cref="ConversationSwitch"/> and ask the
    /// shell to rebind to it. The switch is completed later through its commit
    /// or abort callbacks.
    /// </para>
    ///
    /// The directive itself has no <c>UnityEngine</c> dependencies; all
    /// Unity-side work happens in the callbacks.
    /// </summary>
    public sealed class UnityShellDirective : IShellDirective
    {
        /// <summary>
        /// Asks the shell to rebind to a pending <see cref="ConversationSwitch"/>.
        /// Returns <see cref="RebindResult.Fail(string)"/> when the shell could
        /// not stage the switch; otherwise returns success.
        /// </summary>
        public delegate Task<RebindResult> RebindAsyncDelegate(ConversationSwitch request, CancellationToken ct);

        /// <summary>
        /// Outcome of a <see cref="RebindAsyncDelegate"/> invocation. Failures
        /// are surfaced back to the caller as
        /// <see cref="DirectiveOutcome.Refused(string)"/>, successes as
        /// <see cref="DirectiveOutcome.Honored()"/>.
        /// </summary>
        public sealed class RebindResult
        {
            public bool Succeeded { get; }

            public string? Reason { get; }

            public RebindResult(bool succeeded, string? reason = null)
            {
                this.Succeeded = succeeded;
                this.Reason = reason;
            }

            public static RebindResult Ok() => new RebindResult(true);

            public static RebindResult Fail(string reason) => new RebindResult(false, reason);
        }

        /// <summary>Synchronous notification emitter.</summary>
        public delegate void NotificationDelegate(string text, DirectiveUrgency urgency);

        /// <summary>Synchronous inline-surface emitter (Console Output panel).</summary>
        public delegate bool SurfaceInlineDelegate(string text, string? trainId);

        /// <summary>Reads the currently-focused train id from the shell.</summary>
        public delegate string? FocusedTrainIdGetter();

        private readonly System.Lazy<IAssistantMind> _mind;
        private readonly System.Lazy<IUnifiedWorkspaceManager> _workspaces;
        private readonly ILogger? _logger;

        private RebindAsyncDelegate? _rebindAsync;
        private NotificationDelegate? _showNotification;
        private SurfaceInlineDelegate? _surfaceInline;
        private FocusedTrainIdGetter? _getFocusedTrainId;

        // Slot holding the most recently-issued pending switch, awaiting
        // Commit / Abort. Volatile because the callbacks may run on another
        // thread than the one that issued the switch.
        private volatile ConversationSwitch? _pending;

        /// <summary>
        /// Fires once per committed workspace switch.
        /// </summary>
        public event System.EventHandler<WorkspaceFocusedEventArgs>? WorkspaceFocused;

        /// <summary>
        /// Builds a directive backed by an <see cref="IAssistantMind"/>
        /// resolver. Services are resolved lazily on first use.
        /// </summary>
        public UnityShellDirective(IServiceProvider services, ILogger? logger = null)
        {
            if (services is null) throw new ArgumentNullException(nameof(services));
            this._mind = new System.Lazy<IAssistantMind>(() => services.GetRequiredService<IAssistantMind>());
            this._workspaces = new System.Lazy<IUnifiedWorkspaceManager>(() => services.GetRequiredService<IUnifiedWorkspaceManager>());
            this._logger = logger;
        }

        /// <summary>
        /// Wires shell callbacks. Until connected, every directive call refuses
        /// with reason "Shell not yet connected."
        /// </summary>
        public void Connect(
            RebindAsyncDelegate rebindAsync,
            NotificationDelegate showNotification,
            SurfaceInlineDelegate surfaceInline,
            FocusedTrainIdGetter getFocusedTrainId)
        {
            this._rebindAsync = rebindAsync ?? throw new ArgumentNullException(nameof(rebindAsync));
            this._showNotification = showNotification ?? throw new ArgumentNullException(nameof(showNotification));
            this._surfaceInline = surfaceInline ?? throw new ArgumentNullException(nameof(surfaceInline));
            this._getFocusedTrainId = getFocusedTrainId ?? throw new ArgumentNullException(nameof(getFocusedTrainId));
        }

        // ---------------- workspace switch ----------------

        private bool IsConnected =>
            this._rebindAsync is not null
            && this._showNotification is not null
            && this._surfaceInline is not null
            && this._getFocusedTrainId is not null;

        /// <summary>
        /// A pending switch counts as focused before the shell commits it, so focus checks and
        /// inline surfacing target the train being switched to rather than the one still on screen.
        /// The getter is only reached once IsConnected has been checked.
        /// </summary>
        private string? FocusedTrainId => this._pending?.TrainId ?? this._getFocusedTrainId!();

        /// <summary>
        /// Body shared by OpenConversationAsync and FocusConversationAsync.
        /// Stashes a <see cref="ConversationSwitch"/> then asks the shell to
        /// rebind via the <see cref="_rebindAsync"/> delegate. Caller waits
        /// on the rebind task; on failure returns <see cref="DirectiveOutcome.Refused(string)"/>.
        /// </summary>
        private async Task<DirectiveOutcome> SwitchAsync(
            IAssistant train,
            UnifiedWorkspace workspace,
            string trainId,
            bool spawned,
            string? initialMessage,
            CancellationToken ct)
        {
            // Declared first and assigned separately so the commit and abort lambdas can capture
            // the variable and compare it by reference against the pending slot.
            ConversationSwitch? request = null;
            request = new ConversationSwitch(
                train,
                workspace,
                trainId,
                spawned,
                stillOpen: () => string.IsNullOrEmpty(trainId) || this._mind.Value.GetTrain(trainId) is not null,
                switched: () =>
                {
                    // Clear the slot ONLY if it still holds this exact request:
                    // a newer switch may already have claimed it, and its
                    // pending state must not be stomped.
                    if (ReferenceEquals(this._pending, request)) this._pending = null;
                    if (!string.IsNullOrWhiteSpace(initialMessage))
                        this._surfaceInline!("[breadcrumb] " + initialMessage, trainId);
                    this.WorkspaceFocused?.Invoke(
                        this, new WorkspaceFocusedEventArgs(workspace, trainId));
                },
                dropped: () =>
                {
                    if (ReferenceEquals(this._pending, request)) this._pending = null;
                    // A train spawned for a switch that is torn down before it
                    // commits must not leak.
                    if (spawned)
                    {
                        try { this._mind.Value.CloseTrain(train); }
                        catch { /* already gone */ }
                    }
                });

            // Set before awaiting the rebind, so a commit or abort fired by the shell during the
            // rebind already finds this request in the slot. A later switch overwrites the slot;
            // earlier requests then leave it untouched when they resolve.
            this._pending = request;

            RebindResult rebind;
            try
            {
                rebind = await this._rebindAsync!(request, ct).ConfigureAwait(false);
            }
            catch
            {
                // A rebind that throws or is cancelled leaves no consumer either.
                if (ReferenceEquals(this._pending, request)) this._pending = null;
                if (spawned)
                {
                    try { this._mind.Value.CloseTrain(train); }
                    catch { /* already gone */ }
                }
                throw;
            }

            if (!rebind.Succeeded)
            {
                // Cleared only if no newer switch has replaced this one in the meantime.
                if (ReferenceEquals(this._pending, request)) this._pending = null;
                // Symmetry with Abort: a switch refused at the rebind has no
                // consumer to resolve it, so a spawned train is orphaned.
                if (spawned)
                {
                    try { this._mind.Value.CloseTrain(train); }
                    catch { /* already gone */ }
                }
                // A shell failure without a reason still yields a readable refusal.
                return DirectiveOutcome.Refused(rebind.Reason ?? "Shell rebind failed.");
            }

            return DirectiveOutcome.Honored();
        }

        // ---------------- IShellDirective ----------------

        public async ValueTask<DirectiveOutcome> OpenConversationAsync(
            string workspace,
            string? initialMessage = null,
            DirectiveUrgency urgency = DirectiveUrgency.Normal,
            string? directiveId = null,
            CancellationToken ct = default)
        {
            if (!this.IsConnected)
                return DirectiveOutcome.Refused("Shell not yet connected. Try again in a moment.");
            if (string.IsNullOrWhiteSpace(workspace))
                return DirectiveOutcome.Refused("Workspace name was empty.");

            // Resolve workspace by alias, then name, then id.
            UnifiedWorkspace? resolved;
            try
            {
                resolved = await this.ResolveWorkspaceAsync(workspace, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this._logger?.LogError(ex, "Failed to enumerate workspaces while resolving '{Workspace}'", workspace);
                return DirectiveOutcome.Refused("Failed to enumerate workspaces: " + ex.Message);
            }
            if (resolved is null)
            {
                var aliases = await this.ListKnownAliasesAsync(ct).ConfigureAwait(false);
                return DirectiveOutcome.Refused(
                    $"Unknown workspace '{workspace}'. Known: {aliases}");
            }

            // A spawn for this same workspace is already pending.
            var pending = this._pending;
            // Repeated opens of one workspace while its spawn is still pending are folded into the
            // first. They report success without spawning a second train.
            if (pending is not null && pending.Spawned
                && string.Equals(pending.Workspace.Id, resolved.Id, StringComparison.Ordinal))
                return DirectiveOutcome.Honored();

            IAssistant newTrain;
            try
            {
                newTrain = this._mind.Value.SpawnTrain(resolved);
            }
            catch (Exception filing)
            {
                this._logger?.LogError(filing, "SpawnTrain failed for '{Workspace}'", resolved.Name);
                return DirectiveOutcome.Refused("Couldn't spawn a conversation for '" + resolved.Name + "': " + filing.Message);
            }

            // The spawned train's id is taken from the catalog, not from SpawnTrain: it is the
            // entry whose train is the one just spawned. With no entry it is empty, which
            // shouldResume treats as resumable and the event args keep as empty.
            var spawnedTrainId = _mind.Value.Catalog
                .Where(c => ReferenceEquals(_mind.Value.GetTrain(c.TrainId), newTrain))
                .Select(c => c.TrainId)
                .FirstOrDefault() ?? string.Empty;

            // Spawned is true, so an abort or a failed rebind closes the new train instead of
            // leaving it orphaned.
            return await this.SwitchAsync(newTrain, resolved, spawnedTrainId, spawned: true, initialMessage, ct).ConfigureAwait(false);
        }

        public async ValueTask<DirectiveOutcome> FocusConversationAsync(
            string conversationId,
            DirectiveUrgency urgency = DirectiveUrgency.Normal,
            string? directiveId = null,
            bool shouldReplace = false,
            CancellationToken ct = default)
        {
            if (!this.IsConnected)
                return DirectiveOutcome.Refused("Shell not yet connected. Try again in a moment.");
            if (string.IsNullOrWhiteSpace(conversationId))
                return DirectiveOutcome.Refused("Conversation id was empty.");
            // A focus request for the conversation already in focus, or already pending, succeeds
            // without a rebind.
            if (string.Equals(this.FocusedTrainId, conversationId, StringComparison.Ordinal))
                return DirectiveOutcome.Honored();

            // Train lookups go through Mind; workspace lookups go through
            // IUnifiedWorkspaceManager.
            var train = this._mind.Value.GetTrain(conversationId);
            if (train is null)
                return DirectiveOutcome.Refused("No conversation with id '" + conversationId + "'.");

            // Resolve workspace for the event payload.
            var entry = this._mind.Value.Catalog.FirstOrDefault(c => string.Equals(c.TrainId, conversationId, StringComparison.Ordinal));
            if (entry is null)
                return DirectiveOutcome.Refused("Conversation '" + conversationId + "' has no catalog entry.");

            UnifiedWorkspace? ws;
            // A failure to list workspaces becomes a refusal instead of an exception thrown to the
            // assistant.
            try { ws = (await _workspaces.Value.ListAllAsync(ct).ConfigureAwait(false)).FirstOrDefault(w => string.Equals(w.Id, entry.WorkspaceId, StringComparison.Ordinal)); }
            catch (Exception filing) { return DirectiveOutcome.Refused("Couldn't resolve workspace for the conversation: " + filing.Message); }

            if (ws is null)
                return DirectiveOutcome.Refused("Couldn't resolve the workspace this conversation was spawned on ('" + entry.WorkspaceName + "').");

            // Spawned is false, so an aborted or refused focus never closes an existing
            // conversation.
            return await this.SwitchAsync(train, ws, conversationId, spawned: false, initialMessage: null, ct).ConfigureAwait(false);
        }

        public ValueTask<DirectiveOutcome> CloseConversationAsync(
            string conversationId,
            CancellationToken ct = default)
        {
            if (!this.IsConnected)
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Shell not yet connected. Try again in a moment."));
            if (string.IsNullOrWhiteSpace(conversationId))
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Conversation id was empty."));

            // Close through Mind so this session evicts its reference.
            var train = this._mind.Value.GetTrain(conversationId);
            if (train is null)
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("No conversation with id '" + conversationId + "' to close."));

            // Snapshot BEFORE CloseTrain mutates the registry. We don't
            // auto-switch here; the caller follows up with
            // FocusConversationAsync if needed.
            var wasFocused = string.Equals(this.FocusedTrainId, conversationId, StringComparison.Ordinal);

            try { this._mind.Value.CloseTrain(train); }
            catch (Exception filing)
            {
                this._logger?.LogError(filing, "CloseTrain failed for '{Id}'", conversationId);
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Couldn't close conversation: " + filing.Message));
            }

            // The focused conversation is closed but not replaced; the shell keeps pointing at it
            // until a focus call follows.
            if (wasFocused)
            {
                this._logger?.LogInformation(
                    "Closed focused conversation '{Id}'; controller still points at it. Caller should issue FocusConversationAsync to retarget.",
                    conversationId);
            }

            return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Honored());
        }

        public ValueTask<DirectiveOutcome> ShowNotificationAsync(
            string text,
            DirectiveUrgency urgency = DirectiveUrgency.Normal,
            string? directiveId = null,
            bool shouldReplace = false,
            SurfacingActions? actions = null,
            CancellationToken ct = default)
        {
            // Empty text is refused before the connection check, so an empty message reports as
            // empty even before the shell connects.
            if (string.IsNullOrWhiteSpace(text))
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Notification text was empty."));
            if (!this.IsConnected)
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Shell not yet connected. Try again in a moment."));

            try
            {
                this._showNotification!(text, urgency);
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Honored());
            }
            catch (Exception ex)
            {
                this._logger?.LogError(ex, "ShowNotification dispatch failed");
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Couldn't show notification: " + ex.Message));
            }
        }

        public ValueTask<DirectiveOutcome> SurfaceInlineAsync(
            string text,
            string? trainId,
            SurfacingActions? actions = null,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Inline text was empty."));
            if (!this.IsConnected)
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Shell not yet connected. Try again in a moment."));

            // Only the currently-focused train can be surfaced inline.
            var focused = this.FocusedTrainId;
            // Ordinal comparison, so a null trainId matches only when nothing is focused.
            if (!string.Equals(focused, trainId, StringComparison.Ordinal))
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused(
                    $"Train '{trainId}' is not the currently focused conversation (focused: '{focused ?? "none"}'). " +
                    "Inline surface for unfocused trains is not supported in v1; will work when chat tabs ship."));

            try
            {
                // A false return from the shell means the console could not take the text, which
                // is reported as a refusal, not as an exception.
                if (this._surfaceInline!(text, trainId))
                    return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Honored());
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Console not available."));
            }
            catch (Exception ex)
            {
                this._logger?.LogError(ex, "SurfaceInline dispatch failed");
                return new ValueTask<DirectiveOutcome>(DirectiveOutcome.Refused("Couldn't surface inline: " + ex.Message));
            }
        }

        // ---------------- private helpers ----------------

        /// <summary>
        /// Three-pass resolve over all workspaces: alias first, then Name,
        /// then Id.
        /// </summary>
        private async Task<UnifiedWorkspace?> ResolveWorkspaceAsync(string input, CancellationToken ct)
        {
            var all = await this._workspaces.Value.ListAllAsync(ct).ConfigureAwait(false);

            // Alias match (case-insensitive).
            var byAlias = all.FirstOrDefault(w =>
                !string.IsNullOrEmpty(w.Alias) &&
                string.Equals(w.Alias, input, StringComparison.OrdinalIgnoreCase));
            if (byAlias is not null) return byAlias;

            // Canonical name match (case-insensitive) - fallback for callers
            // that pass the user-visible name instead of the alias.
            var byName = all.FirstOrDefault(w =>
                string.Equals(w.Name, input, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName;

            // Id match as last resort.
            return all.FirstOrDefault(w =>
                string.Equals(w.Id, input, StringComparison.Ordinal));
        }

        private async Task<string> ListKnownAliasesAsync(CancellationToken ct)
        {
            try
            {
                var all = await this._workspaces.Value.ListAllAsync(ct).ConfigureAwait(false);
                if (all.Count == 0) return "(none registered)";
                // Each workspace is listed by alias, or by name when it has none, matching the
                // first two resolve passes.
                return string.Join(", ", all.Select(w => string.IsNullOrEmpty(w.Alias) ? w.Name : w.Alias));
            }
            catch
            {
                // Listing only adds detail to a refusal message, so a listing failure must not
                // replace the original "unknown workspace" reason.
                return "(unable to enumerate)";
            }
        }
    }

    /// <summary>
    /// Raised by <see cref="UnityShellDirective"/> when a workspace switch
    /// commits, passing the directive's resolved <see cref="UnifiedWorkspace"/>
    /// through untouched.
    /// </summary>
    public sealed class WorkspaceFocusedEventArgs : System.EventArgs
    {
        /// <summary>The resolved workspace.</summary>
        public UnifiedWorkspace Workspace { get; }

        /// <summary>
        /// The train id the directive landed on, or empty when none was given.
        /// </summary>
        public string TrainId { get; }

        public WorkspaceFocusedEventArgs(UnifiedWorkspace workspace, string trainId)
        {
            this.Workspace = workspace ?? throw new System.ArgumentNullException(nameof(workspace));
            // A null id is normalised to empty, so handlers never see null.
            this.TrainId = trainId ?? string.Empty;
        }
    }
}
