using IF.Unity.Diagnostics.Scripts.Layout;
using Scenes.Grid.Scenes.Process.Scripts.Graph;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// The plain-language reading of a SERVER node's state
    /// (<c>docs/15-grid-server-owned-view.md</c> §4.7) — the ONE place each
    /// phantom and inconclusive reason is put in words, so the node's
    /// tooltip, the lead line and the navigator say the same thing.
    ///
    /// A field IS in its data; nothing here adds API's judgement (§5):
    /// every word delegates by exhaustive switch, so a reason this client
    /// does not know NAMES itself instead of being relabelled.
    /// </summary>
    /// <remarks>
    /// Economy (§4.7.2): a node that is fine speaks of a name (§7.3) —
    /// <see cref="Badge"/> is NULL for it and its retained pulse persists.
    /// A CONCLUSION keeps the retained pulse (urgent) and reads its OWN
    /// framing (<see cref="StateWord"/>); an INCONCLUSIVE one (§6.6) keeps
    /// the retained pulse too — its kind is known (a degraded feed IS
    /// data, §5.2) — and says for itself why the judgement is withheld.
    /// A plain UI-thread class; <see cref="ServerStatePresentation"/>'s
    /// XML routes the closed meanings to their API source fields.
    /// </remarks>
    public static class ServerNodeStateWords
    {
        /// <summary>"State: {0}" — the line set apart from the trace lines.</summary>
        public const string TooltipLineFormat = "State: {0}";

        /// <summary>"State: {0} ({1})" — the fault's own warrant after it.</summary>
        public const string TooltipLineWithReasonFormat = "State: {0} ({1})";

        /// <summary>The fixed reason for a held name no statement asserts.</summary>
        public const string RetiredReason = "no longer in the layout";

        /// <summary>
        /// WHAT IS HELD — the pane's one-line reason when the server layout
        /// could not be taken but the buffer still holds an earlier view, so
        /// the grid shows that view instead of blanking (§6.8's tail policy
        /// at pane level).
        /// </summary>
        public const string LayoutHolding = "Server layout is holding its last view";

        /// <summary>WHAT IS HELD — the pane's reason while the server is unreachable.</summary>
        public const string LayoutQueueDown = "Server layout unavailable; showing the local layout";

        /// <summary>CHANGE — the safe recovery copy after a held server view returns.</summary>
        public const string LayoutRecovered = "Server layout restored";

        /// <summary>WHAT IS HELD — a server view is present but its draw record is not usable.</summary>
        public const string LayoutRecordUnusable = "Server layout could not be drawn; showing the local layout";

        /// <summary>WHY THIS IS OLD — a paged historical replay that exhausts at the live buffer window.</summary>
        public const string ReplayFrozen = "Replay: layout frozen at the last live view";

        /// <summary>HOW THIS CHANGES — states down; the layout pictures stand.</summary>
        public const string StatesUnavailable = "Server states unavailable";

        /// <summary>Reconnection — redraws the held job.</summary>
        public const string StatesRestored = "Server states restored";

        /// <summary>The retained pulse of an indeterminate node that never carried a badge (§6.6).</summary>
        public const string IndeterminateBadge = "Cannot tell yet";

        /// <summary>
        /// The pulse of a server node that has never carried a state
        /// (<c>docs/15</c> §6.8): the observer's SENTENCE is its tooltip
        /// ("State states unavailable"); the pulse says the same PLAINLY —
        /// it is never empty, because an empty pulse does not replace the
        /// one before it (Pulse.Event).
        /// </summary>
        public const string NoStateYetBadge = "No state yet";

        // Each BADGE is also a COMPLETE sentence (§6.5.3). Common wording
        // keeps its common form: the observer tail after "State: "/"State: …:"
        // must still read as prose ("State: healthy (stopped consuming)").

        public const string Healthy = "Healthy";

        /// <summary>
        /// Dependency, Quiet and Phantom are badge words as well as state words, so each must read
        /// as a whole sentence once set after "State: ".
        /// </summary>
        public const string Dependency = "Dependency";

        /// <summary>
        /// Quiet has no case in StateWord, so no presentation is ever relabelled to it here; a
        /// caller that wants it has to name the constant directly.
        /// </summary>
        public const string Quiet = "Quiet";

        public const string Phantom = "Phantom";

        /// <summary>
        /// This holds the same text as IndeterminateBadge, so the tooltip and the retained pulse
        /// agree; change both together or they will drift apart.
        /// </summary>
        public const string Indeterminate = "Cannot tell yet";

        /// <summary>
        /// The observer SENTENCE's own framing (<c>docs/15</c> §6.6) —
        /// observer prose only, so it never repeats the node's own name;
        /// the retained pulse and the navigator keep
        /// <see cref="Indeterminate"/>.
        /// </summary>
        public const string NoStateYet = "No state yet";

        /// <summary>The tooltip word of a presentation — one table, no second copy.</summary>
        public static string StateWord(ServerStatePresentation presentation)
        {
            // The default branch takes both the zero value and any presentation this client does
            // not know, so an unknown state reads "No state yet" rather than borrowing a known
            // word.
            switch (presentation)
            {
                case ServerStatePresentation.Healthy: return Healthy;
                case ServerStatePresentation.Dependency: return Dependency;
                case ServerStatePresentation.Phantom: return Phantom;
                case ServerStatePresentation.Indeterminate: return Indeterminate;
                // Badge returns NoStateYetBadge for the same zero value, so the tooltip word and
                // the pulse agree for a node that has never carried a state.
                default: return NoStateYet;
            }
        }

        /// <summary>
        /// Why a node is shown as a phantom, in the grid's own terms (§5.2) —
        /// the SAME words the bottom navigator's row column uses.
        /// </summary>
        public static string ReasonWord(LayoutPhantomReason reason)
        {
            // An unknown reason falls through to its enum name, so a value added on the server
            // shows its raw identifier rather than being mapped onto some other reason's words.
            switch (reason)
            {
                // These strings are shared with the navigator's row column, so rewording one here
                // rewords it there too.
                case LayoutPhantomReason.NeverConsumed: return "never consumed";
                case LayoutPhantomReason.NeverAnswered: return "never answered";
                case LayoutPhantomReason.StoppedConsuming: return "stopped consuming";
                case LayoutPhantomReason.ExpectedCallerSilent: return "expected caller silent";
                case LayoutPhantomReason.StoppedAnswering: return "stopped answering";
                case LayoutPhantomReason.ExposedNeverConsumed: return "unread while watched";
                case LayoutPhantomReason.ExposedNeverAnswered: return "unanswered while watched";
                // Enum.ToString gives the member name, or the bare number when the value has no
                // name.
                default: return reason.ToString();
            }
        }

        /// <summary>
        /// Why the grid's data for a node is behind (§5.3), in the same
        /// words, still in its own language — any field says it fits
        /// (§6.6).
        /// </summary>
        public static string ReasonWord(LayoutIndeterminateReason reason)
        {
            // Like the phantom switch, an unknown value is shown by its own enum name rather than
            // relabelled.
            switch (reason)
            {
                case LayoutIndeterminateReason.TooYoung: return "too young to know";
                case LayoutIndeterminateReason.SamplingUnknown: return "sampling unknown";
                case LayoutIndeterminateReason.NoiseSuppressed: return "too many false alarms";
                case LayoutIndeterminateReason.PressureDropped: return "telemetry volume dropped";
                case LayoutIndeterminateReason.TailSampled: return "tail sampled";
                case LayoutIndeterminateReason.FeedRecovering: return "data is behind";
                // This differs from FeedRecovering: here only this one node is behind, while there
                // the whole feed is, so keep the wording distinct.
                case LayoutIndeterminateReason.NodeLag: return "this node's data is behind";
                case LayoutIndeterminateReason.EvidenceCapped: return "too much evidence to weigh";
                default: return reason.ToString();
            }
        }

        /// <summary>
        /// The tooltip's "State:" line (<c>docs/15</c> §6.5.3) — the one
        /// WORD an observing person hangs on to (§6.6), relabelled from
        /// the same field that drives the colour; a naming (dead-delta)
        /// phantom carries its own reason.
        /// </summary>
        public static string TooltipLine(ServerNodeLook look)
        {
            // The word comes from Presentation alone; the reason in brackets is extra and never
            // replaces it.
            string word = StateWord(look.Presentation);
            // The phantom reason is checked first, so a look that carries both reasons shows only
            // the phantom one; the two never appear together.
            if (look.PhantomReason.HasValue)
            {
                return string.Format(
                    TooltipLineWithReasonFormat,
                    word,
                    ReasonWord(look.PhantomReason.Value));
            }
            if (look.IndeterminateReason.HasValue)
            {
                return string.Format(
                    TooltipLineWithReasonFormat,
                    word,
                    ReasonWord(look.IndeterminateReason.Value));
            }
            // With no reason at all, the line is plain, for example "State: Healthy".
            return string.Format(TooltipLineFormat, word);
        }

        /// <summary>
        /// The status pulse a server node gets a SENTENCE for
        /// (<c>docs/01</c> §5, <c>docs/15</c> §4.7.2) — null for a node
        /// that is fine: the name is its identity, and the pulse stands
        /// rather than be overwritten. A node with no state yet says so;
        /// the inconclusive pulse still retains; its longer refresh
        /// horizon is the pane's concern.
        /// </summary>
        public static string Badge(ServerStatePresentation presentation)
        {
            // The zero value means no state has been carried yet. It gets a non-empty pulse
            // because an empty pulse would leave the previous one showing.
            if (presentation == default(ServerStatePresentation))
            {
                return NoStateYetBadge;
            }
            if (presentation == ServerStatePresentation.Indeterminate)
            {
                return IndeterminateBadge;
            }
            // A null result means the pulse is left alone, so a node that is fine keeps the pulse
            // it already has.
            return null;
        }
    }
}
