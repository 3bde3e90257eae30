using System;
using IF.Unity.Diagnostics.Scripts.Layout;
using Scenes.Grid.Scenes.Process.Scripts.Graph;

namespace Scenes.Grid.Scenes.Process.Scripts
{
    /// <summary>
    /// The decision acts of the server-owned grid (<c>docs/15-grid-server-owned-view.md</c>),
    /// pulled OUT of the behaviour scripts (§4.1) so each is testable with
    /// no Unity: which grid is server-owned, where inference may write,
    /// who may end a phantom, what counts as a send, and when the client
    /// — not the server — retires a phantom's dot (§4.4).
    /// </summary>
    /// <remarks>
    /// The SEAM, not a second brain (§2.3): these are act GATES over
    /// decisions the server already made; the one exception —
    /// <see cref="PrunesWhenIdle"/>, the only lifetime the server does not
    /// decide (§3.3, §8) — is the act itself, named and bounded here.
    /// </remarks>
    public static class ServerOwnedGridPolicy
    {
        /// <summary>
        /// Standing phantoms a client grid may hold (<c>docs/15</c> §4.4) —
        /// the one bound behind every path that mints a phantom, so a hostile
        /// or buggy layout stream cannot grow a node per distinct name.
        /// Leaving and entering the grid still starts fresh, so a busier
        /// network is re-seen the way it used to be seen.
        /// </summary>
        public const int MaxHeldPhantoms = 100;

        /// <summary>
        /// Whether the acting GRID is server-owned (<c>docs/15</c> §3.2):
        /// only there does inference stand down. Every OTHER consumer —
        /// the replay dock, the root environment — reads its own source
        /// (§4.3) no matter whose source the grid runs.
        /// </summary>
        public static bool IsServerOwned(LayoutGridMode mode)
        {
            // Only ServerLatest counts as server-owned; every other mode, including ones added
            // later, leaves client inference running.
            return mode == LayoutGridMode.ServerLatest;
        }

        /// <summary>
        /// The ONE shared guard for client evidence/log creation (<c>docs/15</c>,
        /// <c>docs/20</c>): when the acting grid is server-owned, NO client
        /// inference object — evidence log, sampling accumulator, traffic
        /// classifier — is created at all, so there is no reference for any
        /// (now or future) caller to mutate and SERVER observations stay
        /// authoritative. The factory is never even invoked, so it cannot
        /// allocate. Observer/replay flows reuse the same accessors and keep
        /// full evidence. Generic, so no caller needs a special method.
        /// </summary>
        public static T ClientStateInferenceOrNull<T>(bool serverOwnedGrid, Func<T> create) where T : class
        {
            // This check comes before the null check on create, so a server-owned caller may pass
            // a null factory and get null back without any exception.
            if (serverOwnedGrid)
            {
                return null;
            }
            if (create == null)
            {
                // The string literal must match the parameter's name; renaming create without
                // changing it leaves the exception naming the wrong argument.
                throw new ArgumentNullException("create");
            }
            return create();
        }

        /// <summary>
        /// May the layout feed mint another phantom, given how many the
        /// grid already holds (<c>docs/15</c> §4.4) — a pure gate, so the
        /// one bound every path guards behind is decidable with no Unity
        /// scene; the caller supplies its current count.
        /// </summary>
        public static bool MayHoldAnotherPhantom(int held)
        {
            // This is strictly less than, so at most 100 phantoms are held: a count of 99 may mint
            // one more, and 100 may not. A negative count is always allowed.
            return held < MaxHeldPhantoms;
        }

        /// <summary>
        /// What a RESOLVED phantom contributes once the layout feed has
        /// named it (<c>docs/15</c> §4.4), given how many nodes — standing or
        /// retained-dying — are watching through its name:
        /// <list type="bullet">
        /// <item>min 1 consumer: bind the node as its READING (a producer's
        /// measurement is reader evidence — it is not destroyed).</item>
        /// <item>0 consumers, still a producer: a real node whose name came
        /// only from a producer's send — keep it, adopt it on the first
        /// reading.</item>
        /// <item>0 consumers, nobody named — or nobody at all (<c>docs/22</c> §5.4.2,
        /// §6.6 Codex F2): the grid's evidence genuinely retracted the name, so
        /// the node goes with its evidence rather than standing without one;
        /// its departure hold still speaks.</item>
        /// </list>
        /// Source-ownership semantics: naming a self-only phantom hands its
        /// name to the instrumented service — it is the same service's
        /// OWN report arriving, not a conflict between two sources.
        /// </summary>
        public static ResolvedPhantomStep ForResolvedPhantom(bool consumerNamed, bool consumerHasOwnNode, bool occupied)
        {
            // Once a consumer is named, occupied is ignored; the only question left is whether
            // that consumer already has a node to merge into.
            if (consumerNamed)
            {
                return consumerHasOwnNode ? ResolvedPhantomStep.Merge : ResolvedPhantomStep.Adopt;
            }
            // With no named consumer, occupancy alone decides: the node is kept until vacated, or
            // removed along with its evidence.
            return occupied ? ResolvedPhantomStep.KeepUntilVacated : ResolvedPhantomStep.Remove;
        }

        /// <summary>
        /// May a node's identity SWITCH make the outbound endpoint a
        /// consumer's phantom end (<c>docs/15</c> §4.4)? Only the key the
        /// OUTBOUND consumer edge points at (<see cref="GenericFacilityControl.ServerStateHandleKey"/>,
        /// would-be key): when a consumer's caller identity switches between
        /// its state dimension and its stable own dimension, its own dot
        /// rejoins and the phantom retires — but only ONCE that own node
        /// stands, so a seen-but-unnamed key never ends a leg it would
        /// orphan (§6.6 Codex F2).
        /// </summary>
        public static bool MayEndConsumerPhantom(bool isConsumerKey, bool isPhantom)
        {
            // Both flags must be true, so a key that is not a phantom never ends a leg, even when
            // it is the consumer key.
            return isConsumerKey && isPhantom;
        }

        /// <summary>
        /// The client's send gate (<c>docs/15</c> §4.5): a real send, in a
        /// live drawing, announced by the instrumented client or named as
        /// the producer of a consumed message. The SERVER's own send
        /// events are the authority there — busy-ness
        /// beyond this gate is the server's heartbeat to report, never a
        /// client guess.
        /// </summary>
        public static bool CountsAsSend(bool isReplay, bool isClient, bool isProducer)
        {
            // Replay never counts, whatever the client and producer flags say.
            return !isReplay && (isClient || isProducer);
        }

        /// <summary>
        /// May silence certify a no-longer-consuming service silent
        /// (<c>docs/15</c> §4.4)? A service whose consumers close marks
        /// the INBOUND edge state=silent and stops emitting — which the
        /// client used to read as "shutting down". It may
        /// have no idle loop or heartbeat (an event-driven consumer reacts
        /// to messages), so silence is certainty only once the caller has
        /// idled past the same AVERAGE bar it applies to sending — waiting
        /// does not guarantee a consume loop will run at all, and §1.10
        /// forbids a fixed, source-specific value as a decision rule — where
        /// the server typically marks
        /// silence within a tick.
        /// </summary>
        public static bool MarksSilentService(bool stoppedConsuming, float idleSeconds, float silentSeconds)
        {
            // This returns true whenever the service has not stopped consuming. When it has,
            // silence is certified only once idle time reaches the bar; for example, with idle at
            // 29.9 and a bar of 30 it returns false.
            return !stoppedConsuming || idleSeconds >= silentSeconds;
        }

        /// <summary>
        /// The CLIENT's idle-pruning decision — the ONE act the payload
        /// does not decide (§3.3, §8): THE GRID lifetime rule. The server
        /// publishes a node's <c>EvidenceStartedAtUnixMs</c> as its work
        /// ARRIVED, never as when it danced (§5.4), and says nothing about
        /// how long a grid holds a dot. A grid's idle clock
        /// (<c>docs/19</c> §5.3) is driven by a slightly different
        /// signal set than the server's evidence TTL — keyed off
        /// <c>evidence_event_count</c> change timestamp, NOT
        /// <c>last_transaction_at_unix_ms</c> (which is replay-only:
        /// restarting the clock on every historical transaction during
        /// backfill would let a 10x or faster replay keep that old
        /// service on screen indefinitely) — but the same principle
        /// applies: the server's evidence TTL is the authority for how
        /// long supporting evidence is retained, and an *idle* client
        /// grid must not synthesize an opposing lifetime from that
        /// evidence while the server-owned view says the service
        /// stands. The state DIMENSION protects a node only into
        /// corroboration (<c>docs/15</c> §4.5): while
        /// the inference another consumer reads off it still stands —
        /// a client grid with a live IDependencyContext, which the
        /// server owns — the dot is evidence, not abandonment, and
        /// only the server's verdict can stand it down.
        /// </summary>
        /// <remarks>
        /// A GENUINE phantom (a real client, or a consuming service the
        /// layout names and the grid places) is bounded by THE SAME lifetime
        /// contract the server applies to evidence (<c>docs/19</c> §4.5): the
        /// layout names a producer the instant it is learned, so the node can
        /// reach the idle bar while the evidence that earned its place is
        /// younger than the server's TTL — and the server retains that
        /// producer's edge for that whole TTL window. A pruned place wets its
        /// standing beam, leaving a target NOTHING
        /// rests on while an edge still references it — "failed to resolve
        /// instance, marking leg for removal" and "ACTIVE with no beam".
        /// Per <c>docs/15</c> §4.4 the client owns the retirement ACT, so the
        /// server's retention gates it too. Anchored on BOTH the state
        /// dimension (evidence that made the name resolvable) and the
        /// caller's own dimension (evidence of its own send): the own
        /// dimension is the one that carries a producer whose only activity
        /// is sends, so gating on state alone could leave
        /// a remembered own-side spoke still pointing at a vanished node. A
        /// node with no evidence age at all keeps the purely-observed bar: an
        /// absent age is a fact about no evidence (an APM replay declares a
        /// "replay source" exactly then), not "older than the TTL".
        /// NOT when an INFERENCE stands off it: under
        /// client-owned inference a server phantom's layout place is the
        /// layout's only identity, and cutting it at the service TTL wet
        /// any node still read through its name — its standing edges,
        /// whose far side the NAME alone resolves, lose their target with
        /// no MISSING mark. Identity costs nothing to keep — a detached
        /// node is ~one small stub — so a running grid leases the place
        /// until the inference takes it down. A server-OWNED grid
        /// creates no inference at all, so its phantom retires on the
        /// plain idle bar like every other node.
        /// </remarks>
        public static bool PrunesWhenIdle(
            bool serverOwnedGrid,
            bool isPhantom,
            float idleSeconds,
            double phantomEvidenceAgeSeconds,
            float phantomIdleTimeoutSeconds,
            float quietRemovalSeconds,
            bool inferenceRunning = false,
            bool feedsHeldPhantom = false)
        {
            // A node an inference READS — itself or a named client behind it —
            // keeps its place while that inference runs (the named client's
            // node must stay bound to host names a held phantom arrives under).
            if (!serverOwnedGrid && (isPhantom || feedsHeldPhantom) && inferenceRunning)
            {
                // A server-owned grid runs no client inference, so this hold never applies there;
                // its nodes fall through to the plain idle bar below.
                return false;
            }
            // Phantoms use their own timeout and other nodes use the quiet removal bar; the
            // comparison below is strict, so reaching the threshold exactly allows pruning.
            float threshold = isPhantom ? phantomIdleTimeoutSeconds : quietRemovalSeconds;
            if (idleSeconds < threshold)
            {
                return false;
            }
            // The server holds a retired service's section for the future
            // lifetime/retention artificial window, so its outbound edge
            // keeps referencing this spoke after a client's own arbitrary
            // dwell. Defer the WHOLE retirement (the region too — tearing it
            // down while the spoke still sprouts into it is the collapse-or-
            // orphan seam the dwell guard closed) until that server-retained
            // lifetime window has passed. "Retained" is decided by the SERVER's
            // own rule (the spoke duration, codified in
            // InferenceConfig.PhantomRetentionWindow),
            // not a probe on the service edge — a burst's spokes outlast the
            // edge on the first-hit section they join (cf. QuickTest
            // "EDGE,NO-SPROUT", "HIT,no-sprout").
            if (isPhantom && phantomEvidenceAgeSeconds < phantomIdleTimeoutSeconds)
            {
                // The evidence age is measured against the same phantomIdleTimeoutSeconds, so a
                // phantom is pruned only after both its idle time and its evidence age reach that
                // timeout.
                return false;
            }
            return true;
        }
    }
}
