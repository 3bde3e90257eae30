using System;

namespace IF.APM.Inference
{
    /// <summary>Where a ledger stops growing.</summary>
    public sealed class EvidenceCaps
    {
        /// <summary>The hosts held at one time.</summary>
        public const int DefaultMaxHosts = 10000;

        /// <summary>The destinations held at one time, bounded as <see cref="DefaultMaxHosts"/>
        /// is.</summary>
        public const int DefaultMaxDestinations = 10000;

        /// <summary>The nodes held at one time.</summary>
        public const int DefaultMaxNodes = 50000;

        /// <summary>The call edges held at one time.</summary>
        public const int DefaultMaxCallEdges = 100000;

        /// <summary>The names held for one host.</summary>
        public const int DefaultMaxNamesPerHost = 1000;

        /// <summary>
        /// Every cap defaults to its constant, so a caller names only the bounds it changes.
        /// </summary>
        public EvidenceCaps(int maxHosts = DefaultMaxHosts,
                            int maxDestinations = DefaultMaxDestinations,
                            int maxNodes = DefaultMaxNodes,
                            int maxCallEdges = DefaultMaxCallEdges,
                            int maxNamesPerHost = DefaultMaxNamesPerHost)
        {
            // Each cap is checked on its own, so the first one below one throws and names its own
            // parameter.
            MaxHosts = AtLeastOne(maxHosts, nameof(maxHosts));
            MaxDestinations = AtLeastOne(maxDestinations, nameof(maxDestinations));
            MaxNodes = AtLeastOne(maxNodes, nameof(maxNodes));
            MaxCallEdges = AtLeastOne(maxCallEdges, nameof(maxCallEdges));
            MaxNamesPerHost = AtLeastOne(maxNamesPerHost, nameof(maxNamesPerHost));
        }

        /// <summary>The defaults, named rather than constructed at each ledger's call site.</summary>
        public static readonly EvidenceCaps Default = new EvidenceCaps();

        public int MaxHosts { get; }
        public int MaxDestinations { get; }
        public int MaxNodes { get; }
        public int MaxCallEdges { get; }
        public int MaxNamesPerHost { get; }

        /// <summary>
        /// A cap of zero or less is refused rather than treated as unbounded, so every ledger built
        /// from these caps can hold at least one entry.
        /// </summary>
        private static int AtLeastOne(int value, string name)
        {
            if (value < 1)
            {
                throw new ArgumentOutOfRangeException(name, value, "A cap must be at least one.");
            }
            return value;
        }
    }

    /// <summary>How many named targets one ledger turned away, and why.</summary>
    public sealed class EvidenceRefusals
    {
        /// <summary>
        /// Internal, so counts come only from a ledger and are fixed once read.
        /// </summary>
        internal EvidenceRefusals(long hosts, long landings, long destinations,
                                  long nodes, long callEdges, long namesPerHost)
        {
            Hosts = hosts;
            Landings = landings;
            Destinations = destinations;
            Nodes = nodes;
            CallEdges = callEdges;
            NamesPerHost = namesPerHost;
        }

        /// <summary>Hosts turned away because the host set was at its cap.</summary>
        public long Hosts { get; }

        /// <summary>Landings turned away at the landings cap.</summary>
        public long Landings { get; }

        /// <summary>Destinations turned away because the destination set was at its cap.</summary>
        public long Destinations { get; }

        /// <summary>Nodes turned away because the node set was at its cap.</summary>
        public long Nodes { get; }

        /// <summary>Call edges turned away because the edge set was at its cap.</summary>
        public long CallEdges { get; }

        /// <summary>Names turned away at the cap one host carries.</summary>
        public long NamesPerHost { get; }

        /// <summary>
        /// A plain long sum; it is not checked for overflow.
        /// </summary>
        public long Total => Hosts + Landings + Destinations + Nodes + CallEdges + NamesPerHost;
    }
}
