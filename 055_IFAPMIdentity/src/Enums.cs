namespace IF.APM.Identity;

/// <summary>What a node id names. The parts spell the two non-service kinds in several ways; the
/// spellings of one kind share its value: a host-keyed dependency is the "lake" a client calls into,
/// a messaging destination is the "pipeline" a broker carries.</summary>
public enum NodeKind
{
    Service = 0,
    Dependency = 1, Client = Dependency, DependencyLake = Dependency,
    Destination = 2, BrokerDestination = Destination, DependencyPipeline = Destination,
}

/// <summary>Which facet a peer key names. An address is a host facet; a destination is a messaging one.</summary>
public enum PeerKeyKind
{
    Host = 0, Address = Host,
    Messaging = 1, Destination = Messaging,
}

/// <summary>The outcome of resolving a call edge; a peer resolved to its identity is resolved.</summary>
public enum ResolutionKind { Resolved = 0, PeerIdentity = Resolved, Ambiguous = 1, Unresolved = 2 }

public enum ResolutionBasis { None, AnsweringSpan, DeclaredPeerService, LearnedAlias }

/// <summary>The rule that withheld a rename candidate.</summary>
public enum RenameRule { Handover, RuledOn, Callers, Dependencies, AddressOrRhythm }

/// <summary>Whether an identity names a whole service or one instance of it.</summary>
public enum IdentityLevel { Service, Instance }

/// <summary>A span's OTel kind; a span that sets none is Unknown (also spelled Unspecified).</summary>
public enum ObservedSpanKind { Unknown = 0, Unspecified = Unknown, Internal, Server, Client, Producer, Consumer }

public enum ObservedSpanStatus { Unset, Ok, Error }

/// <summary>How far a span's operation got: a message made known (Aware), taken up by its consumer
/// (Enrolled), work done (Processed), or a failed delivery of the work (Delivery).</summary>
public enum SpanStage { Aware, Enrolled, Processed, Delivery }
