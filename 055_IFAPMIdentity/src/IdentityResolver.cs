using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IF.APM.Identity.Keys;

namespace IF.APM.Identity;

/// <summary>
/// Learns which service identity answers at each destination address, and resolves a call edge from
/// the dependency key alone — no answering span, which is exactly what sampling takes away.
/// </summary>
/// <remarks>
/// <para>
/// The learned fact is <c>(address, service identity) at time t</c>. <see cref="AddressAlias"/>
/// is the <em>service-level</em> fold: one per service at an address, with the time span the grid
/// has seen it answer there.
/// </para>
/// <para>
/// The mapping is promised only while it is current. From the first to the last confirmation is the
/// span of one use of <see cref="AddressAlias.Address"/> — not a claim that it holds forever, not even
/// that it still holds while the grid is silent. <b>Silence is not refutation:</b> a destination simply
/// not called for a quarter is not evidence that another service now owns the address. So an alias that
/// outlives its window is an orphan again. A new service is learned afresh on its first confirming pair,
/// against whatever alias is still in place.
/// </para>
/// <para>
/// How long that is lives in the <see cref="IAliasWindowPolicy"/>, not in here. The prior floor
/// (Analytics #4837) was one hour, identical for every address and over all time: a destination
/// redeployed behind its address then inherited its predecessor's identity until the trace retention
/// window happened to roll past. The grid survives as the <em>key</em> — a destination evidenced in two
/// grids keeps a claim in each — and in the window, which is its own question.
/// </para>
/// <para>
/// Only a <see cref="ObservedSpanKind.Server"/> span may confirm an alias. A client-side span names its
/// destination (the OTel conventions give it a host and port); it carries no claim of identity.
/// </para>
/// <para>
/// The actual resolution — which identity this edge means — then belongs to the grain of
/// <em>this edge</em>: the answering span when there is one, then the declared peer service,
/// then the alias the grid has learned.
/// </para>
/// </remarks>
public sealed class IdentityResolver
{
    private readonly IAliasStore _aliases;
    private readonly IServiceRenameStore? _renames;

    /// <summary>Builds a resolver over one store and one fixed window.</summary>
    /// <param name="aliases">Where learned addresses live.</param>
    /// <param name="aliasWindow">
    /// How long each confirmed address stays live, the same for every address. This is a judgement — how
    /// long a grid ought to keep believing an address means "this service answers here" — and that judgement
    /// belongs with the platform operator, not buried where every install must re-decide it.
    /// </param>
    public IdentityResolver(IAliasStore aliases, TimeSpan aliasWindow)
        : this(aliases, new FixedAliasWindow(aliasWindow))
    {
    }

    /// <param name="aliases">Where learned addresses live.</param>
    /// <param name="aliasWindows">How long each confirmed address stays live (see <see cref="AliasWindow"/>).</param>
    public IdentityResolver(IAliasStore aliases, IAliasWindowPolicy aliasWindows)
        : this(aliases, aliasWindows, renames: null)
    {
    }

    private IdentityResolver(IAliasStore aliases, IAliasWindowPolicy aliasWindows, IServiceRenameStore? renames)
    {
        // A null store or policy fails here rather than on the first lookup.
        _aliases = aliases ?? throw new ArgumentNullException(nameof(aliases));
        AliasWindows = aliasWindows ?? throw new ArgumentNullException(nameof(aliasWindows));
        // Null is allowed: Renames then returns an empty map.
        _renames = renames;
    }

    /// <summary>Builds a resolver over a store whose grids are typed (see <see cref="GridId"/>).</summary>
    public IdentityResolver(IGridAliasStore aliases, TimeSpan aliasWindow)
        : this(aliases, new FixedAliasWindow(aliasWindow))
    {
    }

    /// <inheritdoc cref="IdentityResolver(IGridAliasStore,TimeSpan)" />
    public IdentityResolver(IGridAliasStore aliases, IAliasWindowPolicy aliasWindows)
        : this(new TypedAliases(aliases ?? throw new ArgumentNullException(nameof(aliases))), aliasWindows)
    {
    }

    /// <summary>Builds a resolver over a store whose grids are typed, with the service renames they're redirected by.</summary>
    public IdentityResolver(IGridAliasStore aliases, TimeSpan aliasWindow, IServiceRenameStore renames)
        : this(aliases, new FixedAliasWindow(aliasWindow), renames)
    {
    }

    /// <inheritdoc cref="IdentityResolver(IGridAliasStore,TimeSpan,IServiceRenameStore)" />
    public IdentityResolver(IGridAliasStore aliases, IAliasWindowPolicy aliasWindows, IServiceRenameStore renames)
        : this(
            new TypedAliases(aliases ?? throw new ArgumentNullException(nameof(aliases))),
            aliasWindows,
            renames ?? throw new ArgumentNullException(nameof(renames)))
    {
    }

    /// <summary>
    /// The rename map for a grid (Analytics #4878), from the renames the store holds for that grid.
    /// An empty map when the resolver has no rename store configured or the grid is not defined.
    /// </summary>
    public RenameMap Renames(GridId grid) => _renames == null || !grid.IsDefined
        ? RenameMap.Empty
        : RenameMap.From(_renames.For(grid).Where(r => r != null && r.Grid == grid));

    /// <summary>How long the policy may ask for — the bound the store retains to.</summary>
    public IAliasWindowPolicy AliasWindows { get; }

    /// <summary>
    /// The key a grid's aliases are stored and judged under — the grid's canonical string.
    /// Throws on a default grid: resolving against one matches nothing. The grid is required — it is
    /// what keeps one grid's claims away from another's.
    /// </summary>
    private static string Key(GridId grid)
    {
        // default(GridId) would turn into a string of zeros, which is a key that looks real, so it
        // is refused before it becomes one.
        if (!grid.IsDefined)
        {
            throw new ArgumentException(
                "A grid id is required (default(GridId) names no grid).",
                nameof(grid));
        }
        return grid.ToString();
    }

    /// <summary>
    /// The bound an address aliases for — the <b>ceiling</b>, which is what the store retains to.
    /// <para>
    /// A single number, because the storage has to be told one — an address is held only as long as the
    /// answer an evidenced grid could give. The ceiling is the policy's <see cref="IAliasWindowPolicy.Maximum"/>.
    /// </para>
    /// </summary>
    public TimeSpan AliasWindow => AliasWindows.Maximum;

    /// <summary>
    /// The identity a span serves as — its resource attributes, at instance grain when it names one.
    /// Null when the span carries no <c>service.name</c>: such a span makes no claim, and resolving
    /// around it is a host-grain read (which <see cref="DependencyKeyResolver"/> already labels as such).
    /// </summary>
    public ServiceIdentity? Describe(SpanObservation span)
    {
        if (span == null)
        {
            throw new ArgumentNullException(nameof(span));
        }

        // A blank service.name makes no claim, and a blank instance is treated the same as having
        // none.
        var service = span.GetResourceAttribute("service.name");
        if (Text.IsBlank(service))
        {
            return null;
        }

        var instance = span.GetResourceAttribute("service.instance.id");
        return new ServiceIdentity(service, Text.IsBlank(instance) ? null : instance);
    }

    /// <summary>
    /// Learns from the grid's own stream: when a span identifies itself as a service (a
    /// <see cref="ObservedSpanKind.Server"/> span), the destination it arrived on answered as that service.
    ///
    /// <b>Obsolete (#4837):</b> a raw string key was the defect — two spellings of one grid resolved
    /// against different stores. Pass the grid as a <see cref="GridId"/>, whose string is canonical.
    /// </summary>
    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public AddressAlias? Learn(string gridId, SpanObservation span)
    {
        Text.Require(gridId, nameof(gridId));
        if (span == null)
        {
            throw new ArgumentNullException(nameof(span));
        }
        // Only a Server span speaks for the service that answered; any other kind teaches nothing.
        if (span.Kind != ObservedSpanKind.Server)
        {
            return null;
        }

        var service = Describe(span);
        if (service == null)
        {
            return null;
        }

        // The host is normalised the same way the resolve side does it, so what is learned and
        // what is looked up use one key.
        var address = DependencyKeyResolver.NormalizeHost(Text.Get(span.Attributes, "server.address"));
        return Confirm(gridId, address, service.ForService(), span.StartTime);
    }

    /// <inheritdoc cref="Learn(string,SpanObservation)" />
    public AddressAlias? Learn(GridId grid, SpanObservation span) => Learn(Key(grid), span);

    /// <summary>
    /// The same fact, joining a client span to the server span that answered it by parentage.
    /// The nearer evidence, and the one to come from when the two disagree (Analytics #4631).
    ///
    /// <b>Obsolete (#4837):</b> see <see cref="Learn(string,SpanObservation)" />.
    /// </summary>
    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public AddressAlias? Learn(string gridId, SpanObservation call, SpanObservation answeredBy)
    {
        Text.Require(gridId, nameof(gridId));
        if (call == null)
        {
            throw new ArgumentNullException(nameof(call));
        }
        if (answeredBy == null)
        {
            throw new ArgumentNullException(nameof(answeredBy));
        }
        // The pair is checked before anything else, so a mismatched pair throws even when it would
        // go on to learn nothing.
        RequireAnswer(call, answeredBy);

        // A messaging pair never names the destination's host; there is no address to learn from.
        if (call.Kind != ObservedSpanKind.Client || DependencyKeyResolver.ForMessaging(call.Attributes) != null)
        {
            return null;
        }

        var service = Describe(answeredBy);
        // The time taken is the answering span's start, because it is the server's evidence that
        // is being recorded.
        return service == null ? null : Confirm(gridId, DependencyKeyResolver.HostKey(call.Attributes), service.ForService(), answeredBy.StartTime);
    }

    /// <inheritdoc cref="Learn(string,SpanObservation,SpanObservation)" />
    public AddressAlias? Learn(GridId grid, SpanObservation call, SpanObservation answeredBy) => Learn(Key(grid), call, answeredBy);

    /// <summary>
    /// Learns a destination that never came back through this grid's own land — a SaaS API answers
    /// the call, and the grid never sees it (Analytics #4584). From the span's public host, the
    /// service the grid already knows sits there, and any later span resolves through to it.
    ///
    /// <b>Obsolete (#4837):</b> see <see cref="Learn(string,SpanObservation)" />.
    /// </summary>
    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public AddressAlias? Learn(string gridId, string calledHost, ServiceIdentity answeredAs, DateTimeOffset at)
    {
        Text.Require(gridId, nameof(gridId));
        if (answeredAs == null)
        {
            throw new ArgumentNullException(nameof(answeredAs));
        }

        // Collapsed to service grain; the store only holds service-level aliases.
        return Confirm(gridId, DependencyKeyResolver.NormalizeHost(calledHost), answeredAs.ForService(), at);
    }

    /// <inheritdoc cref="Learn(string,string,ServiceIdentity,DateTimeOffset)" />
    public AddressAlias? Learn(GridId grid, string calledHost, ServiceIdentity answeredAs, DateTimeOffset at) => Learn(Key(grid), calledHost, answeredAs, at);

    /// <summary>
    /// Whether an address is loopback — 127.0.0.0/8, ::1, a labelled localhost, or the wildcard
    /// (.NET's own <see cref="IPAddress.Any"/>/<see cref="IPAddress.IPv6Any"/>). Such an address
    /// names the running host rather than a destination, so learning one would alias every service
    /// that ever spoke on that host to the one that happened to be here first.
    /// </summary>
    public static bool IsLoopback(string? address)
    {
        if (Text.IsBlank(address))
        {
            return false;
        }

        // Brackets are removed so that "[::1]" parses as an IPv6 address.
        var a = address!.Trim().TrimStart('[').TrimEnd(']');
        if (string.Equals(a, "localhost", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A blank or unparseable address that is not a localhost name counts as not loopback.
        return IPAddress.TryParse(a, out var ip) && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any));
    }

    /// <summary>Returns the confirmed alias, or null when the observation is one this point of view cannot claim as fact.</summary>
    private AddressAlias? Confirm(string gridId, string? address, ServiceIdentity service, DateTimeOffset at)
    {
        // A loopback address on the answering end is the client's own host, not what the client
        // called — confirming "service X answers localhost" believes nothing a caller can resolve.
        if (Text.IsBlank(address) || IsLoopback(address))
        {
            return null;
        }

        // The claim this service already holds at the address, if any.
        var existing = _aliases.Find(gridId, address!).FirstOrDefault(a => a.Service.Equals(service));

        AddressAlias confirmed;
        if (existing == null)
        {
            // A first confirmation: one confirmation and a zero gap, through the short
            // constructor.
            confirmed = new AddressAlias(address!, service, firstConfirmed: at, lastConfirmed: at);
        }
        else if (at >= existing.FirstConfirmed && at <= existing.LastConfirmed)
        {
            // Inside an observed interval: nothing learned, nothing judged (see below).
            return existing;
        }
        else if (at > existing.LastConfirmed)
        {
            // Extending the interval, the gap since the last evidence is judged with the window in
            // force — the one that scopes every other decision about this address. Without it a gap
            // beyond the window counted as part of the use, so LongestGap never grew past the window
            // and LearnedAliasWindow's floor branch was unreachable on real data. A gap within the
            // window is that use and stays part of it; a gap beyond it closes one use and opens
            // another, which is what going unconfirmed has always meant.
            var gap = at - existing.LastConfirmed;
            // Example: with a window of 1h, last confirmed at 10:00 and seen again at 10:40, the
            // interval keeps its start; seen again at 12:00 instead, a new use begins at 12:00.
            // LongestGap grows in either case.
            var hold = gap <= WindowFor(gridId, existing) ? existing.FirstConfirmed : at;
            confirmed = new AddressAlias(
                address!,
                service,
                firstConfirmed: hold,
                lastConfirmed: at,
                confirmations: existing.Confirmations + 1,
                longestGap: Longer(existing.LongestGap, gap));
        }
        else if (existing.FirstConfirmed - at <= WindowFor(gridId, existing))
        {
            // Earlier than the first confirmation, within the window: the same tolerance as above
            // applied in reverse — out-of-order delivery, not a second claim.
            var gap = existing.FirstConfirmed - at;
            // The gap is measured back from the earliest confirmation, mirroring the forward case.
            confirmed = new AddressAlias(
                address!,
                service,
                firstConfirmed: at,
                lastConfirmed: existing.LastConfirmed,
                confirmations: existing.Confirmations + 1,
                longestGap: Longer(existing.LongestGap, gap));
        }
        else
        {
            // Older than the window before the first confirmation: too stale to widen the
            // interval, so nothing is saved.
            return existing;
        }

        // Saving replaces this service's earlier alias at the address, and leaves other services'
        // claims there untouched.
        _aliases.Save(gridId, confirmed);
        return confirmed;
    }

    /// <summary>
    /// Resolves a call edge. Layered, because a dependency key is itself layered:
    /// <list type="number">
    /// <item>the answering span, when there is one (<see cref="ResolutionBasis.AnsweringSpan"/>);</item>
    /// <item>the receiving service's own declaration, when no one needed to answer
    /// (<see cref="ResolutionBasis.DeclaredPeerService"/>);</item>
    /// <item>the alias learned from past spans, judged against the time of this one (<see cref="Resolve(string,PeerKey,DateTimeOffset)"/>).</item>
    /// </list>
    /// </summary>
    /// <returns>The resolution, or null when there is no calling edge at all (no destination was dialled).</returns>
    /// <b>Obsolete (#4837):</b> see <see cref="Learn(string,SpanObservation)" />.
    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public Resolution? Resolve(string gridId, SpanObservation call, SpanObservation? answeredBy = null)
    {
        Text.Require(gridId, nameof(gridId));
        if (call == null)
        {
            throw new ArgumentNullException(nameof(call));
        }

        // #4841: computed first and carried on every result this edge produces, so a resolved edge
        // keeps the join key it was found through.
        var host = DependencyKeyResolver.HostKey(call.Attributes);
        // A null host means there is no peer key, and then the learned-alias step has nothing to
        // look up.
        var peerKey = host == null ? null : new PeerKey(PeerKeyKind.Host, host);

        if (answeredBy != null)
        {
            // An answering span is the strongest evidence, so it wins even over messaging or a
            // declared peer.
            return Resolution.Resolved(DescribeAnswer(call, answeredBy), ResolutionBasis.AnsweringSpan, peerKey);
        }

        // Messaging is checked before the declared peer service for the same reason the host
        // fallback below yields to it: a destination.name is an authority, not an identity
        // (Analytics #4630). ForMessaging already names which facet it found.
        var messaging = DependencyKeyResolver.ForMessaging(call.Attributes);
        if (messaging != null)
        {
            // A named peer service would promote the facet to host grain, erasing
            // the destination facet — exactly what #4626 ruled out.
            return Resolution.Unresolved(new PeerKey(PeerKeyKind.Messaging, messaging));
        }

        var declared = DependencyKeyResolver.DeclaredPeerService(call.Attributes);
        if (!Text.IsBlank(declared))
        {
            // The declaration names a service, not an instance; renames are applied where it matters —
            // in the graph, for aggregate edges — rather than woven into a node id.
            return Resolution.Resolved(new ServiceIdentity(declared!), ResolutionBasis.DeclaredPeerService, peerKey);
        }

        // After the declaration: the host facet stays beneath a declaration, exactly as for
        // messaging — a peer-service name takes precedence. null with no host: there is no
        // calling edge to resolve.
        return peerKey == null ? null : Resolve(gridId, peerKey, call.EndTime);
    }

    /// <inheritdoc cref="Resolve(string,SpanObservation,SpanObservation)" />
    public Resolution? Resolve(GridId grid, SpanObservation call, SpanObservation? answeredBy = null) => Resolve(Key(grid), call, answeredBy);

    /// <summary>
    /// Resolves a destination through the aliases this grid has learned, as of the time they are asked about.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Two live identities at one address — a rolling redeploy before the window rolls over, or blue and
    /// green answered together — are <em>ambiguous</em>, which refuses. Never average them, never pick
    /// one: that would make the same production system look different depending on when an analysis runs.
    /// </para>
    /// <para>
    /// And with <em>no</em> live identity there is no answer either — although a call was dialled, so
    /// there is a calling edge to draw. That is the tri-state ruling behind <see cref="History.LifecycleState.Unknown"/>:
    /// from the call alone, nothing answered.
    /// </para>
    /// </remarks>
    /// <b>Obsolete (#4837):</b> see <see cref="Learn(string,SpanObservation)" />.
    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public Resolution Resolve(string gridId, PeerKey peerKey, DateTimeOffset at)
    {
        Text.Require(gridId, nameof(gridId));
        if (peerKey == null)
        {
            throw new ArgumentNullException(nameof(peerKey));
        }

        // Host-grain aliases only: only address evidence confirms one. Resolving one for any other
        // facet would draw an edge with nothing about what it is (Analytics #4626).
        if (peerKey.Kind != PeerKeyKind.Host)
        {
            return Resolution.Unresolved(peerKey);
        }

        // Distinct matters only if a store ever returns duplicates for one service; two different
        // services still count as ambiguous.
        var resolvable = _aliases
            .Find(gridId, peerKey.Value)
            .Where(a => IsLive(gridId, a, at))
            .Select(a => a.Service)
            .Distinct()
            .ToArray();

        return resolvable.Length switch
        {
            0 => Resolution.Unresolved(peerKey),
            1 => Resolution.Resolved(resolvable[0], ResolutionBasis.LearnedAlias, peerKey),
            _ => Resolution.Ambiguous(resolvable, peerKey),
        };
    }

    /// <inheritdoc cref="Resolve(string,PeerKey,DateTimeOffset)" />
    public Resolution Resolve(GridId grid, PeerKey peerKey, DateTimeOffset at) => Resolve(Key(grid), peerKey, at);

    /// <summary>Whether the alias is still promised — within this resolver's window of when it was last confirmed.</summary>
    public bool IsLive(AddressAlias alias, DateTimeOffset at)
    {
        if (alias == null)
        {
            throw new ArgumentNullException(nameof(alias));
        }

        // Uses the Maximum bound rather than a per-address window; an alias is not live before its
        // first confirmation.
        return alias.FirstConfirmed <= at && at - alias.LastConfirmed <= AliasWindow;
    }

    /// <summary>
    /// <see cref="IsLive(AddressAlias,DateTimeOffset)"/>, judged against the window this grid's address
    /// earned. The alias does not know the grid it belongs to, so the caller supplies it — the same key
    /// it learned under and resolves under.
    ///
    /// <b>Obsolete (#4837):</b> see <see cref="Learn(string,SpanObservation)" />.
    /// </summary>
    [Obsolete("Pass the grid as a GridId, whose string is canonical (Analytics #4837).")]
    public bool IsLive(string gridId, AddressAlias alias, DateTimeOffset at)
    {
        Text.Require(gridId, nameof(gridId));
        if (alias == null)
        {
            throw new ArgumentNullException(nameof(alias));
        }

        // Alias is live between its first confirmation and that many window-lengths after its
        // last; times before it are never promised.
        return alias.FirstConfirmed <= at && at - alias.LastConfirmed <= WindowFor(gridId, alias);
    }

    /// <inheritdoc cref="IsLive(string,AddressAlias,DateTimeOffset)" />
    public bool IsLive(GridId grid, AddressAlias alias, DateTimeOffset at) => IsLive(Key(grid), alias, at);

    /// <summary>The window asked of the policy, checked where a policy's omitting a guard would
    /// otherwise let the store discard an alias the resolver still believes.</summary>
    private TimeSpan WindowFor(string gridId, AddressAlias alias)
    {
        var window = AliasWindows.WindowFor(gridId, alias);
        // The window has to lie in (0, Maximum] so that the store never drops an alias the
        // resolver still calls live.
        if (window <= TimeSpan.Zero || window > AliasWindows.Maximum)
        {
            // A policy announces its bound through Maximum because the store retains to it
            // (IAliasWindowPolicy). An answer past the bound is a contract bug loud enough to be
            // worth more than a false match.
            throw new InvalidOperationException(
                $"The alias window policy returned {window}, outside (0, {AliasWindows.Maximum}].");
        }

        return window;
    }

    private static TimeSpan Longer(TimeSpan a, TimeSpan b) => a >= b ? a : b;

    /// <summary>The call's Client and the answer's Server are different facts; mixing them is silently wrong.</summary>
    private static void RequireAnswer(SpanObservation call, SpanObservation answeredBy)
    {
        // Trace id and parent link are compared ordinally, so different casing counts as a
        // different span.
        if (answeredBy.Kind != ObservedSpanKind.Server
            || !string.Equals(answeredBy.TraceId, call.TraceId, StringComparison.Ordinal)
            || !string.Equals(answeredBy.ParentSpanId, call.SpanId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The answering span must be a Server child of the call in the same trace.",
                nameof(answeredBy));
        }
    }

    private ServiceIdentity DescribeAnswer(SpanObservation call, SpanObservation answeredBy)
    {
        // Checked again here because Resolve reaches this without going through Learn's
        // validation.
        RequireAnswer(call, answeredBy);

        return Describe(answeredBy) ?? throw new ArgumentException(
            "The answering span carries no service.name.",
            nameof(answeredBy));
    }

    /// <summary>Judges aliases across a typed boundary, so the key form collapses where one Guid does.</summary>
    private sealed class TypedAliases : IAliasStore
    {
        private readonly IGridAliasStore _inner;

        public TypedAliases(IGridAliasStore inner)
        {
            _inner = inner;
        }

        public IReadOnlyList<AddressAlias> Find(string gridId, string address) => _inner.Find(Grid(gridId), address);

        public void Save(string gridId, AddressAlias alias) => _inner.Save(Grid(gridId), alias);

        // The resolver's Require has already run; whatever arrives here is this resolver's canonical
        // key, which for a grid is a Guid or nothing. Nothing else reaches an IGridAliasStore.
        private static GridId Grid(string key)
        {
            // Only a canonical key reaches here — the resolver's Require ahead of it, and every caller
            // gets a GridId from Key() — so a null is an invariant breach worth naming, not a key to
            // accept (Analytics #4837).
            if (key == null || !GridId.TryParse(key, out var grid) || grid.ToString() != key)
            {
                throw new ArgumentException(
                    $"A resolver over an IGridAliasStore takes grids as GridId; '{key}' is a string grid.",
                    "gridId");
            }
            return grid;
        }
    }
}
